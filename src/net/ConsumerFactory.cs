/*
 * Builds the consumer login objects. createAuthenticator returns a ConsumerAuthenticator set up
 * from the destination's cabinet server, the user environment and the product settings. After that
 * authenticator has logged in, createBox copies its home directory, key, user ID and password into
 * a new ConsumerBox.
 */
using System.Net.Http;
using System.Net.Http.Headers;

using com.gallavik.csbox.logger;
using com.gallavik.csbox.box;

namespace com.gallavik.csbox.net
{
    /**
     * 個人向け版の IBoxFactory
     */
    class ConsumerFactory : IBoxFactory
    {
        private static Logger log = Logger.getLogger("com/gallavik/csbox/net/ConsumerFactory");
        
        public IBoxAuthenticator createAuthenticator(BoxDestination dst)
        {
            log.info("using consumer authenticator");
            return new ConsumerAuthenticator() {
                    server     = dst.cabinetServer,
                    hostName   = com.gallavik.csbox.util.UserEnv.hostName,
                    locale     = com.gallavik.csbox.util.UserEnv.locale,
                    timeZone   = com.gallavik.csbox.util.UserEnv.timeZone,
                    productName    = com.gallavik.csbox.Properties.Settings.Default.Login_ProductName,
                    productVersion = com.gallavik.csbox.Properties.Settings.Default.Login_ProductVersion
                };
        }
        
        public IBox createBox(IBoxAuthenticator auth)
        {
            log.info("using consumer box");
            // The cast throws InvalidCastException when given an authenticator made by another
            // factory.
            ConsumerAuthenticator a = (ConsumerAuthenticator)auth;
            return new ConsumerBox() {
                    homeDir    = a.homeDir,
                    appAuthKey = a.appAuthKey,
                    userId     = a.userId,
                    password   = a.password
                };
        }
    }
}
