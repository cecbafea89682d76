// Stand-in server for csbox (see Program.cs): sign-in and WebDAV over a folder on disk, one home
// per account with noteanytime/ inside.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace stubs;

public sealed class StubServer : IDisposable
{
    private const String BASE_PATH = "/mmjeditor2/2.0/";
    private static readonly XNamespace DAV = "DAV:";

    private record Account(String companyID, String loginName, String email, String password, String uuid, String appAuthKey);

    private readonly List<Account> accounts = new();
    private readonly ConcurrentDictionary<String, Account> sessions = new();
    private readonly String dataDir;
    private readonly WebApplication app;

    /// <summary>The server's own base URL, also handed out as serverURL and in homeDir.</summary>
    public String baseUrl { get; }

    /// <summary>url may name port 0 for a free one; each account line is companyID loginName
    /// email password, '-' for none, and lines starting with '#' are skipped.</summary>
    public StubServer(String url, String dataDir, IEnumerable<String> accountLines)
    {
        this.dataDir = Path.GetFullPath(dataDir);
        foreach (var line in accountLines.Where(l => l.Trim().Length > 0 && !l.StartsWith("#")))
        {
            var f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(s => s == "-" ? null : s).ToArray();
            var a = new Account(f[0], f[1], f[2], f[3], "u" + (accounts.Count + 1), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(this.dataDir, a.uuid, "noteanytime"));
            accounts.Add(a);
        }
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        app = builder.Build();
        app.Run(handle);
        app.StartAsync().GetAwaiter().GetResult();
        baseUrl = app.Urls.First().TrimEnd('/');
    }

