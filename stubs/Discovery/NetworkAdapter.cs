// Stand-in for the machine communication library's adapter list (LEAL.NetworkAdapter and the Functions members
// GetNetworkAdapters, GetAdapterFromNetworkInterface, MacToString), used by the GarroRix connect dialogs.
// It lists this computer's IPv4 interfaces that are up, loopback included (the simulated machines answer there).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace LEAL
{
    /// <summary>One IPv4 address of a local network interface; addresses are dotted quads.</summary>
    public class NetworkAdapter
    {
        public string adapterIP = "0.0.0.0";
        public string adapterSubnet = "0.0.0.0";
        public string adapterGateway = "0.0.0.0";
        public string adapterDescription = string.Empty;
        public byte[] adapterMAC = new byte[6];
        public NetworkInterfaceType interfaceType;
    }

    public static partial class Functions
    {
        public static List<NetworkAdapter> GetNetworkAdapters()
        {
            List<NetworkAdapter> adapters = new List<NetworkAdapter>();
            GetAdapterFromNetworkInterface(ref adapters);
            return adapters;
        }

        /// <summary>Adds one entry per IPv4 address of every interface that is up.</summary>
        public static void GetAdapterFromNetworkInterface(ref List<NetworkAdapter> adapters)
        {
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus == OperationalStatus.Down)
                    continue;
                IPInterfaceProperties props = ni.GetIPProperties();
                GatewayIPAddressInformation gw = props.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork);
                byte[] mac = new byte[6];
                byte[] phys = ni.GetPhysicalAddress().GetAddressBytes();
                Array.Copy(phys, mac, Math.Min(phys.Length, 6));
                foreach (UnicastIPAddressInformation ua in props.UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;
                    adapters.Add(new NetworkAdapter
                    {
                        adapterIP = ua.Address.ToString(),
                        adapterSubnet = (ua.IPv4Mask ?? SubnetOf(ua.Address)).ToString(),
                        adapterGateway = gw != null ? gw.Address.ToString() : "0.0.0.0",
                        adapterDescription = string.IsNullOrEmpty(ni.Description) ? ni.Name : ni.Description,
                        adapterMAC = mac,
                        interfaceType = ni.NetworkInterfaceType,
                    });
                }
            }
        }

        /// <summary>The bytes as two-digit hex pairs joined by '-', e.g. "00-1A-2B-3C-4D-5E".</summary>
        public static string MacToString(byte[] mac)
        {
            if (mac == null) return string.Empty;
            return string.Join("-", mac.Select(b => b.ToString("X2")));
        }

        private static IPAddress SubnetOf(IPAddress ip)
        {
            // classful mask when the system gives none
            byte first = ip.GetAddressBytes()[0];
            return IPAddress.Parse(first < 128 ? "255.0.0.0" : first < 192 ? "255.255.0.0" : "255.255.255.0");
        }
    }
}
