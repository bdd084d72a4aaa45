/*
 * Collects this PC's network adapters into Connections. Connect checks those addresses to tell an
 * own-address error from an unreachable device. Read must run before GetIPs or GetInterfaces
 * return anything current.
 */
using System.Net;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Collections.Generic;

namespace Cinema
{
  public static partial class TCPnet
  {
    public static class IPset
    {
      public static List<Connection> Connections { get; set; } = new List<Connection>();

      /// <summary>
      /// Adapters without a MAC address or not up are left out. For each kept adapter the last IPv4
      /// unicast address and the last gateway win. DNS2 is then overwritten with the first DNS
      /// entry and DNS takes the second.
      /// </summary>
      public static void Read()
      {
        Connections.Clear();
        foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
        {
          IPInterfaceProperties adapterProperties = n.GetIPProperties();
          Connection c = new Connection() {
            Description = n.Description,
            Status = n.OperationalStatus == OperationalStatus.Up,
            MAC = "" + (n.GetPhysicalAddress())
          };
          UnicastIPAddressInformationCollection unicastIPInfo = adapterProperties.UnicastAddresses;
          int ipv6Count = 0;
          foreach (IPAddressInformation ipinfo in unicastIPInfo)
            if (ipinfo.Address.GetAddressBytes().Length == 4)
              c.IP = ipinfo.Address.GetAddressBytes();
            else
              ipv6Count++;
          if (c.MAC == "" || c.Status == false) continue;
          foreach (GatewayIPAddressInformation gwinfo in adapterProperties.GatewayAddresses)
            c.GW = gwinfo.Address.GetAddressBytes();
          foreach (IPAddress dnsinfo in adapterProperties.DnsAddresses)
            if (dnsinfo.GetAddressBytes().Length == 4)
              c.DNS2 = dnsinfo.GetAddressBytes();
          if (adapterProperties.DnsAddresses.Count > 0) c.DNS2 = adapterProperties.DnsAddresses[0].GetAddressBytes();
          if (adapterProperties.DnsAddresses.Count > 1) c.DNS = adapterProperties.DnsAddresses[1].GetAddressBytes();
          Connections.Add(c);
        }
      }

      /// <summary>
      /// Returns descriptions in Connections order, so index i matches index i of GetIPs.
      /// </summary>
      public static string[] GetInterfaces()
      {
        string[] ips = new string[Connections.Count];
        int loop = 0;
        foreach (var c in Connections)
        {
          ips[loop] = c.Description;
          loop++;
        }
        return ips;
      }

      public static string[] GetIPs()
      {
        string[] ips = new string[Connections.Count];
        int loop = 0;
        foreach (var c in Connections)
        {
          ips[loop] = Functions.BytesToIP(c.IP);
          loop++;
        }
        return ips;
      }

      public class Connection
      {
        public string Description;
        public bool Status;
        public string MAC;
        public byte[] IP = new byte[4];
        public byte[] Mask = new byte[4];
        public byte[] GW = new byte[4];
        public byte[] DNS = new byte[4];
        public byte[] DNS2 = new byte[4];
      }
    }
  }
}
