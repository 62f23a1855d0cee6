/*
 * Holds the GUI start-up checks and two machine services: formatting a drive and printing a label.
 * CheckBaseRegistryKey and CheckEULARead work on the same per-user registry key, whose path comes
 * from the common string parameters. CheckEULARead stores acceptance under that key as the text
 * True. FormatRemovableDrive asks WMI to quick-format a volume FAT32 and reports any failure as
 * text, and PrintLabel sends one page of text to the default printer. Failures are logged rather
 * than thrown, and only a declined licence ends the process.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Management;
using Microsoft.Win32;
using CyriDex;
using DraveTec;

namespace DraveTecUI
{
    /// <summary>
    /// Start-up checks of the GUI (registry key, licence agreement) and the machine-side services
    /// the module updater is given: formatting a USB drive and printing a label.
    /// </summary>
    public static class TorreNixUtilitiesUI
    {
        /// <summary>
        /// Value name under the base key; it holds bool.TrueString once the user has accepted.
        /// </summary>
        private const string EULAReadValue = "EULARead";

        /// <summary>
        /// Read from the parameters on every access, so each method uses the current value.
        /// </summary>
        private static string BaseRegistryKey => PrivitixWeldCommonParams.DefaultStrParms["SystemUpdateRegistryKey"];

        /// <summary>
        /// Makes sure the application's base registry key exists (created on first start).
        /// </summary>
        public static void CheckBaseRegistryKey()
        {
            try
            {
                // An existing key is opened and a missing one is created. Any failure, including a
                // null result, lands in the catch, which logs it and shows the reinstall popup.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(BaseRegistryKey) ?? Registry.CurrentUser.CreateSubKey(BaseRegistryKey))
                {
                    if (key == null)
                    {
                        throw new InvalidOperationException("the key cannot be created");
                    }
                }
            }
            catch (Exception e)
            {
                PrivitixLogger.Error("Registry", $"Base registry key {BaseRegistryKey}: {e.Message}");
                TorreNixControls.PopupMessage("Error", "The application is not installed with registry key entry or corrupted.\nPlease uninstall and reinstall your application.");
            }
        }

        /// <summary>
        /// The user must have accepted the End User License Agreement: until then it is asked on every
        /// start, and the application exits when the user declines.
        /// </summary>
        public static void CheckEULARead()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(BaseRegistryKey))
                {
                    // Only a string value equal to True, ignoring case, counts as accepted. A
                    // missing key, a missing value or a non-string value lets the prompt run; for
                    // example, true passes, while 1 stored as a number does not.
                    if (key != null && string.Equals(key.GetValue(EULAReadValue) as string, bool.TrueString, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                // A read error also falls through to the prompt instead of stopping the start.
                PrivitixLogger.Error("EULA", $"Unable to read the licence agreement state: {e.Message}");
            }

            if (!TorreNixControls.PopupYesNo("End User License Agreement",
                "You must read and accept the End User License Agreement supplied with this application before using it.\n" +
                "Do you accept the terms of the End User License Agreement?"))
            {
                PrivitixLogger.Error("EULA", "The End User License Agreement was not accepted");
                // Declining ends the process at once, before anything is written to the registry.
                Environment.Exit((int)UpdaterStatus.ERR_ExecuteFailed);
            }

            try
            {
                // CreateSubKey also opens the key when it already exists. A failed write is only
                // logged, so the user is asked again on the next start.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(BaseRegistryKey))
                {
                    key?.SetValue(EULAReadValue, bool.TrueString);
                }
            }
            catch (Exception e)
            {
                PrivitixLogger.Error("EULA", $"Unable to store the licence agreement state: {e.Message}");
            }
        }

        /// <summary>
        /// Formats the drive FAT32 (quick format, keeping its label).
        /// Returns an empty string on success, otherwise the reason it failed.
        /// </summary>
        public static string FormatRemovableDrive(DriveInfo drive)
        {
            if (drive == null)
            {
                return "no drive selected";
            }
            // DriveInfo names end with a backslash while Win32_Volume uses the bare letter; for
            // example, E:\ becomes E:.
            string driveLetter = drive.Name.TrimEnd('\\');
            try
            {
                using (var volumes = new ManagementClass("Win32_Volume"))
                {
                    // Only the first volume whose letter matches, ignoring case, is formatted,
                    // because the return inside the loop ends the search.
                    foreach (ManagementObject volume in volumes.GetInstances())
                    {
                        if (!string.Equals(volume["DriveLetter"] as string, driveLetter, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        ManagementBaseObject inParams = volume.GetMethodParameters("Format");
                        inParams["FileSystem"] = "FAT32";
                        inParams["QuickFormat"] = true;
                        // The current label is kept when the drive is ready; otherwise the volume
                        // gets an empty label.
                        inParams["Label"] = drive.IsReady ? drive.VolumeLabel : string.Empty;
                        ManagementBaseObject outParams = volume.InvokeMethod("Format", inParams, null);
                        uint result = Convert.ToUInt32(outParams["ReturnValue"]);
                        PrivitixLogger.Info("Module Updater", $"Format {driveLetter} FAT32 returned {result}");
                        // A ReturnValue of 0 maps to the empty success string; any other code
                        // comes back as text, for example format error 2.
                        return result == 0 ? string.Empty : $"format error {result}";
                    }
                }
                // Reached when no volume has that letter.
                return $"drive {driveLetter} not found";
            }
            catch (Exception e)
            {
                PrivitixLogger.Error("Module Updater", $"Format {driveLetter} caused an exception {e.Message}");
                // The exception message becomes the failure text, so callers only need to test for
                // an empty string.
                return e.Message;
            }
        }

        /// <summary>
        /// Prints the label text on the default printer.
        /// </summary>
        public static void PrintLabel(string label)
        {
            // Null or empty text prints nothing and logs nothing.
            if (string.IsNullOrEmpty(label))
            {
                return;
            }
            try
            {
                // The font must live until Print returns, because PrintPage is raised during that
                // call.
                using (var document = new PrintDocument())
                using (var font = new Font("Arial", 10))
                {
                    document.DocumentName = "Label";
                    document.PrintPage += (sender, e) =>
                    {
                        // The text is wrapped within the full page bounds, starting at the
                        // top-left corner.
                        e.Graphics.DrawString(label, font, Brushes.Black, new RectangleF(0, 0, e.PageBounds.Width, e.PageBounds.Height));
                        // Only one page is printed, however long the text is.
                        e.HasMorePages = false;
                    };
                    document.Print();
                }
                // Logged only after Print returns without an exception.
                PrivitixLogger.Info("Print Label", label);
            }
            catch (Exception e)
            {
                PrivitixLogger.Error("Print Label", $"Printing the label caused an exception {e.Message}");
            }
        }
    }
}
