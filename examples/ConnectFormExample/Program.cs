// Shows GarroRix's ConnectForm and, after the user connects, prints the connection it returns.
using System;
using System.Windows.Forms;
using GarroRix;
using LEAL;
using TorreNix.UpdaterModels;

namespace ConnectFormExample
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs the UI thread in a single-threaded apartment, so ShowDialog below
        /// runs on an STA thread.
        /// </summary>
        [STAThread]
        static int Main()
        {
            Application.EnableVisualStyles();
            ConnectForm form = new ConnectForm(new ConnectOptions { ShowConfigureButton = true, CallerUseLocalCulture = true });
            // A result other than OK, or OK with no connection set on the form, ends the run with
            // exit code 1 before any connection is used.
            if (form.ShowDialog() != DialogResult.OK || form.resultConnection == null)
            {
                Console.WriteLine("No connection made.");
                return 1;
            }

            LEAL_Connection connection = form.resultConnection;
            Console.WriteLine("Address:   " + connection.Address);
            Console.WriteLine("Port:      " + connection.Port);
            Console.WriteLine("Connected: " + connection.Connected);

            // The updater's model reads the machine through the same connection.
            SystemConnectModel model = new SystemConnectModel(connection);
            Console.WriteLine("Modules:   " + model.GetNumberOfModules());
            // The model is closed before its connection is disconnected, and only then does the
            // run report 0.
            model.Close();
            connection.Disconnect(false);
            return 0;
        }
    }
}
