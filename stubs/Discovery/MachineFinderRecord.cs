// Stand-in for the machine communication library's discovery record (LEAL.MachineFinderRecord, also spelt
// GARSAREX.MachineFinderRecord): what a machine answers to a search, and the network assignment sent back to it.
using System;
using System.Collections.Generic;
using System.Net;

namespace LEAL
{
    public class MachineFinderRecord
    {
        public IPAddress ip = IPAddress.Any;
        public IPAddress altIp = IPAddress.Any;
        public IPAddress subnetMask = IPAddress.Any;
        public IPAddress gateway = IPAddress.Any;
        public IPAddress hostLow = IPAddress.Any;
        public IPAddress hostHigh = IPAddress.Broadcast;
        public IPAddress controlLow = IPAddress.Any;
        public IPAddress controlHigh = IPAddress.Broadcast;
        public IPAddress configLow = IPAddress.Any;
        public IPAddress configHigh = IPAddress.Broadcast;
        public IPAddress adminLow = IPAddress.Any;
        public IPAddress adminHigh = IPAddress.Broadcast;
        public bool dhcp;
        public bool supportsAltIP;
        public byte[] machineMAC = new byte[6];
        public string modelName = string.Empty;
        public string prodMonName = string.Empty;
        /// <summary>Index of the local adapter (and finder socket) the machine answered on; -1 = none.</summary>
        public int interfaceIndex = -1;

        /// <summary>Assignment header; the blink request uses 0x1234567A.</summary>
        public const uint AssignmentHeader = 0x1234567B;

        /// <summary>
        /// The packet that gives the machine (by its MAC) these settings: header (network order), MAC, DHCP flag,
        /// then ip, mask, gateway and the host, control, config and admin ranges, 4 bytes each.
        /// </summary>
        public byte[] GetAssignment()
        {
            List<byte> packet = new List<byte>(BitConverter.GetBytes(Functions.conv_endian(AssignmentHeader)));
            packet.AddRange(machineMAC);
            packet.Add((byte)(dhcp ? 1 : 0));
            foreach (IPAddress a in new[] { ip, subnetMask, gateway, hostLow, hostHigh, controlLow, controlHigh,
                                             configLow, configHigh, adminLow, adminHigh })
                packet.AddRange(a.GetAddressBytes());
            return packet.ToArray();
        }
    }
}