    public void Dispose()
    {
        app.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)app).Dispose();
    }

    private async Task handle(HttpContext ctx)
    {
        var req = ctx.Request;
        String path = req.Path.Value;
        if (path == "/mpsroot/RequestServlet" && HttpMethods.IsGet(req.Method))
        {
            String id = req.Query["coLoginId"];
            bool known = accounts.Any(a => a.companyID != null && a.companyID == id);
            await ctx.Response.WriteAsJsonAsync(known
                ? new Dictionary<String, Object> { ["errorCode"] = 0, ["serverURL"] = baseUrl }
                : new Dictionary<String, Object> { ["errorCode"] = -100 });
        }
        else if (path == BASE_PATH + "users3/login" && HttpMethods.IsPost(req.Method))
        {
            using var body = await JsonDocument.ParseAsync(req.Body);
            String field(String name) => body.RootElement.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            String coLoginId = field("coLoginId");
            var account = accounts.FirstOrDefault(a => a.password == field("password") && (coLoginId != null
                ? a.companyID == coLoginId && a.loginName == field("loginName")
                : a.email != null && a.email == field("email")));
            if (account == null)
            {
                ctx.Response.StatusCode = 401;
                return;
            }
            String session = Guid.NewGuid().ToString("N");
            sessions[session] = account;
            ctx.Response.Cookies.Append("SESSION", session, new CookieOptions { Path = "/" });
            await ctx.Response.WriteAsJsonAsync(new Dictionary<String, Object> { ["uuid"] = account.uuid });
        }
        else if (path == BASE_PATH + "users2/login/user" && HttpMethods.IsGet(req.Method))
        {
            if (!sessions.TryGetValue(req.Cookies["SESSION"] ?? "", out var account))
            {
                ctx.Response.StatusCode = 401;
                return;
            }
            await ctx.Response.WriteAsJsonAsync(new Dictionary<String, Object> {
                ["appAuthKey"] = account.appAuthKey, ["homeDir"] = baseUrl + "/dav/" + account.uuid });
        }
        else if (path.StartsWith("/dav/"))
        {
            await webdav(ctx, path.Substring("/dav/".Length));
        }
        else
        {
            ctx.Response.StatusCode = 404;
        }
    }

    private bool authorized(HttpRequest req, Account a)
    {
        String basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(a.uuid + ":" + a.password));
        return req.Headers.Authorization == basic && req.Headers["X-DM-AppAuthKey"] == a.appAuthKey;
    }

    private async Task webdav(HttpContext ctx, String davPath)
    {
        var req = ctx.Request;
        var res = ctx.Response;
        String uuid = davPath.Split('/')[0];
        var account = accounts.FirstOrDefault(a => a.uuid == uuid);
        if (account == null || !authorized(req, account))
        {
            res.StatusCode = 401;
            return;
        }
        String home = Path.Combine(dataDir, uuid);
        String target = Path.GetFullPath(Path.Combine(dataDir, davPath)).TrimEnd('/');
        if (target != home && !target.StartsWith(home + Path.DirectorySeparatorChar))
        {
            res.StatusCode = 403;
            return;
        }
        bool isDir = Directory.Exists(target);
        bool exists = isDir || File.Exists(target);
        bool parentExists = Directory.Exists(Path.GetDirectoryName(target));
        switch (req.Method)
        {
        case "MKCOL":
            res.StatusCode = exists ? 405 : !parentExists ? 409 : 201;
            if (res.StatusCode == 201)
            {
                Directory.CreateDirectory(target);
            }
            break;
        case "PUT":
            res.StatusCode = isDir ? 405 : !parentExists ? 409 : exists ? 204 : 201;
            if (!isDir && parentExists)
            {
                using var file = File.Create(target);
                await req.Body.CopyToAsync(file);
            }
            break;
        case "GET":
            if (!File.Exists(target))
            {
                res.StatusCode = 404;
                break;
            }
            await res.SendFileAsync(target);
            break;
        case "DELETE":
            res.StatusCode = exists ? 204 : 404;
            if (isDir)
            {
                Directory.Delete(target, true);
            }
            else if (exists)
            {
                File.Delete(target);
            }
            break;
        case "PROPFIND":
            if (!exists)
            {
                res.StatusCode = 404;
                break;
            }
            var entries = new List<String> { target };
            // Any Depth other than 0, including a missing header or infinity, lists the folder and
            // its direct entries only, whereas WebDAV takes infinity and a missing header on
            // PROPFIND to mean every descendant.
            if (isDir && req.Headers["Depth"] != "0")
            {
                entries.AddRange(Directory.GetFileSystemEntries(target).Order());
            }
            await multistatus(res, entries.Select(propfindResponse));
            break;
        case "PROPPATCH":
            if (!exists)
            {
                res.StatusCode = 404;
                break;
            }
            var update = await XDocument.LoadAsync(req.Body, LoadOptions.None, ctx.RequestAborted);
            var lastmodified = update.Descendants(DAV + "set").Descendants(DAV + "getlastmodified").FirstOrDefault();
            if (lastmodified != null)
            {
                var date = DateTime.Parse(lastmodified.Value, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                File.SetLastWriteTimeUtc(target, date);
            }
            // Every property named in the request, removals included, is reported with 200, though
            // only a set getlastmodified changes anything; a WebDAV server applies each set and
            // remove, or fails them all.
            await multistatus(res, new[] { new XElement(DAV + "response", href(target),
                new XElement(DAV + "propstat", new XElement(DAV + "prop", update.Descendants(DAV + "prop").Elements().Select(e => new XElement(e.Name))),
                    new XElement(DAV + "status", "HTTP/1.1 200 OK"))) });
            break;
        default:
            res.StatusCode = 405;
            break;
        }
    }

    private XElement href(String file)
    {
        var segments = Path.GetRelativePath(dataDir, file).Split(Path.DirectorySeparatorChar).Select(Uri.EscapeDataString);
        return new XElement(DAV + "href", "/dav/" + String.Join("/", segments));
    }

    /// <summary>
    /// The request body is ignored, so every PROPFIND gets these four properties whatever it asks
    /// for. Folders are marked by iscollection, not by DAV's resourcetype as a WebDAV server
    /// reports them.
    /// </summary>
    private XElement propfindResponse(String file)
    {
        bool isDir = Directory.Exists(file);
        return new XElement(DAV + "response", href(file),
            new XElement(DAV + "propstat",
                new XElement(DAV + "prop",
                    new XElement(DAV + "displayname", Path.GetFileName(file)),
                    new XElement(DAV + "getcontentlength", isDir ? 0 : new FileInfo(file).Length),
                    new XElement(DAV + "getlastmodified", File.GetLastWriteTimeUtc(file).ToString("R")),
                    new XElement(DAV + "iscollection", isDir ? 1 : 0)),
                new XElement(DAV + "status", "HTTP/1.1 200 OK")));
    }

    private static async Task multistatus(HttpResponse res, IEnumerable<XElement> responses)
    {
        res.StatusCode = 207;
        res.ContentType = "application/xml; charset=utf-8";
        await res.WriteAsync(new XElement(DAV + "multistatus", new XAttribute(XNamespace.Xmlns + "D", DAV.NamespaceName), responses).ToString());
    }
}
