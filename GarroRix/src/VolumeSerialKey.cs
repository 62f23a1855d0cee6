using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace GarroRix
{
	public class VolumeSerialKey
	{
		[DllImport("kernel32.dll")]
		private static extern long GetVolumeInformation(string PathName, StringBuilder VolumeNameBuffer, uint VolumeNameSize, ref uint VolumeSerialNumber, ref uint MaximumComponentLength, ref uint FileSystemFlags, StringBuilder FileSystemNameBuffer, uint FileSystemNameSize);
		public static bool CheckKey(string appName, string appShortName)
		{
			string savedKey = "";
			string regPath = @"Software\Zalberix Electric\" + appName;

			while (true)
			{
				// Try reading the saved key first
				try
				{
					Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(regPath);
					savedKey = Convert.ToString((string)key.GetValue("Key"));
					key.Close();
				}
				catch (Exception ex)
				{
				}

				// Find the first drive with a Volume Serial Number
				string serial = "";
				for (char cur = 'C'; cur <= 'Z'; cur++)
				{
					uint serNum = 0, maxCompLen = 0, sysFlags = 0;
					StringBuilder volName = new StringBuilder(256);
					StringBuilder sysName = new StringBuilder(256);
					string drive = Convert.ToString(cur) + @":\";
					long retval = GetVolumeInformation(drive, volName, (uint)volName.Capacity, ref serNum, ref maxCompLen, ref sysFlags, sysName, (uint)sysName.Capacity);

					if (retval == 0) // No serial number found
					{
						continue;
					}
					serial = serNum.ToString("X8");
					break;
				}

				// If no drive had a serial that's bad...
				if (String.IsNullOrEmpty(serial))
				{
					return false;
				}

				// Merge in the app identifier and MD5 hash that.
				serial += appShortName;

				MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
				byte[] data = md5.ComputeHash(Encoding.ASCII.GetBytes(serial));

				string key2 = "";
				foreach (byte b in data)
					key2 += b.ToString("X2");

				// Compare to saved key. 
				// If failure, prompt user for key
				if (savedKey != key2)
				{
					VolumeSerialKeyForm wPrompt = new VolumeSerialKeyForm();
					wPrompt.txtKey.Text = serial;
					// If user hits Cancel, report failure
					if (wPrompt.ShowDialog() != DialogResult.OK)
					{
						return false;
					}

					Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(regPath);
					key.SetValue("Key", wPrompt.txtKey.Text);
					key.Close();
				}
				else
					return true;
			}
		}
	}
}
