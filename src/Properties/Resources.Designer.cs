using System.Resources;

namespace com.gallavik.csbox.Properties
{
    /// <summary>
    /// The strings of Resources.resx, looked up for the current UI culture.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceManager =
            new ResourceManager("com.gallavik.csbox.Properties.Resources", typeof(Resources).Assembly);

        internal static string authErr
        {
            get { return resourceManager.GetString("authErr"); }
        }

        internal static string serverAccessError
        {
            get { return resourceManager.GetString("serverAccessError"); }
        }

        internal static string loginMsg
        {
            get { return resourceManager.GetString("loginMsg"); }
        }

        internal static string itemErr
        {
            get { return resourceManager.GetString("itemErr"); }
        }

        internal static string notExistsFolderErr
        {
            get { return resourceManager.GetString("notExistsFolderErr"); }
        }

        internal static string reloadingMsg
        {
            get { return resourceManager.GetString("reloadingMsg"); }
        }

        internal static string deletingMsg
        {
            get { return resourceManager.GetString("deletingMsg"); }
        }

        internal static string deletedMsg
        {
            get { return resourceManager.GetString("deletedMsg"); }
        }

        internal static string uploadingMsg
        {
            get { return resourceManager.GetString("uploadingMsg"); }
        }

        internal static string uploadedMsg
        {
            get { return resourceManager.GetString("uploadedMsg"); }
        }

        internal static string downloadingMsg
        {
            get { return resourceManager.GetString("downloadingMsg"); }
        }

        internal static string downloadedMsg
        {
            get { return resourceManager.GetString("downloadedMsg"); }
        }

        internal static string uploadableMsg
        {
            get { return resourceManager.GetString("uploadableMsg"); }
        }
    }
}
