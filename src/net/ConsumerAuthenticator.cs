/*
 * Signs in by e-mail in two requests. loginAsync posts the credentials and the client's details as
 * JSON and keeps the returned uuid as userId, together with the password. It then asks for
 * appAuthKey and homeDir, which match the fields a WebDAVClient needs. The settable properties
 * must be filled before loginAsync, since send builds the URL and the X-DM headers from them and
 * the login body copies them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

using com.gallavik.csbox.logger;
using com.gallavik.csbox.box;
using com.gallavik.csbox.json;
using com.gallavik.csbox.Properties;

namespace com.gallavik.csbox.net
{
    /// <summary>
    /// Personal sign-in by e-mail against the cabinet server: login, then user info, on one
    /// HttpClient so that the session cookie of the login carries.
    /// </summary>
    class ConsumerAuthenticator : IBoxAuthenticator
    {
        private static Logger log = Logger.getLogger("com/gallavik/csbox/net/ConsumerAuthenticator");

        private static readonly String USER_AGENT = "brarorex/1.0";
        private static readonly String URI_BASE_PATH = "/mmjeditor2/2.0/";

        public String userId { get; private set; }
        public String password { get; private set; }
        public String appAuthKey { get; private set; }
        public String homeDir { get; private set; }

        /// <summary>
        /// Must be an absolute URL by the time send runs, because new Uri throws UriFormatException
        /// otherwise.
        /// </summary>
        public String server { get; set; }
        public String hostName { get; set; }
        public String locale { get; set; }
        public String timeZone { get; set; }
        public String productName { get; set; }
        public String productVersion { get; set; }

        private HttpClient httpClient = new HttpClient();

        private async Task<Dictionary<String, Object>> send(HttpMethod method, String path, HttpContent content, String errorMessage)
        {
            var req = new HttpRequestMessage(method, new Uri(new Uri(new Uri(server), URI_BASE_PATH), path));
            req.Headers.Add("User-Agent",          USER_AGENT);
            req.Headers.Add("X-DM-Locale",         this.locale);
            req.Headers.Add("X-DM-ProductName",    this.productName);
            req.Headers.Add("X-DM-ProductVersion", this.productVersion);
            // Without this, HttpClient may send Expect: 100-continue and wait for the server's
            // go-ahead before sending the body.
            req.Headers.ExpectContinue = false;
            req.Content = content;

            var res = await this.httpClient.SendAsync(req);
            // Only 200 passes; any other status, 204 included, throws. When errorMessage is null
            // the message is the status name, such as Unauthorized.
            if (res.StatusCode != HttpStatusCode.OK) {
                log.info("response={0}", res);
                throw new BoxException(errorMessage ?? res.StatusCode.ToString());
            }
            return JSON.parse(await res.Content.ReadAsStringAsync()) as Dictionary<String, Object>;
        }

        public async Task loginAsync(BoxAuthParam param) {
            log.info("loginAsync email={0}", param.email);
            if (String.IsNullOrEmpty(param.email)) {
                throw new BoxException(Resources.authErr);
            }

            //  ログインする
            var dic = new Dictionary<String, Object>();
            dic["userId"]         = null;
            dic["email"]          = param.email;
            dic["coLoginId"]      = null;
            dic["loginName"]      = null;
            dic["password"]       = param.password;
            dic["hostName"]       = hostName;
            dic["locale"]         = locale;
            dic["timezone"]       = timeZone;
            dic["productName"]    = productName;
            dic["productVersion"] = productVersion;
            // StringContent sets text/plain with charset utf-8; the next line replaces the whole
            // header, leaving application/json with no charset.
            var content = new StringContent(JSON.stringify(dic), Encoding.UTF8);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            Dictionary<String, Object> o;
            // Only a failure to reach the server becomes serverAccessError; a reply with another
            // status has already left send as a BoxException carrying authErr.
            try {
                o = await send(HttpMethod.Post, "users3/login", content, Resources.authErr);
            } catch (HttpRequestException) {
                throw new BoxException(Resources.serverAccessError);
            }
            this.userId   = o["uuid"].ToString();
            // Both are set only after the login succeeds, so a failed attempt keeps the previous
            // userId and password.
            this.password = param.password;
            log.info("userId={0}", this.userId);

            //  ユーザー情報を取得する
            o = await send(HttpMethod.Get, "users2/login/user", null, null);
            this.appAuthKey = o["appAuthKey"].ToString();
            this.homeDir    = o["homeDir"].ToString();
            log.info("homeDir={0}", this.homeDir);
        }
    }
}
