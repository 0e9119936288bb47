using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KSoRiincBD;
using Xunit;

namespace KSoRiincBD.Tests
{
    /// <summary>The stand-in application server, hosted in-process on a free loopback port.</summary>
    public class ServerFixture : IDisposable
    {
        public readonly string Address;
        public ServiceHost Host;

        public ServerFixture()
        {
            // Binding to port 0 makes the operating system pick a free loopback port, and the
            // listener is stopped so that the service host can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Address = "net.tcp://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Host = AppServer.Program.Open(Address);
        }

        /// <summary>Drops every session, as a restarted server does.</summary>
        public void Restart()
        {
            // Abort drops open connections without closing them gracefully, and PerSession
            // instances lose their user and company. Reopening at the same Address keeps the
            // clients' configured address valid, and the static database survives.
            Host.Abort();
            Host = AppServer.Program.Open(Address);
        }

        public void Dispose()
        {
            Host.Abort();
        }
    }

    public class KSoRiincTests : IClassFixture<ServerFixture>, IDisposable
    {
        private readonly ServerFixture server;
        private readonly List<KSoRiinc> clients = new List<KSoRiinc>();

        public KSoRiincTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// The server serves a few sessions at once, so each test releases its clients. Mono's listener
        /// loses a connection that it accepts while it is still closing a session, so the next test waits.
        /// </summary>
        public void Dispose()
        {
            clients.ForEach(client => client.Dispose());
            System.Threading.Thread.Sleep(250);
        }

        private KSoRiinc Client(string address = null)
        {
            KSoRiinc client = new KSoRiinc();
            // "KSoRiincWCF" matches the relative endpoint address that AppServer.Program.Open
            // adds.
            client.Set_Appserver(address ?? server.Address, "KSoRiincWCF");
            clients.Add(client);
            return client;
        }

        private KSoRiinc Connect(string user = "ana", string address = null)
        {
            KSoRiinc client = Client(address);
            object dataOut;
            string error;
            Assert.Equal(0, client.ProgramLogin(new object[] { user, "clave" }, out dataOut, out error));
            return client;
        }

        private static object[] Query(IKSoRiinc client, string sql, params object[] values)
        {
            object rows;
            string error;
            Assert.Equal(0, client.EjecutarSQL(new object[] { sql }.Concat(values).ToArray(), out rows, out error));
            return (object[])rows;
        }

        [Fact]
        public void ConnectAndLogIn()
        {
            IKSoRiinc client = Client();
            object dataOut;
            string error;
            Assert.Equal(0, client.ProgramLogin(new object[] { "ana", "clave" }, out dataOut, out error));
            Assert.Equal("ana", ((object[])dataOut)[0]);
            Assert.IsType<DateTime>(((object[])dataOut)[1]);
        }

        [Fact]
        public void LoginRefusedOrNotAnArray()
        {
            IKSoRiinc client = Client();
            object dataOut;
            string error;
            Assert.Equal(1, client.ProgramLogin(new object[] { "ana", "" }, out dataOut, out error));
            Assert.False(string.IsNullOrEmpty(error));
            // A first argument that is not an array is expected to be reported as a COMException,
            // not as a return code.
            Assert.Throws<COMException>(() => client.ProgramLogin("ana", out dataOut, out error));
        }

        [Fact]
        public void ListAndReadProvider()
        {
            Midas.IAppServer client = Connect();
            object owner = null, noParams = new object[0];
            client.AS_Execute("", "CREATE TABLE LEER (ID INTEGER, NOMBRE TEXT)", ref noParams, ref owner);
            foreach (object[] row in new[] { new object[] { 1, "uno" }, new object[] { 2, "dos" }, new object[] { 3, "tres" } })
            {
                // A local of type object is needed because the parameter is ref object.
                object values = row;
                client.AS_Execute("", "INSERT INTO LEER VALUES (@p1, @p2)", ref values, ref owner);
            }

            Assert.Contains("LEER", (object[])client.AS_GetProviderNames());

            int recsOut;
            object param = new object[] { 1 };
            // IDs greater than 1 are 2 and 3, but Count 1 stops after the first row, so recsOut is
            // 1 and the row holds "dos".
            object rows = client.AS_GetRecords("LEER", 1, out recsOut, 0, "SELECT NOMBRE FROM LEER WHERE ID > @p1 ORDER BY ID", ref param, ref owner);
            Assert.Equal(1, recsOut);
            Assert.Equal("dos", ((object[])((object[])rows)[0])[0]);
            // The test expects the ref Params to come back as an empty string after the call.
            Assert.Equal("", param);

            Assert.Equal(new object[] { "ID", "NOMBRE" }, (object[])client.AS_GetParams("LEER", ref owner));
            object[] found = (object[])client.AS_RowRequest("LEER", 3, 0, ref owner);
            Assert.Equal("tres", ((object[])found.Single())[1]);
        }

