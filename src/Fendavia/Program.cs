/*
 * Starts the Windows Forms message loop on an STA thread with frmMain as the main window.
 */
using System;
using System.Windows.Forms;

namespace Fendavia
{
	internal static class Program
	{
		[STAThread]
		private static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new frmMain());
		}
	}
}
