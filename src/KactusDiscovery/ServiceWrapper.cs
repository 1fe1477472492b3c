using System.ServiceModel;

namespace KactusDiscovery
{
	// Canal WCF net.tcp hacia el servicio valueB del servidor de aplicaciones valueA (host:puerto), cifrado con
	// TLS: el servidor se identifica con su certificado y el usuario con ProgramLogin.
	public class ServiceWrapper<T>
	{
		private ChannelFactory<T> factory;

		public ServiceWrapper(string valueA, string valueB)
		{
			var binding = new NetTcpBinding(SecurityMode.Transport);
			binding.Security.Transport.ClientCredentialType = TcpClientCredentialType.None;
			factory = new ChannelFactory<T>(binding,
				new EndpointAddress("net.tcp://" + valueA + "/" + valueB));
			Channel = factory.CreateChannel();
		}

		public T Channel { get; private set; }
	}
}
