/*
 * Drives KNmEcsri as the Delphi client would, against a real ServidorNetTcp on loopback, and
 * asserts what each call returns after the round trip to ServicioKactus. xUnit builds a new
 * instance for each test, so each test gets its own server on a port the system picks (port 0) and
 * a client pointed at that server's actual address. Dispose closes the client before stopping the
 * server. Tests that need a session call Ingresar first, because the server faults any other
 * operation that comes before ProgramLogin.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using KactusAppServer;
using KNmEcsriBD;
using Xunit;

// Cada prueba levanta el servidor de prueba en un puerto libre y usa KNmEcsri como el cliente Delphi.
public class KNmEcsriTests : IDisposable
{
	private ServidorNetTcp servidor = new ServidorNetTcp(new IPEndPoint(IPAddress.Loopback, 0));
	private KNmEcsri kactus = new KNmEcsri();
	private object datos;
	private object owner;
	private string error;
	private int cantidad;

	public KNmEcsriTests()
	{
		servidor.Iniciar();
		kactus.Set_Appserver(servidor.Direccion.ToString(), "KNmEcsriWCF");
	}

	public void Dispose()
	{
		kactus.Dispose();
		servidor.Detener();
	}

	private void Ingresar()
	{
		Assert.Equal(0, kactus.ProgramLogin(new object[] { "ana", "clave" }, out datos, out error));
	}

	/// <summary>
	/// Stops the server, which closes every open socket, and starts a new one on the same endpoint,
	/// so the client's session is lost while its address stays valid.
	/// </summary>
	private void Reiniciar()
	{
		var direccion = servidor.Direccion;
		servidor.Detener();
		servidor = new ServidorNetTcp(direccion);
		servidor.Iniciar();
	}

	[Fact]
	public void ProgramLogin_IngresaORechazaConElTexto()
	{
		// An empty password makes the server return 1 and put the reason in pStError, without
		// opening a session.
		Assert.Equal(1, kactus.ProgramLogin(new object[] { "ana", "" }, out datos, out error));
		Assert.Equal("Usuario o clave no informados", error);
		Ingresar();
		Assert.Equal(new object[] { "ana" }, datos);
	}

	[Fact]
	public void LlamadasMidas_SeReenvianAlServidor()
	{
		Ingresar();
		Assert.Equal("Proveedores de ana", kactus.AS_GetProviderNames());
		owner = "o";
		Assert.Equal(new object[] { "Empleados", "o" }, kactus.AS_GetParams("Empleados", ref owner));
		object parametros = new object[] { 1, "x" };
		// The server answers {ProviderName, Count, Options} and sets RecsOut to the length of
		// Params, so two parameters give cantidad 2, and OwnerData becomes the command text.
		Assert.Equal(new object[] { "Empleados", 10, 2 }, kactus.AS_GetRecords("Empleados", 10, out cantidad, 2, "select", ref parametros, ref owner));
		Assert.Equal(2, cantidad);
		Assert.Equal("", parametros);
		Assert.Equal("select", owner);
		// One null record in the delta counts as one error: ErrorCount is 1 and the message names
		// the provider.
		Assert.Equal("1 registros con error en Empleados", kactus.AS_ApplyUpdates("Empleados", new object[] { "a", null }, 0, out cantidad, ref owner));
		Assert.Equal(1, cantidad);
		Assert.Equal(new object[] { "d" }, kactus.AS_DataRequest("Empleados", new object[] { "d" }));
		Assert.Equal("fila", kactus.AS_RowRequest("Empleados", "fila", 3, ref owner));
		// The server copies RequestType into OwnerData, so owner comes back as 3.
		Assert.Equal(3, owner);
		kactus.AS_Execute("Empleados", "update", ref parametros, ref owner);
		Assert.Equal("Empleados: update", owner);
	}

	[Fact]
	public void Conversiones_DBNullValorSueltoYResultadoNulo()
	{
		Ingresar();
		object parametros = DBNull.Value;
		// Passing DBNull as Params yields RecsOut 1, so the client sends it as a one-element
		// array; the null command text comes back in OwnerData as an empty string.
		kactus.AS_GetRecords("P", -1, out cantidad, 0, null, ref parametros, ref owner);
		Assert.Equal(1, cantidad);
		Assert.Equal("", owner);
		Assert.Equal(new object[] { "" }, kactus.AS_DataRequest("P", DBNull.Value));
		// With no null records the server returns null, which the client hands back as
		// DBNull.Value.
		Assert.Equal(DBNull.Value, kactus.AS_ApplyUpdates("P", new object[] { "a" }, 0, out cantidad, ref owner));
		Assert.Equal(0, cantidad);
	}

	[Fact]
	public void BuscarFechaServidor_DevuelveElRelojDelServidor()
	{
		Ingresar();
		Assert.InRange(kactus.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
	}

	[Fact]
	public void ActualizarSalidas_QuedaEnLaSesion()
	{
		Ingresar();
		kactus.ActualizarSalidas("NM001");
		// Generic with empty input returns only the session's trace, showing that the server kept
		// the entry ActualizarSalidas added for this session.
		kactus.Generic(new object[0], out datos);
		Assert.Equal(new object[] { "Salida NM001" }, datos);
	}

	[Fact]
	public void BuscarPathProgramaArreglo_DevuelveUnaRutaPorPrograma()
	{
		Ingresar();
		kactus.BuscarPathProgramaArreglo(new object[] { "NM001", "NM002" }, "?p", "A", "ana", out datos);
		Assert.Equal(new object[] { "A/ana/NM001?p", "A/ana/NM002?p" }, datos);
	}

	[Fact]
	public void GenerarRMT_CuentaLosDatos()
	{
		Ingresar();
		Assert.Equal(2, kactus.GenerarRMT(new object[] { 2026, 12 }));
	}

	[Fact]
	public void AsignaEmpresa_QuedaEnLaSesion()
	{
		Ingresar();
		kactus.AsignaEmpresa(new object[] { "E01" });
		kactus.Generic(new object[0], out datos);
		Assert.Equal(new object[] { "Empresa E01" }, datos);
	}

	[Fact]
	public void Generic_DevuelveLosDatosDeEntrada()
	{
		Ingresar();
		// Generic returns the input length, 2, and echoes the nested array unchanged.
		Assert.Equal(2, kactus.Generic(new object[] { "a", new object[] { 1, 2 } }, out datos));
		Assert.Equal(new object[] { "a", new object[] { 1, 2 } }, datos);
	}

	[Fact]
	public void EjecutarSQL_DevuelveFilasOError()
	{
		Ingresar();
		Assert.Equal(0, kactus.EjecutarSQL(new object[] { "select", "fila" }, out datos, out error));
		Assert.Equal(new object[] { "fila" }, datos);
		Assert.Equal(1, kactus.EjecutarSQL(new object[] { "" }, out datos, out error));
		Assert.Equal("Sentencia SQL vacía", error);
	}

	[Fact]
	public void ConexionPerdida_ReconectaEIngresaONotificaInactividad()
	{
		Ingresar();
		Reiniciar();
		// The first call after the restart fails with the inactivity text.
		var ex = Assert.Throws<COMException>(() => kactus.BuscarFechaServidor());
		Assert.Contains("El tiempo de inactividad ha sido superado", ex.Message);
		object parametros = new object[] { 1 };
		// The next call succeeds, which this server only allows after a new ProgramLogin on the
		// new connection.
		Assert.Equal(new object[] { "P", 1, 0 }, kactus.AS_GetRecords("P", 1, out cantidad, 0, "", ref parametros, ref owner));
		Reiniciar();
		// After a second restart EjecutarSQL succeeds without raising any exception.
		Assert.Equal(0, kactus.EjecutarSQL(new object[] { "select", "fila" }, out datos, out error));
	}

	[Fact]
	public void FallaDelServidor_LlegaComoCOMException()
	{
		// Without ProgramLogin the server turns its FaultException into a SOAP fault, and the
		// client surfaces it as a COMException with the same message.
		var ex = Assert.Throws<COMException>(() => kactus.GenerarRMT(new object[0]));
		Assert.Equal("La sesión no ha ingresado: llame primero a ProgramLogin", ex.Message);
	}

	[Fact]
	public void Dispose_CierraElCanal()
	{
		Ingresar();
		kactus.Dispose();
		// After Dispose, any further call is expected to fail as a COMException.
		Assert.Throws<COMException>(() => kactus.AS_GetProviderNames());
	}
}
