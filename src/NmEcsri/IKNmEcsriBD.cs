/*
 * Defines the COM-visible interface that KNmEcsri implements. It covers the server address setup,
 * the login call, the generic data call and the remaining helper operations that the class
 * forwards to the remote service.
 */
using System;
using System.Runtime.InteropServices;

namespace KNmEcsriBD {
	[ComVisible(true),
	Guid("9A821B1B-9168-44CA-9B84-E244B21F14B9")]
	public interface IAppServerBridge {
		void Set_Appserver(string direccion, string servicio);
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