        [Fact]
        public void GetRecordsWrapsScalarAndNullParams()
        {
            Midas.IAppServer client = Connect();
            object owner = null;
            int recsOut;
            object param = 5;
            // A scalar Params is expected to be wrapped so that it binds to @p1. SQLite returns
            // integers as 64-bit values, so 5 * 2 arrives as 10L.
            object rows = client.AS_GetRecords("", -1, out recsOut, 0, "SELECT @p1 * 2", ref param, ref owner);
            Assert.Equal(10L, ((object[])((object[])rows)[0])[0]);

            param = DBNull.Value;
            rows = client.AS_GetRecords("", -1, out recsOut, 0, "SELECT @p1", ref param, ref owner);
            // DBNull binds as SQL NULL, and the NULL that comes back in the row is expected as "".
            Assert.Equal("", ((object[])((object[])rows)[0])[0]);
            Assert.Equal("", param);
        }

        [Fact]
        public void WriteProvider()
        {
            Midas.IAppServer client = Connect();
            object owner = null, noParams = new object[0];
            client.AS_Execute("", "CREATE TABLE ESCRIBIR (ID INTEGER PRIMARY KEY, NOMBRE TEXT)", ref noParams, ref owner);

            int errors;
            object result = client.AS_ApplyUpdates("ESCRIBIR", new object[] { new object[] { 1, "uno" }, new object[] { 2, "dos" } }, -1, out errors, ref owner);
            Assert.Equal(0, errors);
            Assert.Equal(DBNull.Value, result);


            object values = new object[] { "DOS", 2 };
            client.AS_Execute("ESCRIBIR", "UPDATE ESCRIBIR SET NOMBRE = @p1 WHERE ID = @p2", ref values, ref owner);
            int recsOut;
            object param = DBNull.Value;
            object rows = client.AS_GetRecords("ESCRIBIR", -1, out recsOut, 0, null, ref param, ref owner);
            Assert.Equal(new object[] { new object[] { 1L, "uno" }, new object[] { 2L, "DOS" } }, (object[])rows);
        }

        [Fact]
        public void CustomCalls()
        {
            KSoRiinc client = Connect("carlos");
            Assert.Equal(new object[] { "CLIENTES", "a", 1 }, (object[])client.AS_DataRequest("CLIENTES", new object[] { "a", 1 }));
            // A DBNull Data is expected to reach the server as one "" element after the provider
            // name.
            Assert.Equal(new object[] { "CLIENTES", "" }, (object[])client.AS_DataRequest("CLIENTES", DBNull.Value));

            object dataOut;
            // Generic returns the number of inputs and prefixes the output with the session's user
            // and company. The company is "" because none was assigned in this session.
            Assert.Equal(2, client.Generic(new object[] { "x", 7 }, out dataOut));
            Assert.Equal(new object[] { "carlos", "", "x", 7 }, (object[])dataOut);
            // DBNull is expected to count as one input, passed on as "".
            Assert.Equal(1, client.Generic(DBNull.Value, out dataOut));
            Assert.Equal("", ((object[])dataOut)[2]);
        }

