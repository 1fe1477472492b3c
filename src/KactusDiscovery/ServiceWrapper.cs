using System.ServiceModel;

namespace KactusDiscovery
{
	// Canal WCF hacia net.tcp://direccion/servicio (direccion: host:puerto del servidor de aplicaciones), cifrado con
	// TLS: el servidor se identifica con su certificado y el usuario con ProgramLogin.
	public class ServiceWrapper<T>
	{
		private ChannelFactory<T> factory;

		public ServiceWrapper(string direccion, string servicio)
		{
			var binding = new NetTcpBinding(SecurityMode.Transport);
			// TLS here authenticates only the server, so the client sends no certificate or
			// Windows credential.
			binding.Security.Transport.ClientCredentialType = TcpClientCredentialType.None;
			factory = new ChannelFactory<T>(binding,
				new EndpointAddress("net.tcp://" + direccion + "/" + servicio));
			// Created once, so every call through this wrapper shares the one channel.
			Channel = factory.CreateChannel();
		}

		public T Channel { get; private set; }
	}
}
