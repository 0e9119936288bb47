/*
 * Declares the COM-visible contract, under a fixed interface GUID, that KSoRiinc implements:
 * setting the server address and service name, logging in, and passing data, typed as object for
 * COM, to the service's operations.
 */
using System;
using System.Runtime.InteropServices;

namespace KSoRiincBD
{
    [ComVisible(true)]
    [GuidAttribute("37587495-1459-41DD-B8DC-2F693B1A38A4")]
    public interface IKSoRiinc
    {
        void Set_Appserver(string valueA, string valueB);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
