// Stand-in for the machine communication library's Localizer (LEAL, also spelt GARSAREX), used by the
// GarroRix connect dialogs: English texts for the string keys they ask for, and readable enum names.
using System;
using System.Collections.Generic;
using System.Text;

namespace LEAL
{
    public static class Localizer
    {
        /// <summary>English only: the dialogs always take these texts.</summary>
        public static bool UseLocalCulture { get { return true; } }

        // Keys the dialogs read as format strings keep their {0}.
        private static readonly Dictionary<string, string> texts = new Dictionary<string, string>
        {
            { "Error_ArcLink", "The machine reported an error: {0}" },
            { "Error_ConnectFailed", "Could not connect to the machine: {0}" },
            { "Message_WhatIsIPAddress", "Type the IP address of the machine. This computer's address is {0}." },
            { "Message_MachineNotInList", "Check that the machine is switched on and on the same network, then press Refresh List." },
            { "Error_NetworkAdapterNotConnected", "No network adapter of this computer is connected." },
            { "ErrorCode_EthernetAccessDenied", "Access to the network adapters was denied." },
            { "Error_MustSelectWelder", "Select a machine in the list first." },
            { "Error_NoAltIP", "The machine is on another subnet and cannot take an alternate address." },
            { "ServerError_NoPortCaptured", "No port captured" },
            { "msg_createConnection", "Connect to a Machine" },
            { "msg_ConnectionTrouble", "Check the cable, the machine's power and its network settings." },
            { "msg_NoBT", "No Bluetooth port was found." },
            { "cnx_rbKnowIP", "I know the machine's IP address" },
            { "cnx_rbDontKnowIP", "I don't know the IP address (find machines)" },
            { "cnx_lblNotInList", "Machine not in list?" },
            { "cnx_Trouble", "Trouble connecting?" },
            { "cnx_columnHeader1", "IP Address" },
            { "cnx_columnHeader2", "Model" },
            { "cnx_columnHeader3", "Name" },
            { "cnx_columnHeader4", "MAC Address" },
            { "enet_invalidIP", "The IP address is not valid." },
            { "enet_invalidSubnet", "The subnet mask is not valid." },
            { "enet_invalidGateway", "The gateway address is not valid." },
            { "enet_firstIP", "The IP address cannot be the first address of the subnet." },
            { "enet_lastIP", "The IP address cannot be the last (broadcast) address of the subnet." },
            { "enet_sameIP", "The IP address is this computer's own address." },
            { "enet_differentSubnet", "The address is on a different subnet from this computer. Continue?" },
            { "enet_needReset", "The machine must reset to take the new settings. Send them now?" },
            { "enet_waitReset", "Wait for the machine to reset, then refresh the list." },
            { "netset_lblSettingsFor", "Settings for" },
            { "netset_lblTo", "to" },
            { "netset_tabPage1", "Address" },
            { "netset_tabPage2", "Security" },
            { "netset_groupBox1", "Who can connect" },
            { "netset_groupBox2", "Who can control" },
            { "netset_rbDHCP", "Obtain an address automatically (DHCP)" },
            { "netset_rbManual", "Use this address" },
        };

        /// <summary>The text for key; keys not listed read as their words, e.g. "cnx_btnRefreshList" -> "Refresh List".</summary>
        public static string GetLocalizedUIString(string key)
        {
            if (key == null) return string.Empty;
            string text;
            if (texts.TryGetValue(key, out text)) return text;
            string name = key.Substring(key.IndexOf('_') + 1);
            // drop a control prefix (btn, cmd, lbl, rb, msg ...)
            int i = 0;
            while (i < name.Length && char.IsLower(name[i])) i++;
            if (i > 0 && i < name.Length && i <= 3) name = name.Substring(i);
            return Words(name);
        }

        /// <summary>The enum member's name as words, e.g. ConnectionNotEstablished -> "Connection not established".</summary>
        public static string GetLocalizedEnumString(Enum value)
        {
            if (value == null) return string.Empty;
            string words = Words(value.ToString().Replace('_', ' '));
            return words.Length > 1 ? words.Substring(0, 1) + words.Substring(1).ToLowerInvariant() : words;
        }

        private static string Words(string name)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                if (i > 0 && char.IsUpper(name[i]) && char.IsLower(name[i - 1])) sb.Append(' ');
                sb.Append(name[i]);
            }
            return sb.ToString();
        }
    }
}
