// Stand-in: a small net.tcp listener for the stand-in Kactus application server. It speaks the
// framing of a duplex session with the binary session encoder over TLS (the ssl-tls upgrade), and
// dispatches each message to the session's ServicioKactus through the contract IKNmEcsriWCF.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Xml;
using KNmEcsriBD.ServiceReference;

namespace KactusAppServer
{
	public class ServidorNetTcp
	{
		private const string Ns = "http://kactus";
		private static readonly Type[] Conocidos = { typeof(object[]) };
		private static readonly BufferManager Buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
		private const string Sujeto = "CN=Servidor de aplicaciones Kactus de prueba";
		private static readonly Lazy<X509Certificate2> Certificado = new Lazy<X509Certificate2>(ObtenerCertificado);
		private TcpListener listener;
		private List<Socket> conexiones = new List<Socket>();

		public ServidorNetTcp(IPEndPoint direccion)
		{
			listener = new TcpListener(direccion);
		}

		public IPEndPoint Direccion
		{
			get { return (IPEndPoint)listener.LocalEndpoint; }
		}

		public void Iniciar()
		{
			listener.Start();
			new Thread(Aceptar) { IsBackground = true }.Start();
		}

		// Cierra el listener y el socket de cada sesión, como un servidor que se reinicia.
		public void Detener()
		{
			listener.Stop();
			lock (conexiones)
			{
				conexiones.ForEach(s => s.Close());
			}
		}

		private void Aceptar()
		{
			try
			{
				while (true)
				{
					var socket = listener.AcceptSocket();
					socket.NoDelay = true;
					lock (conexiones)
					{
						conexiones.Add(socket);
					}
					new Thread(() => Atender(socket)) { IsBackground = true }.Start();
				}
			}
			catch (SocketException)
			{
			}
			catch (ObjectDisposedException)
			{
			}
		}

		private void Atender(Socket socket)
		{
			try
			{
				using (var conexion = new NetworkStream(socket, true))
				{
					Stream red = conexion;
					var stream = new BufferedStream(red);
					// Una conexión devuelta al pool del cliente empieza otra sesión con un nuevo preámbulo.
					int fin;
					while ((fin = LeerPreambulo(stream)) >= 0)
					{
						if (fin == 0x09)
						{
							// Pedido de paso a TLS: se acepta (0x0A) y el resto de la conexión va cifrado.
							red.WriteByte(0x0A);
							var ssl = new SslStream(red);
							ssl.AuthenticateAsServer(Certificado.Value);
							red = ssl;
							stream = new BufferedStream(ssl);
							continue;
						}
						if (!(red is SslStream))
						{
							return;
						}
						red.WriteByte(0x0B);
						var encoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
						var servicio = new ServicioKactus();
						int registro;
						while ((registro = stream.ReadByte()) == 0x06)
						{
							var datos = LeerBytes(stream, LeerTamano(stream));
							var respuesta = Despachar(encoder.ReadMessage(new ArraySegment<byte>(datos), Buffers), servicio);
							var salida = encoder.WriteMessage(respuesta, int.MaxValue, Buffers);
							var trama = new MemoryStream();
							trama.WriteByte(0x06);
							EscribirTamano(trama, salida.Count);
							trama.Write(salida.Array, salida.Offset, salida.Count);
							red.Write(trama.ToArray());
							Buffers.ReturnBuffer(salida.Array);
						}
						if (registro != 0x07)
						{
							return;
						}
						red.WriteByte(0x07);
					}
				}
			}
			catch (IOException)
			{
			}
			catch (SocketException)
			{
			}
			catch (AuthenticationException)
			{
			}
			catch (ObjectDisposedException)
			{
			}
			finally
			{
				lock (conexiones)
				{
					conexiones.Remove(socket);
				}
				socket.Close();
			}
		}

		// Lee los registros de versión, modo, via y codificación hasta el pedido de paso a TLS (0x09) o el fin
		// del preámbulo (0x0C), y devuelve cuál de los dos llegó, o -1 si la conexión se cerró.
		private static int LeerPreambulo(Stream stream)
		{
			while (true)
			{
				switch (stream.ReadByte())
				{
					case -1:
						return -1;
					case 0x00:
						LeerBytes(stream, 2);
						break;
					case 0x01:
					case 0x03:
						LeerBytes(stream, 1);
						break;
					case 0x02:
					case 0x04:
						LeerBytes(stream, LeerTamano(stream));
						break;
					case 0x09:
						LeerBytes(stream, LeerTamano(stream));
						return 0x09;
					case 0x0C:
						return 0x0C;
					default:
						throw new IOException("Registro de preámbulo no soportado");
				}
			}
		}

