namespace com.gallavik.csbox.box
{
    /// <summary>
    /// Pairs an authenticator with the box that its sign-in opens.
    /// </summary>
    interface IBoxFactory
    {
        IBoxAuthenticator createAuthenticator(BoxDestination dst);

        IBox createBox(IBoxAuthenticator auth);
    }
}
