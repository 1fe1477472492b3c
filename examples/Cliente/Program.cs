// Ejemplo: hace la parte del cliente Delphi MIDAS con el KNmEcsri real.
// Uso: dotnet run --project examples/Cliente -- <host:puerto> <usuario> <clave>
using System;
using System.Linq;
using KNmEcsriBD;

public static class Program
{
	/// <summary>
	/// Renders a value for the console: object arrays recurse into a bracketed list, DBNull prints
	/// as its name, and anything else goes through string concatenation, so null prints as nothing;
	/// for example {"a", {1, DBNull}} gives "[a, [1, DBNull]]".
	/// </summary>
	static string Texto(object valor)
	{
		return valor is object[] arreglo ? "[" + string.Join(", ", arreglo.Select(Texto)) + "]" : valor is DBNull ? "DBNull" : valor + "";
	}

	/// <summary>
	/// Expects host:port, user and password in args[0], args[1] and args[2]; with fewer arguments
	/// the indexing throws before any call is made.
	/// </summary>
	public static int Main(string[] args)
	{
		var kactus = new KNmEcsri();
		kactus.Set_Appserver(args[0], "KNmEcsriWCF");
		// owner and parametros are passed by ref and reused across calls, so each call receives
		// whatever OwnerData or Params the previous call left in them.
		object datos, owner = null, parametros = DBNull.Value;
		string error;
		// A result of 1 is taken as rejection, with the reason in error; any other value continues
		// with the session.
		if (kactus.ProgramLogin(new object[] { args[1], args[2] }, out datos, out error) == 1)
		{
			Console.WriteLine("ProgramLogin rechazado: " + error);
			kactus.Dispose();
			return 1;
		}
		Console.WriteLine("ProgramLogin: " + Texto(datos));
		int cantidad;
		Console.WriteLine("AS_GetProviderNames: " + Texto(kactus.AS_GetProviderNames()));
		Console.WriteLine("AS_GetParams: " + Texto(kactus.AS_GetParams("Empleados", ref owner)));
		Console.WriteLine("AS_GetRecords: " + Texto(kactus.AS_GetRecords("Empleados", -1, out cantidad, 0, "select * from empleados", ref parametros, ref owner)) + ", RecsOut " + cantidad);
		Console.WriteLine("AS_ApplyUpdates: " + Texto(kactus.AS_ApplyUpdates("Empleados", new object[] { "fila" }, 0, out cantidad, ref owner)) + ", ErrorCount " + cantidad);
		Console.WriteLine("AS_DataRequest: " + Texto(kactus.AS_DataRequest("Empleados", new object[] { "dato" })));
		// OwnerData is printed after the call because AS_RowRequest can replace it through the ref
		// parameter.
		Console.WriteLine("AS_RowRequest: " + Texto(kactus.AS_RowRequest("Empleados", "fila", 1, ref owner)) + ", OwnerData " + owner);
		kactus.AS_Execute("Empleados", "update empleados", ref parametros, ref owner);
		Console.WriteLine("AS_Execute: OwnerData " + owner);
		Console.WriteLine("BuscarFechaServidor: " + kactus.BuscarFechaServidor());
		kactus.ActualizarSalidas("NM001");
		Console.WriteLine("ActualizarSalidas: NM001");
		// datos is reused here as the out array of paths, overwriting the login data.
		kactus.BuscarPathProgramaArreglo(new object[] { "NM001", "NM002" }, "?p=1", "A", args[1], out datos);
		Console.WriteLine("BuscarPathProgramaArreglo: " + Texto(datos));
		Console.WriteLine("GenerarRMT: " + kactus.GenerarRMT(new object[] { 2026, 12 }));
		kactus.AsignaEmpresa(new object[] { "E01" });
		Console.WriteLine("AsignaEmpresa: E01");
		Console.WriteLine("Generic: " + kactus.Generic(new object[] { "consulta" }, out datos) + " " + Texto(datos));
		Console.WriteLine("EjecutarSQL: " + kactus.EjecutarSQL(new object[] { "select 1", "fila" }, out datos, out error) + " " + Texto(datos) + " " + error);
		// The client is disposed on both exit paths, after a rejected login and after the last
		// call.
		kactus.Dispose();
		return 0;
	}
}
