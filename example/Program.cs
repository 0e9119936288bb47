// Does the part of a COM client: creates KSoRiincBD.KSoRiinc, holds it through IKSoRiinc and
// Midas.IAppServer, and calls it as an older program would.
// Arguments: address service user password program path.
using System;
using KSoRiincBD;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            KSoRiinc server = new KSoRiinc();
            IKSoRiinc kactus = server;
            Midas.IAppServer midas = server;
            string user = args[2], program = args[4];

            kactus.Set_Appserver(args[0], args[1]);
            object session;
            string error;
            if (kactus.ProgramLogin(new object[] { user, args[3] }, out session, out error) != 0)
            {
                Console.WriteLine("Login refused: " + error);
                server.Dispose();
                return 1;
            }
            Print("Login", session);

            object rows;
            kactus.EjecutarSQL(new object[] { "INSERT INTO PROGRAMAS (COD_PROG, RUTA) VALUES (@p1, @p2)", program, args[5] }, out rows, out error);
            Print("Providers", midas.AS_GetProviderNames());

            int count;
            object parameters = DBNull.Value, owner = null;
            Print("PROGRAMAS", midas.AS_GetRecords("PROGRAMAS", -1, out count, 0, "", ref parameters, ref owner));

            object paths;
            kactus.BuscarPathProgramaArreglo(new object[] { program }, "", "U", user, out paths);
            Print("Path of " + program, paths);
            Print("Server date", kactus.BuscarFechaServidor());

            server.Dispose();
            return 0;
        }

        /// <summary>Prints a value, an array item by item, indented by its depth.</summary>
        private static void Print(string label, object value, string indent = "")
        {
            object[] items = value as object[];
            Console.WriteLine(indent + label + ":" + (items == null ? " " + value : ""));
            for (int i = 0; items != null && i < items.Length; i++)
                Print("[" + i + "]", items[i], indent + "  ");
        }
    }
}
