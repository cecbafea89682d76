/*
 * Sends one WebDAV request at a time to the single resource uri. A caller sets uri and the three
 * credentials first, and changes uri to reach another resource. Every method goes through send,
 * which disposes a failed response before throwing, so a caller only ever holds a successful
 * response and disposes it with using.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace com.gallavik.csbox.net
{
    /// <summary>
    /// WebDAV requests on uri, each with HTTP Basic userId:password and the X-DM-AppAuthKey
    /// header. A status outside 2xx ends in a WebException whose message holds it as "(NNN)".
    /// </summary>
    class WebDAVClient
    {
        public Uri uri { get; set; }

        public String appAuthKey { get; set; }

        public String userId { get; set; }

        public String password { get; set; }

        private HttpClient httpClient = new HttpClient();

        public async Task mkcol()
        {
            using (await send("MKCOL", null, null))
            {
            }
        }

        /// <summary>
        /// Depth 0 asks for the resource alone, and 1 for the resource and its direct members; the
        /// multistatus XML comes back unparsed.
        /// </summary>
        public async Task<String> propfind(int depth)
        {
            using (var res = await send("PROPFIND", depth, null))
            {
                return await res.Content.ReadAsStringAsync();
            }
        }

        /// <summary>
        /// The body is read from the stream's current position to its end.
        /// </summary>
        public async Task put(Stream stream)
        {
            using (await send("PUT", null, new StreamContent(stream)))
            {
            }
        }

        public async Task get(Stream stream)
        {
            using (var res = await send("GET", null, null))
            {
                // Writes the body into the caller's stream from its current position and leaves
                // the stream open.
                await res.Content.CopyToAsync(stream);
            }
        }

        public async Task delete(int depth)
        {
            using (await send("DELETE", depth, null))
            {
            }
        }

        public async Task proppatch(WebDAVPropertyUpdate p)
        {
            var content = new StringContent(p.ToString(), Encoding.UTF8);
            content.Headers.ContentType = new MediaTypeHeaderValue("text/xml");
            using (await send("PROPPATCH", null, content))
            {
            }
        }

        /// <summary>
        /// The status code written as "(NNN)" in a WebException's message, or -1.
        /// </summary>
        public static int extract(String message)
        {
            // "The remote server returned an error: (404) Not Found." gives 404. The first three
            // digits in parentheses win, and int.Parse cannot fail on them.
            Match m = Regex.Match(message, @"\((\d{3})\)");
            return m.Success ? int.Parse(m.Groups[1].Value) : -1;
        }

        private async Task<HttpResponseMessage> send(String method, int? depth, HttpContent content)
        {
            var req = new HttpRequestMessage(new HttpMethod(method), uri);
            req.Content = content;
            // Rebuilt on every request, so a changed userId or password applies from the next
            // call.
            String credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(userId + ":" + password));
            req.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentials);
            req.Headers.Add("X-DM-AppAuthKey", appAuthKey);
            if (depth != null)
            {
                req.Headers.Add("Depth", depth.ToString());
            }

            var res = await httpClient.SendAsync(req);
            if (!res.IsSuccessStatusCode)
            {
                res.Dispose();
                // The WebException carries no Response, so the status survives only in this
                // message, which extract reads back.
                throw new WebException(
                    String.Format("The remote server returned an error: ({0}) {1}.", (int)res.StatusCode, res.ReasonPhrase),
                    null, WebExceptionStatus.ProtocolError, null);
            }
            return res;
        }
    }
}
