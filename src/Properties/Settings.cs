/*
 * Gives the program's user settings as typed properties over ApplicationSettingsBase. Each getter
 * reads the value stored under its key and casts it, and each setter stores a new one. A setting
 * that was never set yields its DefaultSettingValue text, converted to the property's type.
 * Default gives one shared instance; values changed on it stay in memory until Save() writes them
 * to the current user's configuration, and a later run reads them back from there.
 */
using System.Configuration;

namespace com.gallavik.csbox.Properties
{
    /// <summary>
    /// The user's settings, each saved per user by Save().
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Built once, when the class is first used; Synchronized returns a thread-safe wrapper of
        /// the new instance, so Default may be read and written from more than one thread.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// User scope makes a setting writable at run time and saved per user; an
        /// application-scoped one could only be read.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool Login_ForBiz
        {
            // The indexer finds the setting by name, which ApplicationSettingsBase takes from the
            // property, so each key string must equal its property's name or the lookup throws.
            // The cast unboxes, so it must name the property's exact type, as bool does here.
            get { return (bool)this["Login_ForBiz"]; }
            set { this["Login_ForBiz"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Login_CompanyID
        {
            get { return (string)this["Login_CompanyID"]; }
            set { this["Login_CompanyID"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Login_LoginName
        {
            get { return (string)this["Login_LoginName"]; }
            set { this["Login_LoginName"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Login_Email
        {
            get { return (string)this["Login_Email"]; }
            set { this["Login_Email"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Login_Password
        {
            get { return (string)this["Login_Password"]; }
            set { this["Login_Password"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("csbox")]
        public string Login_ProductName
        {
            get { return (string)this["Login_ProductName"]; }
            set { this["Login_ProductName"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("1.0")]
        public string Login_ProductVersion
        {
            get { return (string)this["Login_ProductVersion"]; }
            set { this["Login_ProductVersion"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ServerURL
        {
            get { return (string)this["ServerURL"]; }
            set { this["ServerURL"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("https://server1.docvault.example")]
        public string RootServer
        {
            get { return (string)this["RootServer"]; }
            set { this["RootServer"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("https://server1.docvault.example")]
        public string CabinetServer
        {
            get { return (string)this["CabinetServer"]; }
            set { this["CabinetServer"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Download_Folder
        {
            get { return (string)this["Download_Folder"]; }
            set { this["Download_Folder"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool AutomaticReloadOnStarup
        {
            get { return (bool)this["AutomaticReloadOnStarup"]; }
            set { this["AutomaticReloadOnStarup"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("100")]
        public double MainWindow_Left
        {
            get { return (double)this["MainWindow_Left"]; }
            set { this["MainWindow_Left"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("100")]
        public double MainWindow_Top
        {
            get { return (double)this["MainWindow_Top"]; }
            set { this["MainWindow_Top"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("640")]
        public double MainWindow_Width
        {
            get { return (double)this["MainWindow_Width"]; }
            set { this["MainWindow_Width"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("400")]
        public double MainWindow_Height
        {
            get { return (double)this["MainWindow_Height"]; }
            set { this["MainWindow_Height"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string OpenFileDialog_InitialDirectory
        {
            get { return (string)this["OpenFileDialog_InitialDirectory"]; }
            set { this["OpenFileDialog_InitialDirectory"] = value; }
        }

        /// <summary>
        /// Kept as an int; if handed to an OpenFileDialog's FilterIndex, which counts from 1, the
        /// default 1 selects the first filter.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("1")]
        public int OpenFileDialog_FilterIndex
        {
            get { return (int)this["OpenFileDialog_FilterIndex"]; }
            set { this["OpenFileDialog_FilterIndex"] = value; }
        }
    }
}
