// Stand-in: replaces the Kactus application server's service (one instance per session). Every
// answer is built from the call's arguments and from the session.
using System;
using System.Collections.Generic;
using System.Linq;
using KNmEcsriBD.ServiceReference;

namespace KactusAppServer
{
	public class ServicioKactus : IKNmEcsriWCF
	{
		private List<object> traza = new List<object>();

		public string Usuario { get; private set; }

		public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
		{
			if (pDataIN == null || pDataIN.Length < 2 || string.IsNullOrEmpty(pDataIN[0] as string) || string.IsNullOrEmpty(pDataIN[1] as string))
			{
				pDataOUT = null;
				pStError = "Usuario o clave no informados";
				return 1;
			}
			Usuario = (string)pDataIN[0];
			pDataOUT = new object[] { Usuario };
			pStError = "";
			return 0;
		}

		public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
		{
			// Un registro nulo en el delta es un registro que falla.
			ErrorCount = (Delta as object[] ?? new[] { Delta }).Count(r => r == null);
			OwnerData = ProviderName;
			return ErrorCount == 0 ? null : ErrorCount + " registros con error en " + ProviderName;
		}

		public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
		{
			RecsOut = Params.Length;
			OwnerData = CommandText;
			return new object[] { ProviderName, Count, Options };
		}

		public object AS_DataRequest(string ProviderName, object[] Data)
		{
			return Data;
		}

		// El contrato no conoce object[] en esta operación: los nombres van en un texto.
		public object AS_GetProviderNames()
		{
			return "Proveedores de " + Usuario;
		}

		public object AS_GetParams(string ProviderName, ref object OwnerData)
		{
			return new object[] { ProviderName, OwnerData };
		}

		public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
		{
			OwnerData = RequestType;
			return Row;
		}

		public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
		{
			OwnerData = ProviderName + ": " + CommandText;
		}

		public int Generic(object[] pDataIN, out object[] pDataOUT)
		{
			pDataOUT = pDataIN.Concat(traza).ToArray();
			return pDataIN.Length;
		}

		public DateTime BuscarFechaServidor()
		{
			return DateTime.Now;
		}

		public void ActualizarSalidas(string pStCodProg)
		{
			traza.Add("Salida " + pStCodProg);
		}

		public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
		{
			pDataOUT = pArrPrograma.Select(p => (object)(pStTipUsua + "/" + pStCodUsua + "/" + p + pStParams)).ToArray();
		}

		public int GenerarRMT(object[] pDataIN)
		{
			return pDataIN.Length;
		}

		public void AsignaEmpresa(object[] pDataIN)
		{
			traza.Add("Empresa " + pDataIN[0]);
		}

		public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
		{
			pDataOUT = pDataIN.Skip(1).ToArray();
			if (string.IsNullOrEmpty(pDataIN[0] as string))
			{
				pStError = "Sentencia SQL vacía";
				return 1;
			}
			pStError = "";
			return 0;
		}
	}
}
