// Stand-in for the cloud API that the app's API/Cloud.cs talks to: the endpoints under
// /cloud/webapp_mobile/api/, answered from the in-memory Store (State/). Listens on 127.0.0.1, port from
// QUADARIO_CLOUD_PORT (default 5080) unless --urls is given; the seed file is --seed, QUADARIO_CLOUD_SEED,
// or seed.json beside the program. Tests start it in-process with Build(...) and StartAsync().
using System.Text;
using CloudServer.State;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudServer;

public static class Program
{
    public const string ApiPath = "/cloud/webapp_mobile/api/";
    const string SessionCookie = "qr_session";

    public static void Main(string[] args) => Build(args).Run();

    /// <summary>The server with its routes; a store may be given, else one is loaded from the seed file.</summary>
    public static WebApplication Build(string[] args, Store store = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls($"http://127.0.0.1:{Environment.GetEnvironmentVariable("QUADARIO_CLOUD_PORT") ?? "5080"}");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        store ??= Store.Load(builder.Configuration["seed"] ?? Environment.GetEnvironmentVariable("QUADARIO_CLOUD_SEED")
            ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
        builder.Services.AddSingleton(store);
        var app = builder.Build();
        MapRoutes(app, store);
        return app;
    }

    public static Store StoreOf(WebApplication app) => app.Services.GetRequiredService<Store>();

    /// <summary>One request's inputs: the caller (null when anonymous), form, query and route values.</summary>
    sealed class Call(HttpContext http, Store store, User user, IFormCollection form)
    {
        public HttpContext Http => http;
        public Store S => store;
        public User U => user;
        public IFormCollection Form => form;
        public string F(string key) => form != null && form.TryGetValue(key, out var v) ? v.ToString() : null;
        public string Q(string key) => http.Request.Query.TryGetValue(key, out var v) ? v.ToString() : null;
        public string Need(string key) => F(key) ?? Q(key) ?? throw new ApiException(400, "bad_request", key + " missing");
        public string R(string key) => (string)http.Request.RouteValues[key];
        public int Site => int.Parse(R("site"));
        public int Int(string key) => int.TryParse(Need(key), out var i) ? i : throw new ApiException(400, "bad_request", key + " must be a number");
        public Dictionary<string, string> Fields => form?.ToDictionary(p => p.Key, p => p.Value.ToString()) ?? new();
        public string BaseUrl => $"{http.Request.Scheme}://{http.Request.Host}{http.Request.PathBase}{ApiPath}";
    }

    static async Task<IResult> Run(HttpContext http, Store store, Func<Call, JToken> handler, bool anonymous)
    {
        var form = http.Request.HasFormContentType ? await http.Request.ReadFormAsync() : null;
        int status = 200;
        JToken body;
        lock (store.Sync)
        {
            try
            {
                var user = store.SessionUser(http.Request.Cookies[SessionCookie]);
                if (user == null && !anonymous)
                    throw new ApiException(401, "unauthorized", "Not logged in, or the session has expired");
                body = handler(new Call(http, store, user, form));
            }
            catch (Exception e) when (e is ApiException or JsonException or FormatException or InvalidCastException or ArgumentException)
            {
                var api = e as ApiException ?? new ApiException(400, "bad_request", e.Message);
                status = api.Http;
                body = new JObject { ["ErrorCode"] = api.Code, ["ErrorMessage"] = api.Message };
            }
        }
        Console.WriteLine($"cloud: {http.Request.Method} {http.Request.Path}{http.Request.QueryString} -> {status}");
        return Results.Content(body.ToString(Formatting.None), "application/json", Encoding.UTF8, status);
    }

    static void MapRoutes(WebApplication app, Store store)
    {
        var api = app.MapGroup(ApiPath.TrimEnd('/'));
        void Map(string method, string pattern, Func<Call, JToken> handler, bool anonymous = false) =>
            api.MapMethods(pattern, new[] { method }, (Func<HttpContext, Task<IResult>>)(http => Run(http, store, handler, anonymous)));

        // Sessions and accounts
        Map("POST", "login", c =>
        {
            var u = c.S.Login(c.F("u"), c.F("p")) ?? throw new ApiException(401, "login_failed", "Wrong user name or password");
            c.Http.Response.Cookies.Append(SessionCookie, c.S.StartSession(u), new CookieOptions { HttpOnly = true, Path = "/" });
            var reply = c.S.UserJson(u);
            reply["Status"] = "login_ok";
            return reply;
        }, anonymous: true);
        Map("POST", "createaccount", c => c.S.CreateAccount(c.F("u"), c.F("e"), c.F("s"), c.F("p"), c.F("locale")), anonymous: true);
        Map("POST", "forgotpassword", c => c.S.ForgotPassword(c.Need("e")), anonymous: true);
        Map("POST", "resetpassword", c => c.S.ResetPassword(c.Need("t"), c.Need("p")), anonymous: true);
        Map("POST", "pushtoken", c => c.S.SetPushToken(c.U, c.F("deviceid"), c.F("token"), c.F("os"), c.F("os_version"), c.F("app_version"), c.F("version")));
        Map("PUT", "self", c => c.S.UpdateSelf(c.U, c.F("e"), c.F("s"), c.F("locale")));
        Map("DELETE", "self", c => c.S.DeleteSelf(c.U, c.F("password")));
        Map("POST", "changepassword", c => c.S.ChangePassword(c.U, c.F("p")));
        Map("POST", "configuser", c => c.S.ConfigureUser(c.U, c.Need("username"), c.F("email"), c.F("sms"), c.F("rights_list"), c.F("site_list")));

        // Sites
        Map("GET", "site", c => c.S.UserSites(c.U));
        Map("GET", "customersites", c => c.S.CustomerSites(c.U));
        Map("POST", "newsite", c => c.S.CreateSite(c.U, c.F("name"), c.F("description"), c.F("location")));
        Map("GET", "site/{site:int}", c => c.S.GetSite(c.U, c.Site));
        Map("GET", "site/{site:int}/status", c => c.S.GetSiteStatus(c.U, c.Site));
        Map("POST", "site/{site:int}/config", c => c.S.ConfigSite(c.U, c.Site, c.Fields));
        Map("POST", "site/{site:int}/delsite", c => c.S.DeleteSite(c.U, c.Site));
        Map("POST", "site/{site:int}/drawing/{drawing:int}/image", c =>
        {
            var file = c.Form?.Files["image"] ?? throw new ApiException(400, "bad_request", "image missing");
            using var buffer = new MemoryStream();
            file.CopyTo(buffer);
            return c.S.UploadDrawingImage(c.U, c.Site, int.Parse(c.R("drawing")), buffer.ToArray(), file.ContentType, file.FileName, c.BaseUrl);
        });
        Map("DELETE", "site/{site:int}/drawing/{drawing:int}/image", c => c.S.DeleteDrawingImage(c.U, c.Site, int.Parse(c.R("drawing"))));
        Map("GET", "siteusers", c => c.S.SiteUsers(c.U, c.Int("siteid")));
        Map("POST", "site/{site:int}/configsiteuser", c => c.S.ConfigSiteUser(c.U, c.Site, c.Need("user"), c.F("guestaccess")));
        Map("POST", "site/{site:int}/delsiteusers", c => c.S.DeleteSiteUsers(c.U, c.Site, c.Need("user_list")));
        Map("GET", "site/{site:int}/sharesite", c => c.S.ShareSite(c.U, c.Site, c.Need("expiredate")));
        Map("POST", "site/{site:int}/sendcode", c => c.S.SendCode(c.U, c.Site, c.Need("email")));
        Map("GET", "requestcode", c => c.S.SiteFromCode(c.U, c.Need("code")));
        Map("POST", "usecode", c => c.S.UseCode(c.U, c.Need("code")));

        // Addresses
        Map("GET", "site/{site:int}/address", c => c.S.GetAddresses(c.U, c.Site, c.Q("address"), c.Q("from_last_change")));
        Map("POST", "site/{site:int}/addaddress", c => c.S.AddAddresses(c.U, c.Site, c.Need("address_list")));
        Map("POST", "site/{site:int}/deladdress", c => c.S.DeleteAddresses(c.U, c.Site, c.Need("address_list")));
        Map("POST", "site/{site:int}/addresses/sync", c => c.S.SyncAddresses(c.U, c.Site, c.Need("address_list")));
        Map("POST", "exportaddress", c => c.S.ExportAddresses(c.U, c.Need("address_list"), c.F("Email")));
        Map("GET", "scannedmac", c => c.S.ScannedMac(c.U, c.Need("address")));
        Map("GET", "site/{site:int}/address/{address}/files", c => c.S.AddressFiles(c.U, c.Site, c.R("address"), c.BaseUrl));
        Map("POST", "site/{site:int}/address/{address}/control/{command}", c => c.S.Control(c.U, c.Site, c.R("address"), c.R("command"), c.F("var")));
        Map("POST", "site/{site:int}/address/{address}/config", c => c.S.ConfigAddress(c.U, c.Site, c.R("address"), c.Fields));
        Map("POST", "site/{site:int}/address/{address}/configadrdrawing", c => c.S.ConfigAddressDrawing(c.U, c.Site, c.R("address"), c.Int("drawing")));

        // Stats and logs
        Map("GET", "site/{site:int}/stats", c => c.S.AddressStats(c.U, c.Site, c.Need("address"), c.Need("type"), c.Q("datefrom"), c.Q("dateto")));
        Map("GET", "site/{site:int}/sitestats", c => c.S.SiteStats(c.U, c.Site, c.Q("datefrom"), c.Q("dateto")));
        Map("GET", "site/{site:int}/logs", c => c.S.Logs(c.U, c.Site, c.Q("n") is string n ? c.Int("n") : 500, c.Q("o") is string ? c.Int("o") : 0));

        // Alarm actions and receivers
        Map("GET", "site/{site:int}/actions", c => c.S.Actions(c.U, c.Site));
        Map("GET", "site/{site:int}/receivers", c => c.S.Receivers(c.U, c.Site));
        Map("POST", "site/{site:int}/addaction", c => c.S.UpsertAction(c.U, c.Site, c.F("action_id"), c.F("address"), c.F("trigger_list"), c.F("receiver_list")));
        Map("POST", "site/{site:int}/addreceiver", c => c.S.UpsertReceiver(c.U, c.Site, c.F("receiver_id"), c.F("sms_list"), c.F("email_list"), c.F("user_list")));
        Map("POST", "site/{site:int}/delaction", c => c.S.DeleteAction(c.U, c.Site, c.Need("action_id")));
        Map("POST", "site/{site:int}/delreceiver", c => c.S.DeleteReceiver(c.U, c.Site, c.Need("receiver_id")));

        // Customers
        Map("GET", "alarmcentrals", c => c.S.AlarmCentralList());
        Map("GET", "customer", c => c.S.GetCustomers(c.U));
        Map("POST", "customer", c => c.S.CreateCustomer(c.U, c.F("name"), c.F("custom_id")));
        Map("GET", "customer/{id:int}", c => c.S.GetCustomer(c.U, int.Parse(c.R("id"))));
        Map("POST", "customer/{id:int}", c => c.S.EditCustomer(c.U, int.Parse(c.R("id")), c.Fields));
        Map("GET", "customer/{id:int}/site", c => c.S.CustomerSiteList(c.U, int.Parse(c.R("id"))));
        Map("POST", "customer/{id:int}/site", c => c.S.CreateCustomerSite(c.U, int.Parse(c.R("id")), c.F("name")));
        Map("GET", "customer/{id:int}/user", c => c.S.CustomerUsers(c.U, int.Parse(c.R("id"))));
        Map("POST", "customer/{id:int}/user", c => c.S.CreateCustomerUser(c.U, int.Parse(c.R("id")), c.Need("email")));

        // What the links in replies point at: drawing images and address files.
        api.MapGet("images/{site:int}/{drawing:int}/{name}", (int site, int drawing) =>
        {
            lock (store.Sync)
                return store.Image(site, drawing) is DrawingImage i ? Results.Bytes(i.Bytes, i.ContentType) : Results.NotFound();
        });
        api.MapGet("files/{site:int}/{address}/{name}", (int site, string address, string name) =>
        {
            lock (store.Sync)
                return store.File(site, address, name) is AddressFile f ? Results.Text(f.Content, "text/plain", Encoding.UTF8) : Results.NotFound();
        });
        api.MapFallback((Func<HttpContext, Task<IResult>>)(http =>
            Run(http, store, c => throw new ApiException(404, "not_found", $"No endpoint {http.Request.Method} {http.Request.Path}"), true)));
    }
}
