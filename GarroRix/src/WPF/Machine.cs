using LEAL;
using System.Net;

namespace GarroRix.WPF
{
    // Machine wraps the MachineFinderRecord object so that its properties are published to the
    // MachineFinderWPF control.
    public class Machine
    {
        public LEAL.MachineFinderRecord MFRecord { get; set; }
        public string ImageKey { get; set; }
        public string IPAddress { get; set; }
        public string ModelName { get; set; }
        public string Name { get; set; }
        public string MACAddress { get; set; }
        public string NetworkAdapter { get; set; }
        public string AdapterIP { get; set; }
    }
}
