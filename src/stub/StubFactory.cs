/*
 * Supplies stub implementations for the box factory: an authenticator and a box set to raise no
 * errors and to wait 1000 on login, list, delete, download and upload.
 */
using com.gallavik.csbox.box;
using com.gallavik.csbox.ui;

namespace com.gallavik.csbox.stub
{
    // ================================================================================
    class StubFactory : IBoxFactory
    // ================================================================================
    {
        /// <summary>
        /// The destination is ignored; each call returns a new stub authenticator with no login
        /// error.
        /// </summary>
        public IBoxAuthenticator createAuthenticator(BoxDestination dst)
        {
            return new StubAuthenticator {
                ErrorOnLogin    = null,
                WaitOnLogin     = 1000
            };
        }

        /// <summary>
        /// The given authenticator is not used; each call builds a new stub box with no errors and
        /// the same wait on all four operations.
        /// </summary>
        public IBox createBox(IBoxAuthenticator auth)
        {
            return new StubBox {
                ErrorOnList     = null,
                ErrorOnDelete   = null,
                ErrorOnDownload = null,
                ErrorOnUpload   = null,
                WaitOnList      = 1000,
                WaitOnDelete    = 1000,
                WaitOnDownload  = 1000,
                WaitOnUpload    = 1000
            };
        }
    }
}
