using com.gallavik.csbox.Properties;
using System.Windows;

namespace com.gallavik.csbox.ui
{
	public partial class SettingsDialog : Window
	{
		/// <summary>Personal/company or the company ID changed: another factory signs in.</summary>
		public const int CHANGED_FACTORY = 1;
		/// <summary>A sign-in field changed: the login is made again.</summary>
		public const int CHANGED_AUTH = 2;
		/// <summary>A field changed: the settings are saved.</summary>
		public const int CHANGED_SAVE = 4;

		public SettingsDialog ()
		{
			InitializeComponent ();
		}

		internal void loadFromSettings (Settings opts)
		{
			forBizRdBtn.IsChecked = opts.Login_ForBiz;
			personalRdBtn.IsChecked = !opts.Login_ForBiz;
			companyIdTxt.Text = opts.Login_CompanyID;
			loginNameTxt.Text = opts.Login_LoginName;
			emailTxt.Text = opts.Login_Email;
			passwordBox.Password = opts.Login_Password;
			downloadFolderTxt.Text = opts.Download_Folder;
			autoReloadChk.IsChecked = opts.AutomaticReloadOnStarup;
		}

		/// <summary>
		/// Returns the CHANGED_ bits of what differs from opts; a factory change is a login
		/// change too, and any change is one to save.
		/// </summary>
		internal int saveToSettings (Settings opts)
		{
			bool forBiz = forBizRdBtn.IsChecked == true;
			bool autoReload = autoReloadChk.IsChecked == true;
			int rc = 0;
			if (opts.Login_ForBiz != forBiz || opts.Login_CompanyID != companyIdTxt.Text) {
				rc |= CHANGED_FACTORY | CHANGED_AUTH;
			}
			if (opts.Login_LoginName != loginNameTxt.Text || opts.Login_Email != emailTxt.Text
				|| opts.Login_Password != passwordBox.Password) {
				rc |= CHANGED_AUTH;
			}
			if (rc != 0 || opts.Download_Folder != downloadFolderTxt.Text
				|| opts.AutomaticReloadOnStarup != autoReload) {
				rc |= CHANGED_SAVE;
			}
			opts.Login_ForBiz = forBiz;
			opts.Login_CompanyID = companyIdTxt.Text;
			opts.Login_LoginName = loginNameTxt.Text;
			opts.Login_Email = emailTxt.Text;
			opts.Login_Password = passwordBox.Password;
			opts.Download_Folder = downloadFolderTxt.Text;
			opts.AutomaticReloadOnStarup = autoReload;
			return rc;
		}

		private void okBtn_Click (object sender, RoutedEventArgs e)
		{
			this.DialogResult = true;
		}

	}

}
