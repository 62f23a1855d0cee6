/*
 * Drives ConnectViewModel the way the connect view does, against the simulated machine that
 * LEAL_SIM_CONFIG points at. One test finds that machine by discovery on loopback and connects;
 * the other aims at an address where nothing answers and checks the error text. NewModel points
 * the variable at a fresh copy before building the model and leaves only Ethernet over TCP
 * selected. Because a connect rewrites the user's dialog settings key, the constructor snapshots
 * it and Dispose puts it back.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using GarroRix.WPF;
using LEAL;
using Microsoft.Win32;
using Xunit;

namespace TorreNix.Tests
{
    // 004's connect model (J7), as the WPF ConnectView drives it: discovery of the simulated machine and the connect.
    public class GarroRixTests : IDisposable
    {
        // A connect saves the dialog settings (form size 0 here, as no view sets it) under the user's key, which
        // ConnectForm restores: put back what the user had.
        const string SettingsKey = @"Software\Zalberix Electric\WeldManager";
        /// <summary>
        /// Each value's name, data and registry kind; null when the key did not exist, which
        /// Dispose takes as a sign to leave it deleted.
        /// </summary>
        readonly (string Name, object Value, RegistryValueKind Kind)[] savedSettings;

        public GarroRixTests()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(SettingsKey))
                savedSettings = key?.GetValueNames().Select(n => (n, key.GetValue(n), key.GetValueKind(n))).ToArray();
        }

        public void Dispose()
        {
            // Deleting first drops values the test added that were not there before; false stops
            // this from throwing when the key is absent.
            Registry.CurrentUser.DeleteSubKeyTree(SettingsKey, false);
            if (savedSettings == null)
                return;
            // Writing back with the saved kind keeps each value's registry type.
            using (var key = Registry.CurrentUser.CreateSubKey(SettingsKey))
                foreach (var (name, value, kind) in savedSettings)
                    key.SetValue(name, value, kind);
        }

        // A copy of the sample machine (stubs/sim-machine.xml, at 127.0.0.1) in a temp folder, without its HTTP port.
        static void UseSampleMachine([CallerFilePath] string source = "")
        {
            // CallerFilePath gives this source file's path as compiled, so the sample file is
            // found two folders up from it, in the source tree.
            string root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source), "..", ".."));
            string dir = Path.Combine(Path.GetTempPath(), "tnx-garrorix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string machine = File.ReadAllText(Path.Combine(root, "stubs", "sim-machine.xml"));
            // Port 0 keeps the simulated machine's HTTP server off; the replace only takes effect
            // while the attribute text matches exactly.
            File.WriteAllText(Path.Combine(dir, "sim-machine.xml"), machine.Replace("httpPort=\"8080\"", "httpPort=\"0\""));
            Environment.SetEnvironmentVariable("LEAL_SIM_CONFIG", Path.Combine(dir, "sim-machine.xml"));
        }

        static ConnectViewModel NewModel()
        {
            UseSampleMachine();
            var vm = new ConnectViewModel();
            vm.Initialize(false, true);
            vm.RefreshAdapterList(out string adapterError);
            // An empty string means the adapter list loaded without error.
            Assert.Equal(string.Empty, adapterError);
            vm.IsSerialConnection = false;
            vm.IsBluetoothConnection = false;
            vm.IsEthernetConnection = true;
            vm.IsTCP = true;
            vm.IsUDP = false;
            return vm;
        }

        // Connects as the view does and waits for ConnectComplete: "" on success, else the text the view shows.
        static string Connect(ConnectViewModel vm)
        {
            string result = null;
            using (var done = new ManualResetEventSlim())
            {
                // The handler may run on another thread: result is written before Set, and Wait
                // returns only after Set, so the value is visible here.
                vm.ConnectComplete += (s, e) => { result = e; done.Set(); };
                vm.ConnectToMachine(null);
                // A connect that never reports fails the test after 20 seconds instead of hanging
                // it.
                Assert.True(done.Wait(TimeSpan.FromSeconds(20)), "no ConnectComplete");
            }
            return result;
        }

        [Fact]
        public async Task RefreshFindsTheSampleMachineOnLoopbackAndConnectReturnsAConnectedConnection()
        {
            var vm = NewModel();
            vm.KnowIPAddress = false;
            vm.DontKnowIPAddress = true;

            await vm.FindMachines(false);

            // Single with a predicate fails if discovery found no machine at loopback, or more
            // than one.
            Machine machine = Assert.Single(vm.Machines, m => m.IPAddress == "127.0.0.1");
            Assert.Equal("127.0.0.1", machine.AdapterIP);
            vm.SelectedMachine = machine;

            Assert.Equal(string.Empty, Connect(vm));
            Assert.True(vm.ResultConnection.Connected);
            Assert.Equal("127.0.0.1", vm.ResultConnection.Address);
            Assert.Equal(4321, vm.ResultConnection.Port);
            vm.ResultConnection.Disconnect(false);
        }

        [Fact]
        public void ConnectToAnAddressWithNoMachineEndsWithTheLibrarysErrorText()
        {
            var vm = NewModel();
            // A loopback address with no machine behind it, so the connect fails.
            vm.SelectedIP = "127.0.0.2";

            string error = Connect(vm);

            Assert.Null(vm.ResultConnection);
            // The text is the localized connect-failed format filled with the localized
            // ConnectionNotEstablished name, then detail in parentheses, then a closing line with
            // the target address.
            Assert.StartsWith(string.Format(Localizer.GetLocalizedUIString("Error_ConnectFailed"),
                Localizer.GetLocalizedEnumString(ServerError.ConnectionNotEstablished)) + "\n(", error);
            Assert.EndsWith("\nTarget IP: 127.0.0.2", error);
        }
    }
}
