/*
 * A ListView that turns on double buffering to reduce redraw flicker.
 */
using System.Windows.Forms;

namespace GarroRix
{
	public class ListViewDblBuf : ListView
	{
		public ListViewDblBuf()
		{
			// DoubleBuffered is protected on Control, so only a subclass can set it.
			this.DoubleBuffered = true;
		}
	}
}
