using System.Windows;

namespace com.gallavik.csbox.ui
{
	public partial class App : Application
	{
		/// <summary>
		/// The files named on the command line go to the main window, which lists them on load.
		/// </summary>
		private void Application_Startup (object sender, StartupEventArgs e)
		{
			ui.MainWindow.Args = e.Args;
			new ui.MainWindow ().Show ();
		}
	}
}
