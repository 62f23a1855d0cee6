// Stand-in for the machine communication library's robot finder (LEAL.FanucFinder, also spelt GARSAREX.FanucFinder).
// Robots cannot be asked for their address; the simulated setup has none, so the search finds no robot.
using System.Collections.Generic;
using System.Net;

namespace LEAL
{
    public class FanucFinderRecord
    {
        public IPAddress ip = IPAddress.Any;
        public string modelName = string.Empty;
        public string name = string.Empty;

        /// <summary>The robot as a finder record: no MAC and no local adapter.</summary>
        public MachineFinderRecord ToMachineFinderRecord()
        {
            return new MachineFinderRecord { ip = ip, modelName = modelName, prodMonName = name, interfaceIndex = -1 };
        }
    }

    public class FanucFinder
    {
        public List<FanucFinderRecord> FindRobots()
        {
            return new List<FanucFinderRecord>();
        }
    }
}
