// Stand-in for a welding machine reached through the communication library (LEAL): the simulated machines take the
// network assignment that MachineFinderRecord.GetAssignment builds and the connect dialogs send to UDP port 4320.
// The machine with the packet's MAC takes the new address (with the DHCP flag it keeps its own), keeps it in its
// state file and restarts onto it, as a real machine resets onto new settings.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace LEAL.Support
{
    public sealed partial class SimulatedMachine
    {
        private const int AssignmentPort = 4320;

        private static UdpClient assignments;

        /// <summary>Listens for assignments while the stand-in is in use (once per process; not when another process has the port).</summary>
        private static void ListenForAssignments()
        {
            if (assignments != null)
            {
                return;
            }
            try
            {
                assignments = new UdpClient(new IPEndPoint(IPAddress.Any, AssignmentPort));
            }
            catch (SocketException)
            {
                return;
            }
            new Thread(ReceiveAssignments) { IsBackground = true, Name = "Simulated machine assignments" }.Start();
        }

        private static void ReceiveAssignments()
        {
            IPEndPoint sender = null;
            while (true)
            {
                byte[] packet;
                try
                {
                    packet = assignments.Receive(ref sender);
                }
                catch (Exception)
                {
                    return;
                }
                // Header (network order), MAC, DHCP flag, then the new address (MachineFinderRecord.GetAssignment).
                if (packet.Length >= 15 && Functions.conv_endian(BitConverter.ToUInt32(packet, 0)) == MachineFinderRecord.AssignmentHeader)
                {
                    Assign(MacHex(BitConverter.ToString(packet, 4, 6)), packet[10] != 0, new IPAddress(packet.Skip(11).Take(4).ToArray()).ToString());
                }
            }
        }

        private static void Assign(string mac, bool dhcp, string address)
        {
            lock (loadLock)
            {
                foreach (SimulatedMachine m in loaded.Values.SelectMany(g => g).Where(m => MacHex(m.info.MacAddress) == mac))
                {
                    if (!dhcp)
                    {
                        m.info.Address = address;
                        string number = AddressNumber(address).ToString();
                        foreach (int[] at in m.addressAttributes)
                        {
                            m.objects[at[0]].Attributes[at[1]].Value = number;
                        }
                        // The HTTP upload endpoint opens again on the new address at the next connection.
                        m.http?.Close();
                        m.http = null;
                    }
                    m.GoOffline();
                    m.Save();
                }
            }
        }
    }
}
