// Stand-in: starts the stand-in Kactus application server on the address given (host:port).
using System;
using System.Net;
using System.Threading;

namespace KactusAppServer
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			var servidor = new ServidorNetTcp(IPEndPoint.Parse(args.Length > 0 ? args[0] : "127.0.0.1:8090"));
			servidor.Iniciar();
			Console.WriteLine("Servidor de aplicaciones de prueba en net.tcp://" + servidor.Direccion + "/KNmEcsriWCF (Ctrl+C para terminar)");
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
