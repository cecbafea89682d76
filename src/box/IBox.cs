using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace com.gallavik.csbox.box
{
    /// <summary>
    /// The user's inoutbox folder on the server; every failure leaves as a BoxException.
    /// </summary>
    interface IBox
    {
        Task<List<BoxItem>> listAsync();

        Task deleteAsync(String remoteName);

        Task<BoxResult> downloadAsync(String remoteName, String downloadDir, DateTime date, BoxOption opt);

        Task<BoxResult> uploadAsync(String localPath, DateTime date, BoxOption opt);

        Task deleteFolderAsync();
    }
}
