/*
 * Implements the IBox storage interface over WebDAV, keeping every item as a file in one remote
 * folder under homeDir whose file names are stored Base64WebSafe-encoded. All operations share one
 * lazily built WebDAVClient; each public method sets the client's uri immediately before its
 * request, so the target belongs to whichever call set it last. Listing parses the PROPFIND XML
 * into BoxItem objects, skipping collections. Upload creates the folder first, then PUTs the file
 * and tries to set its modification time. Failures are logged and rethrown as BoxException
 * carrying only the original message.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Net;

using com.gallavik.csbox.box;
using com.gallavik.csbox.util;
using com.gallavik.csbox.logger;

namespace com.gallavik.csbox.net
{
    class ConsumerBox : com.gallavik.csbox.box.IBox
    {
        private static Logger log = Logger.getLogger("com/gallavik/csbox/net/ConsumerBox");

        public String homeDir { get; set; }

        public String appAuthKey { get; set; }

        public String userId { get; set; }

        public String password { get; set; }

        /// <summary>
        /// Backing field for webDAV; it stays null until first use, so the credentials below must
        /// be set before any remote call.
        /// </summary>
        private WebDAVClient _webDAV = null;

        /// <summary>
        /// Builds the client on first access and copies the credentials once, so later changes to
        /// appAuthKey, userId or password do not reach an existing client.
        /// </summary>
        private WebDAVClient webDAV
        {
            get
            {
                if (_webDAV == null)
                {
                    _webDAV = new WebDAVClient();
                    _webDAV.appAuthKey = this.appAuthKey;
                    _webDAV.userId = this.userId;
                    _webDAV.password = this.password;
                }

                return _webDAV;
            }
        }

        /// <summary>
        /// Makes sure the remote folder exists before an upload. An error whose extracted code is
        /// 405 is ignored, because MKCOL on a collection that already exists is refused with that
        /// status; any other error becomes a BoxException.
        /// </summary>
        private async Task mkdir()
        {
            webDAV.uri = new Uri(this.homeDir + "/noteanytime/inoutbox");
            try
            {
                await webDAV.mkcol();
            }
            catch (WebException e)
            {
                int code = WebDAVClient.extract(e.Message);
                if (405 == code)
                {
                }
                else
                {
                    log.debug("e.Status={0}", e.Status);
                    log.debug("e={0}", e);
                    throw new BoxException(e.Message);
                }
            }
            catch (Exception e)
            {
                log.debug("e={0}", e);
                throw new BoxException(e.Message);
            }
        }

        /// <summary>
        /// Reads the folder listing with a PROPFIND of depth 1 and turns each file entry into a
        /// BoxItem.
        /// </summary>
        public async Task<List<BoxItem>> listAsync()
        {
            log.info("listAsync");
            try
            {
                webDAV.uri = new Uri(this.homeDir + "/noteanytime/inoutbox");
                String content = await webDAV.propfind(1);
                log.debug("content={0}", content);

                return this.listWithPropfindContent(content);
            }
            catch (WebException e)
            {
                log.debug("e.Status={0}", e.Status);
                log.debug("e={0}", e);

                int code = WebDAVClient.extract(e.Message);
                // A 404 means the folder has not been created yet, such as before the first
                // upload, so it is reported as an empty box rather than an error.
                if (404 == code)
                {
                    return new List<BoxItem>();
                }

                throw new BoxException(e.Message);
            }
            catch (Exception e)
            {
                log.debug("e={0}", e);
                throw new BoxException(e.Message);
            }
        }

        /// <summary>
        /// Each DAV:response element of the multistatus body goes through boxItemWithResponse, and
        /// only the non-null results are kept, so the list holds files only.
        /// </summary>
        private List<BoxItem> listWithPropfindContent(String content)
        {
            List<BoxItem> itemList = new List<BoxItem>();

            using (var sr = new StringReader(content))
            {
                // CheckCharacters is off so that characters XML does not allow can be read without
                // the reader throwing.
                var settings = new XmlReaderSettings() { CheckCharacters = false };
                using (var xr = XmlReader.Create(sr, settings))
                {
                    XElement xe = XElement.Load(xr);
                    XNamespace dav = "DAV:";
                    foreach (var response in xe.Descendants(dav + "response"))
                    {
                        var item = this.boxItemWithResponse(response);
                        if (item != null)
                        {
                            itemList.Add(item);
                        }
                    }
                }
            }

            return itemList;
        }

        /// <summary>
        /// Returns null for collections. A depth-1 listing includes the folder itself, and its
        /// iscollection value of 1 keeps it out of the result.
        /// </summary>
        private BoxItem boxItemWithResponse(XElement response)
        {
            XNamespace dav = "DAV:";

            XElement content = response.Descendants(dav + "iscollection").FirstOrDefault();
            bool isFile = (short.Parse(content.Value) != 1);
            if (isFile)
            {
                return this.boxItemWithCollection0Response(response);
            }

            return null;
        }

        /// <summary>
        /// Builds a BoxItem from the display name, last-modified and content-length properties of
        /// one response.
        /// </summary>
        private BoxItem boxItemWithCollection0Response(XElement response)
        {
            XNamespace dav = "DAV:";

            XElement displayname = response.Descendants(dav + "displayname").FirstOrDefault();
            // Display names are stored encoded, so decoding yields the plain name callers use.
            String name = Base64WebSafe.DecodeString(displayname.Value);

            XElement lastmodified = response.Descendants(dav + "getlastmodified").FirstOrDefault();
            // The parsed time is converted to UTC below, so callers compare dates in UTC.
            DateTime date = DateTime.Parse(lastmodified.Value);

            XElement length = response.Descendants(dav + "getcontentlength").FirstOrDefault();
            long contentLength = long.Parse(length.Value);

            BoxItem item = new BoxItem();
            item.Name = name;
            item.Length = contentLength;
            item.Date = date.ToUniversalTime();

            return item;
        }

        /// <summary>
        /// Deletes one remote file, addressed by the same encoded name that uploadAsync used to
        /// store it.
        /// </summary>
        public async Task deleteAsync(String remoteName)
        {
            log.info("deleteAsync remoteName={0}", remoteName);

            String escapedName = Base64WebSafe.EncodeString(remoteName);
            log.info("deleteAsync escapedName={0}", escapedName);

            webDAV.uri = new Uri(this.homeDir + "/noteanytime/inoutbox/" + escapedName);
            try
            {
                await webDAV.delete(0);
            }
            catch (WebException e)
            {
                log.debug("e.Status={0}", e.Status);
                log.debug("e={0}", e);

                throw new BoxException(e.Message);
            }
            catch (Exception e)
            {
                log.debug("e={0}", e);
                throw new BoxException(e.Message);
            }
        }

        /// <summary>
        /// Fetches the remote file into downloadDir and sets its last write time to date.
        /// FileMode.Create truncates any existing local file, so the result is always reported as
        /// Overwrited.
        /// </summary>
        public async Task<BoxResult> downloadAsync(String remoteName, String downloadDir, DateTime date, BoxOption opt)
        {
            log.info("downloadAsync remoteName={0}, downloadDir={1}, opt={2}", remoteName, downloadDir, opt);

            String escapedName = Base64WebSafe.EncodeString(remoteName);
            log.info("downloadAsync escapedName={0}", escapedName);

            BoxResult result = new BoxResult();
            webDAV.uri = new Uri(this.homeDir + "/noteanytime/inoutbox/" + escapedName);

            // The local file name comes from the plain remote name with characters the file system
            // rejects escaped, not from the encoded remote name.
            String escapedLocalName = ConsumerBox.validFileName(remoteName);
            String localPath = Path.Combine(downloadDir, escapedLocalName);
            try
            {
                using (var stream = File.Open(localPath, FileMode.Create, FileAccess.Write))
                {
                    await webDAV.get(stream);
                }

                result.Name = remoteName;
                result.Type = BoxResultType.Overwrited;
            }
            catch (WebException e)
            {
                log.debug("e.Status={0}", e.Status);
                log.debug("e={0}", e);

                throw new BoxException(e.Message);
            }
            catch (Exception e)
            {
                log.debug("e={0}", e);
                throw new BoxException(e.Message);
            }

            // This runs after the stream has been closed, so the write does not replace the time
            // set here.
            File.SetLastWriteTime(localPath, date);
            return result;
        }

        /// <summary>
        /// Replaces each character that GetInvalidFileNameChars reports with its hex code between
        /// underscores. For example, "a/b" becomes "a_2f_b", because '/' is 0x2f. Code points below
        /// 255 use two hex digits and the rest use four, so 255 itself gives "_00ff_".
        /// </summary>
        private static String validFileName(String s)
        {
            StringBuilder builder = new StringBuilder();
            char[] invalidChars = System.IO.Path.GetInvalidFileNameChars();
            foreach(char c in s)
            {
                if (Array.IndexOf(invalidChars, c, 0, invalidChars.Length) >= 0)
                {
                    if (c < 255)
                    {
                        builder.Append(String.Format("_{0:x2}_", (int)c));
                    }
                    else
                    {
                        builder.Append(String.Format("_{0:x4}_", (int)c));
                    }
                }
                else
                {
                    builder.Append(c);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Uploads the local file under its bare file name, so two paths that end in the same name
        /// map to the same remote item.
        /// </summary>
        public async Task<BoxResult> uploadAsync(String localPath, DateTime date, BoxOption opt)
        {
            log.info("uploadAsync localPath={0}, date={1}, opt={2}", localPath, date, opt);

            BoxResult result = new BoxResult();

            String remoteName = Path.GetFileName(localPath);
            log.info("uploadAsync remoteName={0}", remoteName);

            String escapedName = Base64WebSafe.EncodeString(remoteName);
            log.info("uploadAsync escapedName={0}", escapedName);

            // The folder must exist before the PUT, which is why mkdir runs first and tolerates an
            // existing folder.
            await this.mkdir();
            webDAV.uri = new Uri(this.homeDir + "/noteanytime/inoutbox/" + escapedName);
            try
            {
                using (var stream = File.Open(localPath, FileMode.Open, FileAccess.Read))
                {
                    await webDAV.put(stream);
                }

                result.Name = remoteName;
                result.Type = BoxResultType.Overwrited;
            }
            catch (WebException e)
            {
                log.debug("e.Status={0}", e.Status);
                log.debug("e={0}", e);
                throw new BoxException(e.Message);
            }
            catch (Exception e)
            {
                log.debug("e={0}", e);
                throw new BoxException(e.Message);
            }

            // Setting the modification time is best effort. A failure is only logged, and the
            // upload is still reported as successful.
            try
            {
                WebDAVPropertyUpdate p = new WebDAVPropertyUpdate();
                DateTime datetime = date.ToUniversalTime();
                // The "s" format gives a sortable yyyy-MM-ddTHH:mm:ss string with no zone, so "Z"
                // is appended to mark the time as the UTC value computed above.
                String dateStr = datetime.ToString("s") + "Z";
                p.setDAVProperty("getlastmodified", dateStr);
                await webDAV.proppatch(p);
            }
            catch (Exception e)
            {
                log.debug("e={0}", e);
            }

            return result;
        }

        /// <summary>
        /// Removes the whole remote folder with its contents, passing 1 to delete where deleteAsync
        /// passes 0. A later listAsync then sees the 404 case and returns an empty list.
        /// </summary>
        public async Task deleteFolderAsync()
        {
            log.info("deleteFolderAsync");

            webDAV.uri = new Uri(this.homeDir + "/noteanytime/inoutbox");
            try
            {
                await webDAV.delete(1);
            }
            catch (WebException e)
            {
                log.debug("e.Status={0}", e.Status);
                log.debug("e={0}", e);

                throw new BoxException(e.Message);
            }
            catch (Exception e)
            {
                log.debug("e={0}", e);
                throw new BoxException(e.Message);
            }
        }
    }
}
