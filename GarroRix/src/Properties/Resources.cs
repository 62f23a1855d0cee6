using System.Drawing;

namespace GarroRix.Properties
{
	/// <summary>
	/// The images ConnectForm.Designer.cs reads (the resource file with the originals is missing): blank placeholders.
	/// </summary>
	internal static class Resources
	{
		/// <summary>One blank 32x32 frame for WaitAnimation.</summary>
		internal static Bitmap waitanim32
		{
			get { return new Bitmap(32, 32); }
		}

		internal static Bitmap help_browser
		{
			get { return new Bitmap(16, 16); }
		}
	}
}
