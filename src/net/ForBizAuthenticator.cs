/*
 * Logs in to the business service in three HTTP steps and keeps the results for building a box.
 * loginAsync checks the company ID and login name, then calls prepare, login and userinfo in that
 * order. prepare asks the root server which server to use and stores serverURL. login posts the
 * credentials there and stores userId and password, and userinfo fetches appAuthKey and homeDir.
 * Each step reads what the one before it stored, and a status other than 200 OK throws
 * BoxException, which stops the chain.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Net;

using com.gallavik.csbox.logger;
using com.gallavik.csbox.box;
using com.gallavik.csbox.json;
using System.Net.Http;
using System.Net.Http.Headers;
using com.gallavik.csbox.Properties;

namespace com.gallavik.csbox.net
{
    /// <summary>
    /// The creator sets rootServer, locale, timeZone and the product fields before loginAsync; the
    /// read-only results can be written only by the login steps inside the class.
    /// </summary>
    class ForBizAuthenticator : IBoxAuthenticator
    {
        private static Logger log = Logger.getLogger("com/gallavik/csbox/net/ForBizAuthenticator");
        
        private static readonly String USER_AGENT = "brarorex/1.0";
        /// <summary>
        /// Ends with a slash, so relative paths such as users3/login are appended under it instead
        /// of replacing its last segment.
        /// </summary>
        private static readonly String URI_BASE_PATH = "/mmjeditor2/2.0/";
        
        //================================================================
        //  メンバー変数
        //================================================================
        
        public String serverURL { get; private set; }
        public String userId { get; private set; }
        public String password { get; private set; }
        public String appAuthKey { get; private set; }
        public String homeDir { get; private set; }
        
        public String productName { get; set; }
        public String productVersion { get; set; }
        public String rootServer { get; set; }
        public String locale { get; set; }
        public String timeZone { get; set; }
        
        /// <summary>
        /// One client serves all three requests of a login and lives as long as the authenticator.
        /// </summary>
        private HttpClient httpClient = new HttpClient();
        
        
        
        //================================================================
        //  実装
        //================================================================
        
        private async Task prepare(String companyID) {
            //========== ルートサーバーにアクセスして、接続先を決める ==========
            var tgtUri = new Uri(rootServer);
            // The leading slash makes the path absolute, so only the scheme, host and port of
            // rootServer are kept. The company ID is escaped so that characters such as & or
            // spaces stay inside the query value.
            var reqUri = new Uri(tgtUri, "/mpsroot/RequestServlet?coLoginId=" + Uri.EscapeDataString(companyID));
            var req = new HttpRequestMessage();  
            req.Method = new HttpMethod("GET");
            req.RequestUri = reqUri;
            req.Headers.Add("User-Agent",         USER_AGENT);
            req.Headers.Add("X-DM-Locale",        this.locale);
            req.Headers.Add("X-DM-ProductName",   this.productName);
            req.Headers.Add("X-DM-ProductVersion", this.productVersion);
            req.Headers.ExpectContinue = false;     //  Expect100-continueレスポンスを抑制
            
            var res = await this.httpClient.SendAsync(req);

            switch (res.StatusCode) {
            case HttpStatusCode.OK:
                {
                    //  返却されたオブジェクトは、このようなもの { errorCode=0, serverURL=... }
                    var json = await res.Content.ReadAsStringAsync();
                    var o = JSON.parse(json) as Dictionary<String, Object>;
                    
                    //  エラーチェック
                    Object errorCode = o.GetValueOrDefault("errorCode");
                    // An errorCode of -100 becomes the generic authentication error, and other
                    // codes fall through to the errorMessage check. Both checks run before
                    // serverURL is read, so an error the server reports wins over a missing
                    // serverURL key.
                    if(errorCode != null && (int)errorCode == -100) {
                        throw new BoxException(Resources.authErr);
                    }
                    // A non-empty errorMessage is shown to the user as it is, even though the
                    // status was 200.
                    String errorMessage = o.GetValueOrDefault("errorMessage") as String;
                    if(!String.IsNullOrEmpty(errorMessage)) {
                        throw new BoxException(errorMessage);
                    }

                    //  レスポンスJSONを、内部変数に詰める
                    this.serverURL = o["serverURL"].ToString();
                    log.info("serverURL={0}", this.serverURL);
                }
                break;
            default:
                // Any status other than 200 ends here, including redirects and other 2xx codes;
                // the exception message is the status name, e.g. NotFound.
                log.info("response={0}", res);
                throw new BoxException(res.StatusCode.ToString());
            }
        }
        
        /// <summary>
        /// Needs serverURL from prepare. userId and email are sent as null, so the account is
        /// identified by company ID plus login name.
        /// </summary>
        private async Task login(String companyID, String loginName, String password) {
        	//========== ログインする ==========
            var dic = new Dictionary<String, Object>();
            dic["userId"]         = null;
            dic["email"]          = null;
            dic["coLoginId"]      = companyID;
            dic["loginName"]      = loginName;
            dic["password"]       = password;     //  平文で良い
            dic["locale"]         = locale;
            dic["timezone"]       = timeZone;
            dic["productName"]    = productName;
            dic["productVersion"] = productVersion;
            String sendData = JSON.stringify(dic);
            
            var tgtUri = new Uri(serverURL);
            // Resolves to the scheme and host of serverURL followed by
            // /mmjeditor2/2.0/users3/login; any path on serverURL is dropped because URI_BASE_PATH
            // starts with a slash.
            var reqUri = new Uri(new Uri(tgtUri, URI_BASE_PATH), "users3/login");
            var req = new HttpRequestMessage();
            req.Method = new HttpMethod("POST");
            req.RequestUri = reqUri;
            req.Headers.Add("User-Agent",          USER_AGENT);
            req.Headers.Add("X-DM-Locale",         this.locale);
            req.Headers.Add("X-DM-ProductName",    this.productName);
            req.Headers.Add("X-DM-ProductVersion", this.productVersion);
            req.Headers.ExpectContinue = false;     //  Expect100-continueレスポンスを抑制
            // StringContent gives a text/plain type with a charset, and the next line replaces it
            // with plain application/json.
            var content = new StringContent(sendData, Encoding.UTF8);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            req.Content = content;
            var res = await this.httpClient.SendAsync(req);
            switch(res.StatusCode) {
            case HttpStatusCode.OK:
                {
                    var json = await res.Content.ReadAsStringAsync();
                    var o = JSON.parse(json) as Dictionary<String, Object>;
                    
                    this.userId   = o["uuid"].ToString();
                    log.info("userId={0}", this.userId);
                    
                    // The password is kept only after a 200 reply, so that createBox can hand it
                    // to the box.
                    this.password = password;
                }
                break;
            default:
                log.info("response={0}", res);
                // Unlike prepare and userinfo, this step reports every failing status as the
                // authentication error, whether the password was wrong or the server failed.
                throw new BoxException(Resources.authErr);
            }
        }
        
        /// <summary>
        /// Runs after login on the same httpClient; the request itself carries no user ID, password
        /// or key.
        /// </summary>
        private async Task userinfo() {
        	//========== ユーザー情報を取得する ==========
        	var tgtUri = new Uri(serverURL);
        	var reqUri = new Uri(new Uri(tgtUri, URI_BASE_PATH), "users2/login/user");
            var req = new HttpRequestMessage();
            req.Method = new HttpMethod("GET");
            req.RequestUri = reqUri;
            req.Headers.Add("User-Agent",          USER_AGENT);
            req.Headers.Add("X-DM-Locale",         this.locale);
            req.Headers.Add("X-DM-ProductName",    this.productName);
            req.Headers.Add("X-DM-ProductVersion", this.productVersion);
            req.Headers.ExpectContinue = false;     //  Expect100-continueレスポンスを抑制
            
            var res = await this.httpClient.SendAsync(req);
            switch(res.StatusCode) {
            case HttpStatusCode.OK:
                {
                    var json = await res.Content.ReadAsStringAsync();
                    var o = JSON.parse(json) as Dictionary<String, Object>;
                    
                    // loginAsync rejects a null value for either field, and createBox copies both
                    // into the box.
                    this.appAuthKey = o["appAuthKey"].ToString();
                    this.homeDir    = o["homeDir"].ToString();
                    log.info("appAuthKey acquired");
                    log.info("homeDir={0}", this.homeDir);
                }
                break;
            default:
                log.info("response={0}", res);
                throw new BoxException(res.StatusCode.ToString());
            }
        }
        
        /// <summary>
        /// Entry point. Company ID and login name must be non-empty, but the password is passed on
        /// unchecked, so a null or empty one reaches the login request.
        /// </summary>
        public async Task loginAsync(BoxAuthParam param) {
            log.info("loginAsync param={0}", param);
            
            //  ルートサーバーにアクセスして、接続先を決める
            if( String.IsNullOrEmpty(param.companyID) ) {
                throw new BoxException(Resources.authErr);
            }
            if( String.IsNullOrEmpty(param.loginName) ) {
                throw new BoxException(Resources.authErr);
            }
            // Only transport failures in prepare become serverAccessError; the same exception from
            // login or userinfo propagates unchanged.
            try{
                await prepare(param.companyID);
            } catch( HttpRequestException ){
                throw new BoxException(Resources.serverAccessError);
            }
            // The null check after each step stops the login when a step returned without setting
            // its value.
            if(this.serverURL == null) {
                throw new BoxException("serverURL==null");
            }

            // ログインする
            await login(param.companyID, param.loginName, param.password);
            if(this.userId == null) {
                throw new BoxException("userId=null");
            }
            
            //  ユーザー情報を取得する
            await userinfo();
            if(this.appAuthKey == null) {
                throw new BoxException("appAuthKey=null");
            }
            if(this.homeDir == null) {
                throw new BoxException("homeDir=null");
            }
        }
    }
}
