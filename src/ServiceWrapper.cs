using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Builds a channel of contract T to the service valueB under the base address valueA, over a
    /// session-capable NetTcpBinding without security.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string valueA, string valueB)
        {
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), new EndpointAddress(valueA + "/" + valueB));
            KnownTypesSerializerBehavior.Apply(factory.Endpoint);
            Channel = factory.CreateChannel();
        }
    }
}
