using System.Threading.Tasks;

namespace com.gallavik.csbox.box
{
    /// <summary>
    /// Signs in; a failure leaves as a BoxException.
    /// </summary>
    interface IBoxAuthenticator
    {
        Task loginAsync(BoxAuthParam param);
    }
}
