/*
 * Takes a snapshot of the network interfaces that are up and not named as loopback. Each one is
 * kept twice, as an InterfaceInfo record and as the original NetworkInterface, in two lists filled
 * in the same order. GetNetworkInterfaceInfo must run before the getters, which read those lists,
 * and each run replaces both lists. Each kept interface's unicast addresses are written to Log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace Cinema
{
    public static class Net
    {
        /// <summary>
        /// Record of one interface as captured at scan time; the collections are those returned by
        /// GetIPProperties then.
        /// </summary>
        public class InterfaceInfo
        {
            public string Name;
            public string Description;
            public PhysicalAddress Mac;
            public UnicastIPAddressInformationCollection IPs;
            public GatewayIPAddressInformationCollection Gateways;
            public IPAddressCollection DNSs;
            /// <summary>
            /// GetHashCode of the captured NetworkInterface; GetAllIP(int) compares it with the
            /// hashes of the instances kept in NetworkInterfaces.
            /// </summary>
            public int HashCode;

            /// <summary>
            /// With a single unicast address that one is returned; otherwise the second entry in
            /// the collection is returned. Mask follows the same rule.
            /// </summary>
            public IPAddress IP
            {
                get
                {
                    if (IPs.Count == 1) return IPs[0].Address;
                    return IPs[1].Address;
                }
            }

            public IPAddress Mask
            {
                get
                {
                    if (IPs.Count == 1) return IPs[0].IPv4Mask;
                    return IPs[1].IPv4Mask;
                }
            }

            /// <summary>
            /// Returns the first gateway entry.
            /// </summary>
            public IPAddress Gateway {
                get { return Gateways[0].Address; }
            }
        }
        /// <summary>
        /// Kept in step with NetworkInterfaces: the same index refers to the same interface.
        /// </summary>
        public static List<InterfaceInfo> InterfaceList;
        public static List<NetworkInterface> NetworkInterfaces;
        /// <summary>
        /// The name filter is a case-sensitive substring test. n numbers only the kept interfaces,
        /// starting at 1.
        /// </summary>
        public static void GetNetworkInterfaceInfo()
        {
            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            Log.Add(" NetworkInterface Count " + networkInterfaces.Count());
            InterfaceList = new List<InterfaceInfo>();
            NetworkInterfaces = new List<NetworkInterface>();
            int n = 1;
            foreach (NetworkInterface ni in networkInterfaces)
            {
                if (ni.OperationalStatus == OperationalStatus.Up && !ni.Name.Contains("Loopback"))
                {
                    InterfaceInfo ifi = new InterfaceInfo();
                    ifi.Name = ni.Name;
                    ifi.Description = ni.Description;
                    ifi.Mac = ni.GetPhysicalAddress();
                    ifi.IPs = ni.GetIPProperties().UnicastAddresses;
                    ifi.Gateways = ni.GetIPProperties().GatewayAddresses;
                    ifi.DNSs = ni.GetIPProperties().DnsAddresses;
                    ifi.HashCode = ni.GetHashCode();
                    InterfaceList.Add(ifi);
                    NetworkInterfaces.Add(ni);
                    foreach (UnicastIPAddressInformation u in ifi.IPs)
                    { Log.Add(String.Format(" NetworkInterface {0} IP:{1} Mac:{2} Name:{3} ({4})",
                        n, u.Address, ifi.Mac, ifi.Name, ni.Description)); }
                    n++;
                }
            }
        }

        public static List<string> GetAllNames()
        {
            List<string> strings = new List<string>();
            foreach (InterfaceInfo ifi in InterfaceList)
            {strings.Add(ifi.Name);}
            return strings;
        }

        public static List<string> GetAllDescription()
        {
            List<string> strings = new List<string>();
            foreach (InterfaceInfo ifi in InterfaceList)
            { strings.Add(ifi.Description); }
            return strings;
        }
        
        /// <summary>
        /// Gives one address per interface, chosen by the InterfaceInfo.IP rule.
        /// </summary>
        public static List<IPAddress> GetAllIP()
        {
            List<IPAddress> IPs = new List<IPAddress>();
            foreach (InterfaceInfo ifi in InterfaceList)
            { IPs.Add(ifi.IP); }
            return IPs;
        }

        /// <summary>
        /// Reads the addresses live from every stored interface whose hash matches, not from the
        /// snapshot; it returns an empty list if none match.
        /// </summary>
        public static List<IPAddress> GetAllIP(int hashCode)
        {
            List<IPAddress> IPs = new List<IPAddress>();
            foreach (NetworkInterface ifi in NetworkInterfaces)
            { 
                if (ifi.GetHashCode() == hashCode) 
                {
                    foreach(UnicastIPAddressInformation ip in ifi.GetIPProperties().UnicastAddresses)
                    { IPs.Add(ip.Address); }
                }
            }
            return IPs;
        }
    }
}