		// El certificado del servidor de prueba se crea una vez, queda en el almacén My del usuario y se agrega a
		// su almacén Root, para que los clientes de esta máquina confíen en él.
		private static X509Certificate2 ObtenerCertificado()
		{
			using (var my = new X509Store(StoreName.My, StoreLocation.CurrentUser))
			{
				my.Open(OpenFlags.ReadWrite);
				var certificado = my.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, Sujeto, false)
					.FirstOrDefault(c => c.HasPrivateKey && c.NotAfter > DateTime.Now.AddDays(1));
				if (certificado != null)
				{
					return certificado;
				}
				using (var rsa = RSA.Create(2048))
				{
					var pedido = new CertificateRequest(Sujeto, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
					var nombres = new SubjectAlternativeNameBuilder();
					nombres.AddDnsName("localhost");
					nombres.AddDnsName("127.0.0.1");
					nombres.AddDnsName(Environment.MachineName);
					pedido.CertificateExtensions.Add(nombres.Build());
					certificado = pedido.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5));
				}
				my.Add(certificado);
				using (var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
				{
					root.Open(OpenFlags.ReadWrite);
					root.Add(X509CertificateLoader.LoadCertificate(certificado.RawData));
				}
				return certificado;
			}
		}

		private static int LeerTamano(Stream stream)
		{
			int valor = 0;
			for (int desplazamiento = 0; ; desplazamiento += 7)
			{
				int b = stream.ReadByte();
				if (b < 0)
				{
					throw new IOException("Conexión cerrada");
				}
				valor |= (b & 0x7F) << desplazamiento;
				if ((b & 0x80) == 0)
				{
					return valor;
				}
			}
		}

		private static void EscribirTamano(Stream stream, int valor)
		{
			for (; valor >= 0x80; valor >>= 7)
			{
				stream.WriteByte((byte)(valor | 0x80));
			}
			stream.WriteByte((byte)valor);
		}

		private static byte[] LeerBytes(Stream stream, int cantidad)
		{
			var datos = new byte[cantidad];
			stream.ReadExactly(datos);
			return datos;
		}

		private static Message Despachar(Message pedido, ServicioKactus servicio)
		{
			var metodo = typeof(IKNmEcsriWCF).GetMethods()
				.First(m => m.GetCustomAttribute<OperationContractAttribute>().Action == pedido.Headers.Action);
			var contrato = metodo.GetCustomAttribute<OperationContractAttribute>();
			var parametros = metodo.GetParameters();
			var args = new object[parametros.Length];
			Message respuesta;
			try
			{
				using (var lector = pedido.GetReaderAtBodyContents())
				{
					lector.ReadStartElement(metodo.Name, Ns);
					for (int i = 0; i < parametros.Length; i++)
					{
						if (!parametros[i].IsOut && lector.IsStartElement(parametros[i].Name, Ns))
						{
							args[i] = Serializador(parametros[i]).ReadObject(lector);
						}
					}
				}
				if (metodo.Name != "ProgramLogin" && servicio.Usuario == null)
				{
					throw new FaultException("La sesión no ha ingresado: llame primero a ProgramLogin");
				}
				object resultado;
				try
				{
					resultado = metodo.Invoke(servicio, args);
				}
				catch (TargetInvocationException ex)
				{
					throw ex.InnerException;
				}
				respuesta = Message.CreateMessage(pedido.Version, contrato.ReplyAction, new Cuerpo(metodo, resultado, args));
			}
			catch (Exception ex)
			{
				// Como un servicio WCF, toda excepción de la operación vuelve al cliente como falla SOAP.
				respuesta = Message.CreateMessage(pedido.Version, new FaultCode("Receiver"), ex.Message, contrato.ReplyAction);
			}
			respuesta.Headers.RelatesTo = pedido.Headers.MessageId;
			return respuesta;
		}

		private static DataContractSerializer Serializador(ParameterInfo parametro)
		{
			var tipo = parametro.ParameterType.IsByRef ? parametro.ParameterType.GetElementType() : parametro.ParameterType;
			return new DataContractSerializer(tipo, parametro.Name, Ns, Conocidos);
		}

		// Escribe <OpResponse><OpResult/> y los parámetros ref y out en el orden en que se declaran.
		private class Cuerpo : BodyWriter
		{
			private MethodInfo metodo;
			private object resultado;
			private object[] args;

			public Cuerpo(MethodInfo metodo, object resultado, object[] args) : base(true)
			{
				this.metodo = metodo;
				this.resultado = resultado;
				this.args = args;
			}

			protected override void OnWriteBodyContents(XmlDictionaryWriter escritor)
			{
				escritor.WriteStartElement(metodo.Name + "Response", Ns);
				if (metodo.ReturnType != typeof(void))
				{
					new DataContractSerializer(metodo.ReturnType, metodo.Name + "Result", Ns, Conocidos).WriteObject(escritor, resultado);
				}
				var parametros = metodo.GetParameters();
				for (int i = 0; i < parametros.Length; i++)
				{
					if (parametros[i].ParameterType.IsByRef)
					{
						Serializador(parametros[i]).WriteObject(escritor, args[i]);
					}
				}
				escritor.WriteEndElement();
			}
		}
	}
}