        [Fact]
        public void ServerDate()
        {
            IKSoRiinc client = Connect();
            // The one-minute window allows for the time between the server's reading and the
            // test's.
            Assert.InRange(client.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ProgramExitsAndPaths()
        {
            IKSoRiinc client = Connect("luis");
            client.ActualizarSalidas("SALIR");
            Assert.Single(Query(client, "SELECT * FROM SALIDAS WHERE COD_PROG = @p1 AND COD_USUA = @p2", "SALIR", "luis"));

            Query(client, "INSERT INTO PROGRAMAS VALUES (@p1, @p2)", "CONTAB", "contab.exe");
            object paths;
            client.BuscarPathProgramaArreglo(new object[] { "CONTAB", "NINGUNO" }, "-p", "A", "luis", out paths);
            // The known program gives its RUTA joined with the parameters, user type and user by
            // spaces. An unknown program gives "".
            Assert.Equal(new object[] { "contab.exe -p A luis", "" }, (object[])paths);
        }

        [Fact]
        public void Company()
        {
            IKSoRiinc client = Connect();
            client.AsignaEmpresa(new object[] { "EMP01" });
            object dataOut;
            client.Generic(new object[0], out dataOut);
            // The company is the second element of Generic's output, after the user.
            Assert.Equal("EMP01", ((object[])dataOut)[1]);
        }

        [Fact]
        public void Rmt()
        {
            IKSoRiinc client = Connect("rosa");
            int id = client.GenerarRMT(new object[] { "a", 2 });
            Assert.Equal(new object[] { new object[] { "a|2", "rosa" } }, Query(client, "SELECT DATOS, COD_USUA FROM RMT WHERE ID = @p1", id));
        }

        [Fact]
        public void Sql()
        {
            IKSoRiinc client = Connect();
            // 1 + 2 gives 3 as a 64-bit integer.
            Assert.Equal(new object[] { new object[] { 3L } }, Query(client, "SELECT @p1 + @p2", 1, 2));

            object rows;
            string error;
            Assert.Equal(1, client.EjecutarSQL(new object[] { "SELEC 1" }, out rows, out error));
            // The SQLite error message comes back in error with return code 1, and no exception is
            // thrown.
            Assert.Contains("syntax error", error);
        }

        [Fact]
        public void ServerFaultIsComException()
        {
            Midas.IAppServer client = Connect();
            object owner = null;
            COMException ex = Assert.Throws<COMException>(() => client.AS_GetParams("NO_EXISTE", ref owner));
            // The server's fault text, here SQLite's message, is expected inside the COMException
            // message.
            Assert.Contains("no such table: NO_EXISTE", ex.Message);
        }

        [Fact]
        public void ReconnectAfterServerDropsSession()
        {
            // Each client logs in, and the restart then drops all three sessions.
            KSoRiinc records = Connect("ana"), sql = Connect("luis"), generic = Connect();
            server.Restart();

            int recsOut;
            object owner = null, param = DBNull.Value;
            // After the restart, AS_GetRecords and EjecutarSQL are expected to succeed without a
            // new login by the caller. The following Generic call returning "ana" shows that the
            // session was signed in again under the original user.
            Assert.NotEmpty((object[])records.AS_GetRecords("PROGRAMAS", -1, out recsOut, 0, "SELECT 1", ref param, ref owner));
            object dataOut;
            records.Generic(new object[0], out dataOut);
            Assert.Equal("ana", ((object[])dataOut)[0]);

            Assert.Single(Query(sql, "SELECT 1"));

            // A Generic call that is the first call after the dropped session is expected to fail
            // and to ask the user to sign in again.
            COMException ex = Assert.Throws<COMException>(() => generic.Generic(new object[0], out dataOut));
            Assert.Contains("ingrese nuevamente", ex.Message);

            // A write that runs past the operation timeout may be done by the server: it is not sent again.
            Query(sql, "CREATE TABLE N (I INTEGER); CREATE TABLE LENTO (ID INTEGER);" +
                "WITH RECURSIVE C(I) AS (SELECT 1 UNION ALL SELECT I + 1 FROM C WHERE I < 400) INSERT INTO N SELECT I FROM C;" +
                "CREATE TRIGGER LENTO_T AFTER INSERT ON LENTO BEGIN SELECT count(*) FROM N A, N B, N C; END");
            // The timed-out clients are left open, on a host of their own that is dropped at the end, so
            // that their sessions do not close on the shared host while it accepts later connections.
            ServerFixture other = new ServerFixture();
            // Each slow client is removed from clients so that Dispose leaves it open. Its private
            // channel gets a 100 ms operation timeout, which the trigger's 400 × 400 × 400 cross
            // join per insert into LENTO exceeds.
            Func<KSoRiinc> slow = () =>
            {
                KSoRiinc client = Connect("ana", other.Address);
                clients.Remove(client);
                ((IContextChannel)typeof(KSoRiinc).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client)).OperationTimeout = TimeSpan.FromMilliseconds(100);
                return client;
            };
            int errors;
            // A timed-out ApplyUpdates is expected to fail with the sign-in message.
            ex = Assert.Throws<COMException>(() => slow().AS_ApplyUpdates("LENTO", new object[] { new object[] { 1 } }, -1, out errors, ref owner));
            Assert.Contains("ingrese nuevamente", ex.Message);
            object rows;
            string error;
            Assert.Throws<COMException>(() => slow().EjecutarSQL(new object[] { "INSERT INTO LENTO VALUES (2)" }, out rows, out error));
            // Each timed-out insert ran once on the server: row 1 from ApplyUpdates and row 2 from
            // EjecutarSQL, so the count is 2 and neither was repeated.
            Assert.Equal(new object[] { new object[] { 2L } }, Query(sql, "SELECT count(*) FROM LENTO"));
            // Aborting the separate host drops the slow clients' sessions.
            other.Dispose();
        }

        [Fact]
        public void CallsAfterDisposeFail()
        {
            KSoRiinc client = Connect();
            client.Dispose();
            // After Dispose, calls are expected to fail as COMException.
            Assert.Throws<COMException>(() => client.BuscarFechaServidor());
        }
    }
}
