// Stand-in for the application server that KSoRiinc reaches: it serves the contract of
// src/ServiceReference/IAppServerService.cs at <address>/KSoRiincWCF over NetTcpBinding, one
// instance per session, on an in-memory SQLite database shared by all sessions. Sign-in is a
// plain stand-in with no password store.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using KactusDiscovery;
using KSoRiincBD.ServiceReference;
using Microsoft.Data.Sqlite;

namespace AppServer
{
    public static class Program
    {
        /// <summary>Opens the stand-in at address (for example net.tcp://127.0.0.1:8090).</summary>
        public static ServiceHost Open(string address)
        {
            ServiceHost host = new ServiceHost(typeof(AppServerService), new Uri(address));
            ServiceEndpoint endpoint = host.AddServiceEndpoint(typeof(IAppServerService), new NetTcpBinding(SecurityMode.None), "KSoRiincWCF");
            KnownTypesSerializerBehavior.Apply(endpoint);
            host.Open();
            return host;
        }

        public static void Main(string[] args)
        {
            ServiceHost host = Open(args[0]);
            Console.WriteLine("Application server stand-in at " + host.Description.Endpoints[0].Address);
            Thread.Sleep(Timeout.Infinite);
        }
    }

    // Mono passes only a fault's details, not a plain FaultException, so errors such as SQLite's
    // reach the client with their message through IncludeExceptionDetailInFaults.
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class AppServerService : IAppServerService
    {
        private static readonly SqliteConnection db = CreateDatabase();

        private string user = "";
        private string company = "";

        private static SqliteConnection CreateDatabase()
        {
            SqliteConnection connection = new SqliteConnection("Data Source=:memory:");
            connection.Open();
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "CREATE TABLE PROGRAMAS (COD_PROG TEXT, RUTA TEXT);" +
                    "CREATE TABLE SALIDAS (COD_PROG TEXT, COD_USUA TEXT, FECHA TEXT);" +
                    "CREATE TABLE RMT (ID INTEGER PRIMARY KEY, DATOS TEXT, COD_USUA TEXT);";
                command.ExecuteNonQuery();
            }
            return connection;
        }

        /// <summary>Runs sql with values bound as @p1, @p2 ….</summary>
        private static T Run<T>(string sql, object[] values, Func<SqliteCommand, T> read)
        {
            lock (db)
            {
                using (SqliteCommand command = db.CreateCommand())
                {
                    command.CommandText = sql;
                    for (int i = 0; i < values.Length; i++)
                        command.Parameters.AddWithValue("@p" + (i + 1), values[i] ?? DBNull.Value);
                    return read(command);
                }
            }
        }

        /// <summary>The rows read, each an object[], at most count of them unless count is -1.</summary>
        private static object[] Rows(string sql, object[] values, int count = -1)
        {
            return Run(sql, values, command =>
            {
                List<object> rows = new List<object>();
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while ((count == -1 || rows.Count < count) && reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row.Select(value => value is DBNull ? null : value).ToArray());
                    }
                }
                return rows.ToArray();
            });
        }

        private static int Execute(string sql, params object[] values)
        {
            return Run(sql, values, command => command.ExecuteNonQuery());
        }

        private static string Table(string provider)
        {
            return "\"" + provider.Replace("\"", "\"\"") + "\"";
        }

        private static string[] Columns(string provider)
        {
            return Run("SELECT * FROM " + Table(provider) + " LIMIT 0", new object[0], command =>
            {
                using (SqliteDataReader reader = command.ExecuteReader())
                    return Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
            });
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            List<object> errors = new List<object>();
            foreach (object[] row in (object[])Delta)
            {
                try
                {
                    string values = string.Join(", ", Enumerable.Range(1, row.Length).Select(i => "@p" + i));
                    Execute("INSERT INTO " + Table(ProviderName) + " VALUES (" + values + ")", row);
                }
                catch (SqliteException ex)
                {
                    errors.Add(ex.Message);
                    if (MaxErrors != -1 && errors.Count > MaxErrors) break;
                }
            }
            ErrorCount = errors.Count;
            return errors.Count == 0 ? null : errors.ToArray();
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            string sql = string.IsNullOrEmpty(CommandText) ? "SELECT * FROM " + Table(ProviderName) : CommandText;
            object[] rows = Rows(sql, Params ?? new object[0], Count);
            RecsOut = rows.Length;
            return rows;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            return new object[] { ProviderName }.Concat(Data).ToArray();
        }

        public object AS_GetProviderNames()
        {
            return Rows("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name", new object[0])
                .Select(row => ((object[])row)[0]).ToArray();
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return Columns(ProviderName).Cast<object>().ToArray();
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            string first = Table(Columns(ProviderName)[0]);
            return Rows("SELECT * FROM " + Table(ProviderName) + " WHERE " + first + " = @p1", new[] { Row });
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Execute(CommandText, Params as object[] ?? new[] { Params });
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            if (pDataIN.Length < 2 || string.IsNullOrEmpty(pDataIN[0] as string) || string.IsNullOrEmpty(pDataIN[1] as string))
            {
                pDataOUT = new object[0];
                pStError = "Usuario o clave vacios";
                return 1;
            }
            user = (string)pDataIN[0];
            pDataOUT = new object[] { user, DateTime.Now };
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = new object[] { user, company }.Concat(pDataIN).ToArray();
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Execute("INSERT INTO SALIDAS (COD_PROG, COD_USUA, FECHA) VALUES (@p1, @p2, @p3)", pStCodProg, user, DateTime.Now);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = pArrPrograma.Select(program =>
            {
                object[] rows = Rows("SELECT RUTA FROM PROGRAMAS WHERE COD_PROG = @p1", new[] { program }, 1);
                return rows.Length == 0 ? "" : (object)string.Join(" ", ((object[])rows[0])[0], pStParams, pStTipUsua, pStCodUsua);
            }).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            object[] id = (object[])Rows("INSERT INTO RMT (DATOS, COD_USUA) VALUES (@p1, @p2); SELECT last_insert_rowid()",
                new object[] { string.Join("|", pDataIN), user })[0];
            return Convert.ToInt32(id[0]);
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            company = Convert.ToString(pDataIN[0]);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            try
            {
                pDataOUT = Rows((string)pDataIN[0], pDataIN.Skip(1).ToArray());
                pStError = "";
                return 0;
            }
            catch (SqliteException ex)
            {
                pDataOUT = new object[0];
                pStError = ex.Message;
                return 1;
            }
        }
    }
}
