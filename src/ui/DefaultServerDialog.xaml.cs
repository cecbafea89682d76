/*
 * Lets the user choose the root server from four radio buttons whose label text is the server
 * name: loadFromSettings checks the button matching Settings.RootServer, and saveToSettings copies
 * the checked label back.
 */
using com.gallavik.csbox.Properties;
using System.Windows;
using System.Windows.Controls;

namespace com.gallavik.csbox.ui
{
	public partial class DefaultServerDialog : Window
	{
		public DefaultServerDialog ()
		{
			InitializeComponent ();
		}

		internal void loadFromSettings (Settings opts)
		{
			string selected = opts.RootServer;
			currentLbl.Content = selected;
			RadioButton[] rdbs = {
				sv1RdBtn, sv2RdBtn, sv3RdBtn, sv4RdBtn
			};
			foreach (RadioButton rdb in rdbs) {
				if ((string)rdb.Content == selected) {
					rdb.IsChecked = true;
					break;
				}
			}
		}

		/// <summary>
		/// If no button is checked, RootServer is left unchanged.
		/// </summary>
		internal void saveToSettings (Settings opts)
		{
			RadioButton[] rdbs = {
				sv1RdBtn, sv2RdBtn, sv3RdBtn, sv4RdBtn
			};
			foreach (RadioButton rdb in rdbs) {
				if (rdb.IsChecked == true) {
					opts.RootServer = (string)rdb.Content;
					break;
				}
			}
		}

		private void okBtn_Click (object sender, RoutedEventArgs e)
		{
			this.DialogResult = true;
		}

	}

}
