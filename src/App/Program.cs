using System;
using System.Windows.Forms;
using App.Automation;

namespace App
{
	public static class Program
	{
		[STAThread]
		public static void Main()
		{
			Application.EnableVisualStyles();
			Application.Run(new MainWindow());
		}
	}
}
