// Stand-in for the machine communication library's machine discovery (LEAL.MachineFinder, also spelt
// GARSAREX.MachineFinder), used by the GarroRix connect dialogs. The machines are the simulated ones of the data
// file that LEAL_SIM_CONFIG names: each is found on the local adapter whose subnet holds its address (loopback for
// 127.0.0.1). Sockets are real UDP sockets, one per adapter, that the dialogs send blink and assignment packets
// through. There is no remote machine finder: a search by URL finds nothing.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using LEAL.Support;

namespace LEAL
{
    public class MachineFinder
    {
        /// <summary>One socket per adapter, in the adapters' order.</summary>
        public Socket[] Sockets { get; private set; } = new Socket[0];

        /// <summary>The machines of the last search.</summary>
        public List<MachineFinderRecord> Machines { get; private set; } = new List<MachineFinderRecord>();

        public void InitSockets(int count)
        {
            ResetSockets();
            Sockets = new Socket[count];
            for (int i = 0; i < count; i++)
                Sockets[i] = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        }

        public void ResetSockets()
        {
            foreach (Socket s in Sockets)
                s?.Close();
            Sockets = new Socket[0];
        }

        /// <summary>
        /// Searches through every adapter: sockets are bound to their adapter and set to broadcast, or to the
        /// adapter as multicast interface; every simulated machine inside an adapter's subnet answers once.
        /// </summary>
        public Task<List<MachineFinderRecord>> FindMachinesAsync(List<NetworkAdapter> adapters, bool useMulticast)
        {
            return Task.Run(() =>
            {
                for (int i = 0; i < adapters.Count && i < Sockets.Length; i++)
                    PrepareSocket(Sockets[i], IPAddress.Parse(adapters[i].adapterIP), useMulticast);

                List<MachineFinderRecord> found = new List<MachineFinderRecord>();
                foreach (SimulatedMachineInfo info in SimulatedMachine.ListMachines())
                {
                    IPAddress address;
                    if (info.Address == null || !IPAddress.TryParse(info.Address, out address))
                        continue;
                    uint ip = BitConverter.ToUInt32(address.GetAddressBytes(), 0);
                    for (int i = 0; i < adapters.Count; i++)
                    {
                        NetworkAdapter adapter = adapters[i];
                        uint ifIp = BitConverter.ToUInt32(IPAddress.Parse(adapter.adapterIP).GetAddressBytes(), 0);
                        uint mask = BitConverter.ToUInt32(IPAddress.Parse(adapter.adapterSubnet).GetAddressBytes(), 0);
                        if (ifIp == 0 || (ifIp & mask) != (ip & mask))
                            continue;
                        found.Add(new MachineFinderRecord
                        {
                            ip = address,
                            subnetMask = IPAddress.Parse(adapter.adapterSubnet),
                            gateway = IPAddress.Parse(adapter.adapterGateway),
                            machineMAC = ParseMac(info.MacAddress),
                            modelName = info.ModelName ?? string.Empty,
                            prodMonName = info.ProductName ?? string.Empty,
                            interfaceIndex = i,
                        });
                        break;
                    }
                }
                Machines = found;
                return found;
            });
        }

        /// <summary>No remote machine finder exists here; the search finds nothing.</summary>
        public Task<List<MachineFinderRecord>> FindMachinesAsync(string remoteMachineUrl)
        {
            return Task.FromResult(new List<MachineFinderRecord>());
        }

        private static void PrepareSocket(Socket socket, IPAddress local, bool useMulticast)
        {
            if (socket == null)
                return;
            if (!socket.IsBound)
                socket.Bind(new IPEndPoint(local, 0));
            socket.EnableBroadcast = !useMulticast;
            if (useMulticast)
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, local.GetAddressBytes());
        }

        /// <summary>"02-00-00-00-00-01" (or with ':') as 6 bytes; zeros when missing.</summary>
        private static byte[] ParseMac(string mac)
        {
            byte[] bytes = new byte[6];
            string[] parts = (mac ?? string.Empty).Split('-', ':');
            for (int i = 0; i < 6 && i < parts.Length; i++)
                byte.TryParse(parts[i], System.Globalization.NumberStyles.HexNumber, null, out bytes[i]);
            return bytes;
        }
    }
}
