using System;
using System.Globalization;

namespace com.gallavik.csbox.util
{
    /// <summary>
    /// What the sign-in tells the server of this machine.
    /// </summary>
    class UserEnv
    {
        public static String hostName
        {
            get { return Environment.MachineName; }
        }

        public static String locale
        {
            get { return CultureInfo.CurrentCulture.Name; }
        }

        public static String timeZone
        {
            get { return TimeZoneInfo.Local.Id; }
        }
    }
}
