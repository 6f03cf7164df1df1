/*
 * Answers discovery pings over UDP. The constructor works out this host's base URLs and starts
 * listening on the first server discovery port. Each received ServiceClientInfo is answered with a
 * ServiceInfo datagram giving the server name, its IP address and those URLs. Receiving is
 * asynchronous and is re-armed after each datagram until Close disposes the client.
 * GetLocalAddressesAndNames builds the same URL list without listening.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace BxServiceBroker
{
  public class DiscoveryServer
  {
    protected String myServerName;
    protected String myEndpointAddress;
    protected String myEndpointHostname;
    protected String myServices;
    protected UdpClient myUdpClient;

    public static List<string> GetLocalAddressesAndNames(int port, bool https)
    {
      var currentIPAddress = DiscoveryCommon.GetCurrentIPAddress();
      var currentHostname = Dns.GetHostEntry("LocalHost").HostName;
      var currentHostnameFQDN = GetLocalhostFQDN();
      string prefix = https ? "https://" : "http://";

      var addresses = new List<string>();
      if (currentHostnameFQDN != currentHostname)
        addresses.Add(String.Format("{0}{1}:{2}/", prefix, currentHostname, port.ToString()));
      addresses.Add(String.Format("{0}{1}:{2}/", prefix, currentHostnameFQDN, port.ToString()));
      addresses.Add(String.Format("{0}{1}:{2}/", prefix, currentIPAddress.ToString(), port.ToString()));

      return addresses;
    }

    /// <summary>
    /// Builds the same list as GetLocalAddressesAndNames joined with spaces, and starts listening
    /// before returning, so a failure to bind the port throws from the constructor.
    /// </summary>
    public DiscoveryServer(String servername, int port, bool https)
    {
      var currentIPAddress = DiscoveryCommon.GetCurrentIPAddress();
      myEndpointAddress = currentIPAddress.ToString();
      myServerName = servername;
      var currentHostname = Dns.GetHostEntry("LocalHost").HostName;
      var currentHostnameFQDN = GetLocalhostFQDN();
      string prefix = https ? "https://" : "http://";

      var addresses = new List<string>();
      if (currentHostnameFQDN != currentHostname) 
        addresses.Add(String.Format("{0}{1}:{2}/", prefix, currentHostname, port.ToString()));
      addresses.Add(String.Format("{0}{1}:{2}/", prefix, currentHostnameFQDN, port.ToString()));
      addresses.Add(String.Format("{0}{1}:{2}/", prefix, currentIPAddress.ToString(), port.ToString()));
      myEndpointHostname = String.Join(" ", addresses.ToArray());

      myServices = "DUMMY1.0";

      ListenUDP();
    }

    public void Close()
    {
      myUdpClient.Close();
    }

    /// <summary>
    /// Appends the IP domain name to the host name unless the host name already ends with it,
    /// compared case-insensitively. For example, "srv" with domain "corp.example" gives
    /// "srv.corp.example". If the domain lookup fails the bare host name is used, and if the
    /// host-name lookup fails "localhost" is returned.
    /// </summary>
    public static string GetLocalhostFQDN()
    {
      string domainName = String.Empty;
      try
      {
        domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
      }
      catch (Exception)
      { }
     
      var fqdn = "localhost";
      try
      {
        fqdn = Dns.GetHostName();
        if (!string.IsNullOrEmpty(domainName))
        {
          if (!fqdn.ToLowerInvariant().EndsWith("." + domainName.ToLowerInvariant()))
          {
            fqdn = fqdn + "." + domainName;
          }
        }
      }
      catch (Exception)
      { }

      return fqdn;
    }
    private void ListenUDP()
    {
      var local = new IPEndPoint(IPAddress.Any, DiscoveryCommon.ServerUDPPorts[0]);
      var udpClient = new UdpClient();
      // ReuseAddress is set before Bind so that other sockets can also bind the discovery port.
      udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
      udpClient.ExclusiveAddressUse = false;
      udpClient.Client.Bind(local);
      var s = new DiscoveryCommon.UdpState(local, udpClient);
      udpClient.BeginReceive(ReceiveCallback, s);
      myUdpClient = udpClient;
    }

    private void ReceiveCallback(IAsyncResult ar)
    {
      var s = (DiscoveryCommon.UdpState)ar.AsyncState;
      UdpClient u = s.UdpClient;

      // Malformed data, a null payload or a failed send all end in the empty catch, so a bad
      // datagram only goes unanswered.
      try
      {
        IPEndPoint e = s.EndPoint;
        var bytes = u.EndReceive(ar, ref e);

        DiscoveryCommon.ServiceClientInfo receivedData = DiscoveryCommon.DeserializeObject<DiscoveryCommon.ServiceClientInfo>(bytes);

        System.Diagnostics.Debug.WriteLine("Discovery ping from: {0}:{1}", receivedData.IPAddress, receivedData.Port);

        // Answer the host the ping actually came from, on the port it listens on
        var replyTarget = new DiscoveryCommon.ServiceClientInfo(e.Address.ToString(), receivedData.Port);

        SendServerPingBack(replyTarget);
      }
      catch (Exception)
      {
      }

      // Armed again whatever this datagram brought, until Close disposes the client
      try
      {
        u.BeginReceive(ReceiveCallback, s);
      }
      catch (ObjectDisposedException)
      {
      }
    }

    /// <summary>
    /// Each reply uses a new IPv4 UDP socket that is closed on exit. Broadcast is enabled so a
    /// broadcast target address is accepted. IPAddress.Parse throws for a non-IP string, and the
    /// caller's catch absorbs that.
    /// </summary>
    private void SendServerPingBack(DiscoveryCommon.ServiceClientInfo client)
    {
      using (var clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
      {
        var endPoint = new IPEndPoint(IPAddress.Parse(client.IPAddress), client.Port);

        var data = DiscoveryCommon.SerializeObject<DiscoveryCommon.ServiceInfo>(new DiscoveryCommon.ServiceInfo(myServerName, myEndpointAddress, myServices, myEndpointHostname));
        clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
        clientSocket.SendTo(data, endPoint);
        clientSocket.Close();
      }
    }
  }
}
