/*
 * Builds the on-premises login objects with the same ForBizAuthenticator and ConsumerBox as the
 * business factory. Only the starting server differs: it uses the destination's onPremisesServer
 * instead of its root server.
 */
using com.gallavik.csbox.logger;
using com.gallavik.csbox.box;

namespace com.gallavik.csbox.net
{
    /**
     * オンプレミス版の IBoxFactory
     */
    class OnPreFactory : IBoxFactory
    {
        private static Logger log = Logger.getLogger("com/gallavik/csbox/net/OnPreFactory");
        
        public IBoxAuthenticator createAuthenticator(BoxDestination dst)
        {
            log.info("using for-biz (on-premises) authenticator");
            // prepare sends its first request to the /mpsroot path on this server to learn
            // serverURL.
            return new ForBizAuthenticator() {
                    rootServer     = dst.onPremisesServer,
                    locale         = com.gallavik.csbox.util.UserEnv.locale,
                    timeZone       = com.gallavik.csbox.util.UserEnv.timeZone,
                    productName    = com.gallavik.csbox.Properties.Settings.Default.Login_ProductName,
                    productVersion = com.gallavik.csbox.Properties.Settings.Default.Login_ProductVersion
                };
        }

        public IBox createBox(IBoxAuthenticator auth)
        {
            log.info("using for-biz box");
            // Casting any other authenticator type throws InvalidCastException.
            ForBizAuthenticator a = (ForBizAuthenticator)auth;
            return new ConsumerBox() {
                    homeDir    = a.homeDir,
                    appAuthKey = a.appAuthKey,
                    userId     = a.userId,
                    password   = a.password
                };
        }
    }
}
