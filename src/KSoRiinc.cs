/*
 * Exposes a session-based WCF application service to COM clients: each method converts COM-style
 * arguments such as DBNull or untyped objects into the object arrays the contract expects,
 * forwards the call over the channel held in com, and reports WCF failures as COMException.
 * Set_Appserver must run first because it creates the channel; ProgramLogin then records its input
 * so InicializaServer can later rebuild the channel and log in again with it. Some methods react
 * to a dropped connection by reconnecting that way and repeating their call once; others only
 * report it with the inactivity message. Dispose ends the channel.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KSoRiincBD.ServiceReference;
using KactusDiscovery;


namespace KSoRiincBD
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("9E46E2AF-9530-470C-AD1C-D5091B3F63DE")]
    [ProgId("KSoRiincBD.KSoRiinc")]
    public class KSoRiinc : IKSoRiinc, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Channel proxy for the service; it stays null until Set_Appserver runs, and since every
        /// forwarding call sits inside its try block, a call made before that surfaces as a
        /// COMException built from a NullReferenceException.
        /// </summary>
        private IAppServerService com;

        /// <summary>
        /// Input of the latest ProgramLogin call, replayed by InicializaServer on every reconnect.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// Output of the latest login; InicializaServer checks whether it is the integer 0 that
        /// marks a communication or timeout failure.
        /// </summary>
        private object g_data_out;
        /// <summary>
        /// Error text of the latest login, used as the COMException message when a reconnect's
        /// login fails.
        /// </summary>
        private string g_Txterror;
        /// <summary>
        /// Address and service name from the latest Set_Appserver call, reused unchanged when
        /// InicializaServer reconnects.
        /// </summary>
        private string g_serverAddress;
        private string g_serviceName;

        /// <summary>
        /// Appended right after the exception's type name whenever a call is reported as lost
        /// through inactivity; the exception's own message is dropped in that case.
        /// </summary>
        private string InactivityMessage = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// COM interop creates the object through this parameterless constructor; no channel exists
        /// until Set_Appserver is called.
        /// </summary>
        public KSoRiinc()
        {
        }

        /// <summary>
        /// Rebuilds the channel from the saved address and service name and repeats the login with
        /// the saved input; it is called only from catch blocks, and each caller then repeats its
        /// own operation once on the new channel.
        /// </summary>
        private void InicializaServer()
        {
            this.Set_Appserver(g_serverAddress, g_serviceName);
            // ProgramLogin returns 0 (not 1) when the login itself hits a communication or timeout
            // error, with the integer 0 instead of the session's data, so that is a failure too.
            if (this.ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1 || g_data_out is int)
            {
                // For a communication or timeout failure, ProgramLogin has put that exception's
                // message into g_Txterror, so this message explains why the reconnect failed.
                throw new COMException(g_Txterror);
            }
        }

        /// <summary>
        /// Must be called before any other method: it stores both values for later reconnects and
        /// creates the channel in com, so calling it again points every later call at the new
        /// channel and session.
        /// </summary>
        public void Set_Appserver(string valueA, string valueB)
        {
            g_serverAddress = valueA;
            g_serviceName = valueB;
            // The old channel is aborted before it is replaced, so that no session is left open.
            if (com != null) ((IClientChannel)com).Abort();
            com = new ServiceWrapper<IAppServerService>(valueA, valueB).Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        #region IAppServer Members

        /// <summary>
        /// Retries once after reconnecting on CommunicationException, and on a TimeoutException that
        /// comes before the operation timeout (Mono's sign of a dropped session); a second failure
        /// inside the catch escapes as the raw exception, not as a COMException.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            // Start time, compared with the channel's OperationTimeout in the timeout catch to
            // tell an early timeout from one that ran the full limit.
            DateTime sent = DateTime.UtcNow;
            try
            {
                object r = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result is returned as DBNull.Value, which COM interop passes to the
                // caller as a Null variant rather than Empty.
                if (r == null) return DBNull.Value; else return r;
            }
            catch (FaultException ex)
            {
                // FaultException is caught before CommunicationException, its base class, so a
                // fault raised by the service is reported with its own message and never leads to
                // a reconnect or retry; every method here keeps that order.
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // If the reconnect's login fails, its COMException leaves this method and the
                // retry below never runs.
                InicializaServer();
                object s = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (s == null) return DBNull.Value; else return s;
            }
            catch (TimeoutException ex)
            {
                // After the full operation timeout the server may already have applied the delta,
                // so it is not sent again.
                if (DateTime.UtcNow - sent >= ((IContextChannel)com).OperationTimeout)
                    throw new COMException(ex.GetType().FullName + InactivityMessage);
                // Example: with an OperationTimeout of 60 seconds, a timeout raised 5 seconds
                // after sending reaches this retry, while one raised at 60 seconds was thrown
                // above.
                InicializaServer();
                object t = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (t == null) return DBNull.Value; else return t;
            }
            catch (Exception ex)
            {
                // Any other exception, including one raised during a retry in the catch blocks
                // above only if it came from the first call, is reported with its type name placed
                // directly before its message.
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Retries once after reconnecting on both CommunicationException and TimeoutException;
        /// unlike AS_ApplyUpdates, a timeout is resent whatever time has passed.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if (CommandText == null) CommandText = "";
            // DBNull params become an empty string, which the next step wraps as the one-element
            // array { "" }.
            if (Params is DBNull) Params = "";

            object[] Params2;
            // The contract takes object[]: an array is sent as it is and any other value becomes
            // its single element, so 5 is sent as { 5 }.
            if (Params is object[]) Params2 = (object[])Params;
            else
            {
                Params2 = new object[1];
                Params2[0] = Params;
            }

            try
            {
                object recordset = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Params2, ref OwnerData);
                // The caller's Params always comes back as an empty string; whatever the service
                // writes into Params2 is not copied back to it.
                Params = "";
                return recordset;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                object s = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Params2, ref OwnerData);
                Params = "";
                return s;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object t = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Params2, ref OwnerData);
                Params = "";
                return t;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Reconnects and resends once on CommunicationException only; a timeout is reported with
        /// the inactivity message and the request is not resent.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] temp;                          
            // DBNull becomes { "" }; any other value must already be an object[], and because this
            // cast runs before the try, an InvalidCastException from it reaches the caller without
            // being turned into a COMException.
            if (!(Data is DBNull))                  
                temp = (object[])Data;
            else
            {
                temp = new object[1];
                temp[0] = "";
            }

            try
            {
                return com.AS_DataRequest(ProviderName, temp);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, temp);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Same handling as AS_DataRequest: one reconnect and retry on a lost connection, none on a
        /// timeout.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// OwnerData is passed by reference to the service and back, on the retry as well; retry
        /// rules match AS_DataRequest.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Row and RequestType go to the service untouched, with no DBNull conversion; retry rules
        /// match AS_DataRequest.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Never reconnects: a lost connection is reported with its own message and a timeout with
        /// the inactivity message, so this method sends the command at most once.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Close on a faulted channel throws, so a faulted channel is aborted instead; nothing
        /// happens if Set_Appserver never ran.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                    ((IClientChannel)com).Abort();
                else
                    ((IClientChannel)com).Close();
            }
        }

        #endregion

        #region IKSoRiinc Members

        /// <summary>
        /// Does not reconnect: a communication or timeout failure comes back as result 0, with the
        /// integer 0 in p_data_out and the exception text in p_txtError, while faults and all other
        /// errors throw a COMException.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Stored before the call, so even a login that then fails is what InicializaServer
                // replays later.
                g_data_in = p_data_in;
                object[] pDataOUT;

                // p_data_in must be an object[] or null; any other value fails this cast inside
                // the try and is reported as a COMException by the last catch.
                int result = com.ProgramLogin((object[])p_data_in, out pDataOUT, out p_txtError);
                p_data_out = pDataOUT;
                return result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (TimeoutException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.Message);
            }
        }

        /// <summary>
        /// Never retries: a lost connection and a timeout both become a COMException carrying the
        /// inactivity message.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] data;                      
            // DBNull input is sent as { "" }; anything else is cast to object[] before the try, so
            // a value that is not an array raises an InvalidCastException that is not wrapped.
            if (pDataIN is DBNull)              
            {
                data = new object[1];
                data[0] = "";
            }
            else
                data = (object[])pDataIN;
            try
            {
                object[] temp;
                int result = com.Generic(data, out temp);
                pDataOUT = temp;
                return result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + InactivityMessage);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// This method and the ones after it up to AsignaEmpresa never retry, and they put two
        /// spaces between the type name and the message, for example "System.TimeoutException  "
        /// followed by the inactivity message.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the program code and returns nothing; failures follow the same two-space format.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// pArrPrograma must be an object[]; a wrong type fails inside the try and becomes a
        /// COMException, and the service's output array is handed back as an untyped object for
        /// COM.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] pDataOUT2;
                com.BuscarPathProgramaArreglo((object[])pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out pDataOUT2);
                pDataOUT = pDataOUT2;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the service's integer result unchanged; the input cast runs inside the try, so a
        /// wrong type is reported as a COMException.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                return com.GenerarRMT((object[])pDataIN);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Its input is not stored, so a later reconnect by InicializaServer replays only the
        /// login, not this call.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                com.AsignaEmpresa((object[])pDataIN);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Reconnects and resends once on CommunicationException; if that resend fails, its
        /// exception leaves the catch block as it is, outside the COMException wrapping.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            // Start time for the elapsed-time check in the timeout catch.
            DateTime sent = DateTime.UtcNow;
            try
            {
                object[] pDataOUT2;
                int result = com.EjecutarSQL((object[])pDataIN, out pDataOUT2, out pStError);
                pDataOUT = pDataOUT2;
                return result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                object[] pDataOUT3;
                // The retry recasts pDataIN and fills fresh output variables, so pDataOUT and
                // pStError come only from the second call.
                int s = com.EjecutarSQL((object[])pDataIN, out pDataOUT3, out pStError);
                pDataOUT = pDataOUT3;
                return s;
            }
            catch (TimeoutException ex)
            {
                // Retried only before the full operation timeout, as in AS_ApplyUpdates: after it
                // the server may already have run the statement.
                if (DateTime.UtcNow - sent >= ((IContextChannel)com).OperationTimeout)
                    throw new COMException(ex.GetType().FullName + "  " + InactivityMessage);
                InicializaServer();
                object[] pDataOUT3;
                // Reached only for a timeout that came before OperationTimeout; the outputs here
                // likewise come from this second call alone.
                int t = com.EjecutarSQL((object[])pDataIN, out pDataOUT3, out pStError);
                pDataOUT = pDataOUT3;
                return t;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        #endregion
    }
}
