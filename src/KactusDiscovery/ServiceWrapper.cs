using System.ServiceModel;

namespace KactusDiscovery
{
	// Canal WCF net.tcp hacia el servicio valueB del servidor de aplicaciones valueA (host:puerto).
	public class ServiceWrapper<T>
	{
		private ChannelFactory<T> factory;

		public ServiceWrapper(string valueA, string valueB)
		{
			factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
				new EndpointAddress("net.tcp://" + valueA + "/" + valueB));
			Channel = factory.CreateChannel();
		}

		public T Channel { get; private set; }
	}
}
