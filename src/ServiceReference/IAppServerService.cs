using System;
using System.CodeDom.Compiler;
using System.ServiceModel;

namespace KSoRiincBD.ServiceReference
{
	[GeneratedCode("System.ServiceModel", "4.0.0.0")]
	[ServiceContract(Namespace = "http://kactus", ConfigurationName = "ServiceReference.IKSoRiincWCF", SessionMode = SessionMode.Required)]
	public interface IAppServerService
	{
        //IAppServer
        [OperationContract(Action = "http://kactus/IKSoRiincWCF/AS_ApplyUpdates", ReplyAction = "http://kactus/IKSoRiincWCF/AS_ApplyUpdatesResponse"), ServiceKnownType(typeof(object[]))]
        object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKSoRiincWCF/AS_GetRecords", ReplyAction = "http://kactus/IKSoRiincWCF/AS_GetRecordsResponse"), ServiceKnownType(typeof(object[]))]
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKSoRiincWCF/AS_DataRequest", ReplyAction = "http://kactus/IKSoRiincWCF/AS_DataRequestResponse"), ServiceKnownType(typeof(object[]))]
        object AS_DataRequest(string ProviderName, object[] Data);

        [OperationContract(Action = "http://kactus/IKSoRiincWCF/AS_GetProviderNames", ReplyAction = "http://kactus/IKSoRiincWCF/AS_GetProviderNamesResponse"), ServiceKnownType(typeof(object[]))]
        object AS_GetProviderNames();

        [OperationContract(Action = "http://kactus/IKSoRiincWCF/AS_GetParams", ReplyAction = "http://kactus/IKSoRiincWCF/AS_GetParamsResponse"), ServiceKnownType(typeof(object[]))]
        object AS_GetParams(string ProviderName, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKSoRiincWCF/AS_RowRequest", ReplyAction = "http://kactus/IKSoRiincWCF/AS_RowRequestResponse"), ServiceKnownType(typeof(object[]))]
        object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKSoRiincWCF/AS_Execute", ReplyAction = "http://kactus/IKSoRiincWCF/AS_ExecuteResponse"), ServiceKnownType(typeof(object[]))]
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);
        
		[OperationContract(Action = "http://kactus/IKSoRiincWCF/ProgramLogin", ReplyAction = "http://kactus/IKSoRiincWCF/ProgramLoginResponse"), ServiceKnownType(typeof(object[]))]
		int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError);

		[OperationContract(Action = "http://kactus/IKSoRiincWCF/Generic", ReplyAction = "http://kactus/IKSoRiincWCF/GenericResponse"), ServiceKnownType(typeof(object[]))]
		int Generic(object[] pDataIN, out object[] pDataOUT);

		[OperationContract(Action = "http://kactus/IKSoRiincWCF/BuscarFechaServidor", ReplyAction = "http://kactus/IKSoRiincWCF/BuscarFechaServidorResponse")]
		DateTime BuscarFechaServidor();

		[OperationContract(Action = "http://kactus/IKSoRiincWCF/ActualizarSalidas", ReplyAction = "http://kactus/IKSoRiincWCF/ActualizarSalidasResponse")]
		void ActualizarSalidas(string pStCodProg);

		[OperationContract(Action = "http://kactus/IKSoRiincWCF/BuscarPathProgramaArreglo", ReplyAction = "http://kactus/IKSoRiincWCF/BuscarPathProgramaArregloResponse"), ServiceKnownType(typeof(object[]))]
		void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT);

		[OperationContract(Action = "http://kactus/IKSoRiincWCF/GenerarRMT", ReplyAction = "http://kactus/IKSoRiincWCF/GenerarRMTResponse"), ServiceKnownType(typeof(object[]))]
		int GenerarRMT(object[] pDataIN);

		[OperationContract(Action = "http://kactus/IKSoRiincWCF/AsignaEmpresa", ReplyAction = "http://kactus/IKSoRiincWCF/AsignaEmpresaResponse"), ServiceKnownType(typeof(object[]))]
		void AsignaEmpresa(object[] pDataIN);

		[OperationContract(Action = "http://kactus/IKSoRiincWCF/EjecutarSQL", ReplyAction = "http://kactus/IKSoRiincWCF/EjecutarSQLResponse"), ServiceKnownType(typeof(object[]))]
		int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);
	}
}
