using System;
using System.ServiceModel;

namespace KNmEcsriBD.ServiceReference {
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
	[System.ServiceModel.ServiceContractAttribute(Namespace="http://kactus", ConfigurationName="ServiceReference.IKNmEcsriWCF", SessionMode=System.ServiceModel.SessionMode.Required)]
	public interface IKNmEcsriWCF {
		[System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmEcsriWCF/AS_ApplyUpdates", ReplyAction="http://kactus/IKNmEcsriWCF/AS_ApplyUpdatesResponse")]
		[System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
		object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);
		
		[System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmEcsriWCF/AS_GetRecords", ReplyAction="http://kactus/IKNmEcsriWCF/AS_GetRecordsResponse")]
		[System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
		object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData);

		[System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmEcsriWCF/AS_DataRequest", ReplyAction="http://kactus/IKNmEcsriWCF/AS_DataRequestResponse")]
		[System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
		object AS_DataRequest(string ProviderName, object[] Data);

		[System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmEcsriWCF/AS_GetProviderNames", ReplyAction="http://kactus/IKNmEcsriWCF/AS_GetProviderNamesResponse")]
		object AS_GetProviderNames();

		[System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmEcsriWCF/AS_GetParams", ReplyAction="http://kactus/IKNmEcsriWCF/AS_GetParamsResponse")]
		[System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
		object AS_GetParams(string ProviderName, ref object OwnerData);

		[System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmEcsriWCF/AS_RowRequest", ReplyAction="http://kactus/IKNmEcsriWCF/AS_RowRequestResponse")]
		[System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
		object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);

		[System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmEcsriWCF/AS_Execute", ReplyAction="http://kactus/IKNmEcsriWCF/AS_ExecuteResponse")]
		[System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
		void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);

		[System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmEcsriWCF/ProgramLogin", ReplyAction="http://kactus/IKNmEcsriWCF/ProgramLoginResponse")]
		[System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
		int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError);

		[System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmEcsriWCF/Generic", ReplyAction="http://kactus/IKNmEcsriWCF/GenericResponse")]
		[System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
		int Generic(object[] pDataIN, out object[] pDataOUT);

		[System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmEcsriWCF/BuscarFechaServidor", ReplyAction="http://kactus/IKNmEcsriWCF/BuscarFechaServidorResponse")]
		System.DateTime BuscarFechaServidor();

		[System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmEcsriWCF/ActualizarSalidas", ReplyAction="http://kactus/IKNmEcsriWCF/ActualizarSalidasResponse")]
		void ActualizarSalidas(string pStCodProg);

		[System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmEcsriWCF/BuscarPathProgramaArreglo", ReplyAction="http://kactus/IKNmEcsriWCF/BuscarPathProgramaArregloResponse")]
		[System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
		void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT);

		[System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmEcsriWCF/GenerarRMT", ReplyAction="http://kactus/IKNmEcsriWCF/GenerarRMTResponse")]
		[System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
		int GenerarRMT(object[] pDataIN);

		[System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmEcsriWCF/AsignaEmpresa", ReplyAction="http://kactus/IKNmEcsriWCF/AsignaEmpresaResponse")]
		[System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
		void AsignaEmpresa(object[] pDataIN);

		[System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmEcsriWCF/EjecutarSQL", ReplyAction="http://kactus/IKNmEcsriWCF/EjecutarSQLResponse")]
		[System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
		int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);

    };
}
