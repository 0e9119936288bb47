using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Builds a channel of contract T to the service serviceName under the base address
    /// serverAddress, over a session-capable NetTcpBinding without security.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string serverAddress, string serviceName)
        {
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), new EndpointAddress(serverAddress + "/" + serviceName));
            KnownTypesSerializerBehavior.Apply(factory.Endpoint);
            Channel = factory.CreateChannel();
        }
    }
}
