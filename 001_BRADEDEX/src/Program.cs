using System;
using System.Windows.Forms;

namespace BRADEDEX_M1_Download
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new frm_main());
		}
	}
}
