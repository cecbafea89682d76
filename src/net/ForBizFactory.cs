/*
 * Builds the business (portal) login objects. createAuthenticator returns a ForBizAuthenticator
 * pointed at the destination's root server. Once it has logged in, createBox returns a ConsumerBox
 * filled with its home directory, key, user ID and password, the same box type the consumer
 * factory returns.
 */
using com.gallavik.csbox.logger;
using com.gallavik.csbox.box;

namespace com.gallavik.csbox.net
{
    /**
     * 企業向け（ポータル）の IBoxFactory
     */
    class ForBizFactory : IBoxFactory
    {
        private static Logger log = Logger.getLogger("com/gallavik/csbox/net/ForBizFactory");
        
        public IBoxAuthenticator createAuthenticator(BoxDestination dst)
        {
            log.info("using for-biz authenticator");
            return new ForBizAuthenticator() {
                    rootServer     = dst.rootServer,
                    locale         = com.gallavik.csbox.util.UserEnv.locale,
                    timeZone       = com.gallavik.csbox.util.UserEnv.timeZone,
                    productName    = com.gallavik.csbox.Properties.Settings.Default.Login_ProductName,
                    productVersion = com.gallavik.csbox.Properties.Settings.Default.Login_ProductVersion
                };
        }

        public IBox createBox(IBoxAuthenticator auth)
        {
            log.info("using for-biz box");
            // Needs an authenticator from createAuthenticator whose loginAsync has finished;
            // otherwise the copied fields are null.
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
