// Stand-in: a small net.tcp listener for the stand-in Kactus application server. It speaks the
// framing of a duplex session with the binary session encoder, and dispatches each message to the
// session's ServicioKactus through the contract IKNmEcsriWCF.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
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
				using (var stream = new BufferedStream(new NetworkStream(socket, true)))
				{
					// Una conexión devuelta al pool del cliente empieza otra sesión con un nuevo preámbulo.
					while (LeerPreambulo(stream))
					{
						socket.Send(new byte[] { 0x0B });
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
							socket.Send(trama.ToArray());
							Buffers.ReturnBuffer(salida.Array);
						}
						if (registro != 0x07)
						{
							return;
						}
						socket.Send(new byte[] { 0x07 });
					}
				}
			}
			catch (IOException)
			{
			}
			catch (SocketException)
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

		// Lee los registros de versión, modo, via y codificación hasta el fin del preámbulo (0x0C).
		private static bool LeerPreambulo(Stream stream)
		{
			while (true)
			{
				switch (stream.ReadByte())
				{
					case -1:
						return false;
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
					case 0x0C:
						return true;
					default:
						throw new IOException("Registro de preámbulo no soportado");
				}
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
