/*
 * Shared pieces of UDP service discovery: the port lists, the messages exchanged between client
 * and server, a state holder for asynchronous receives, and a lookup of this host's IPv4 address.
 * Each message is one object serialized as JSON text and sent as UTF-8 bytes in a single datagram.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.UI;

using Newtonsoft.Json;

namespace BxServiceBroker
{
  public class DiscoveryCommon
  {
    /// <summary>
    /// DiscoveryServer binds the first of these ports.
    /// </summary>
    public static int[] ServerUDPPorts = new int[] {
      50231, 50232, 53333
    };

    public static int[] ClientUDPPorts = new int[] {
      51231, 51232, 51333
    };

    /// <summary>
    /// A client sends this to the server, and Port is the port the client listens on for the reply.
    /// </summary>
    [Serializable]
    public class ServiceClientInfo
    {
      public string IPAddress { get; set; }
      public int Port { get; set; }

      public ServiceClientInfo()
      {
      }

      public ServiceClientInfo(string iPAddress, int port)
      {
        IPAddress = iPAddress;
        Port = port;
      }
    }

    /// <summary>
    /// This is the server's reply, and EndpointHostname holds the server's base URLs separated by
    /// spaces.
    /// </summary>
    [Serializable]
    public class ServiceInfo
    {
      public string ServiceName { get; set; }
      public string EndpointAddress { get; set; }
      public string Services { get; set; }
      public string EndpointHostname { get; set; }

      public ServiceInfo()
      {
      }

      public ServiceInfo(string serviceName, string endpointAddress, string services, string endpointHostname)
      {
        ServiceName = serviceName;
        EndpointAddress = endpointAddress;
        Services = services;
        EndpointHostname = endpointHostname;
      }
    }

    /// <summary>
    /// This is passed through BeginReceive so the callback can reach the client and the endpoint.
    /// </summary>
    public class UdpState
    {
      public IPEndPoint EndPoint;
      public UdpClient UdpClient;
      public UdpState(IPEndPoint endPoint, UdpClient udpClient)
      {
        EndPoint = endPoint;
        UdpClient = udpClient;
      }
    }

    public static byte[] SerializeObject<T>(T objectToSerialize) where T : class
    {
      var js = new JsonSerializer();
      var textWriter = new StringWriter();
      var jsonTextWriter = new JsonTextWriter(textWriter);
      js.Serialize(jsonTextWriter, objectToSerialize);

      return Encoding.UTF8.GetBytes(textWriter.ToString());
    }

    /// <summary>
    /// Throws if the bytes are not valid JSON for T, and the JSON text "null" yields null.
    /// </summary>
    public static T DeserializeObject<T>(byte[] data) where T : class
    {
      var str = Encoding.UTF8.GetString(data);
      var js = new JsonSerializer();
      var jsonTextReader = new JsonTextReader(new StringReader(str));
      return js.Deserialize<T>(jsonTextReader);
    }

    /// <summary>
    /// Returns the first non-loopback IPv4 address of this host. The ".local" lookup is tried only
    /// if the plain host-name lookup threw. If both lookups fail or the list holds no such address,
    /// the loopback address is returned.
    /// </summary>
    public static IPAddress GetCurrentIPAddress()
    {
      IPAddress[] addressList = null;
      try
      {
        addressList = Dns.GetHostAddresses(Dns.GetHostName());
      }
      catch (SocketException)
      { }

      if (addressList == null)
      {
        try
        {
          addressList = Dns.GetHostAddresses(Dns.GetHostName() + ".local");
        }
        catch (SocketException)
        {
          return IPAddress.Loopback;
        }
      }

      foreach (var addr in addressList)
      {
        if (addr.AddressFamily == AddressFamily.InterNetwork)
        {
          if (!IPAddress.IsLoopback(addr))
          {
            return addr;
          }
        }
      }
      return IPAddress.Loopback;
    }
  }
}
