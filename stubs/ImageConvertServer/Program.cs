// Stand-in for the ImageConvert app's server, the API that User.cs calls at User.MainUrl (".../Imageconvert/").
// It keeps accounts, device logins and sessions, prints each verification code here instead of sending an SMS,
// stores uploads (served back at the URL it returns) and keeps feedback. It is a sign-in and billing stand-in
// that sells nothing: order requests are refused, every pay check answers unpaid, and its config has dis 1.
// Start: dotnet run --project stubs/ImageConvertServer -- --urls http://127.0.0.1:5080 [--data DIR]
// (default address http://127.0.0.1:5080; without --data the state lives in a fresh temp folder).
// The app reaches it through the "mainUrl" key of its settings: http://127.0.0.1:5080/Imageconvert/
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.StaticFiles;

var builder = WebApplication.CreateBuilder(args);
if (builder.Configuration["urls"] == null)
{
    builder.WebHost.UseUrls("http://127.0.0.1:5080");
}
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var jsonOpts = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, WriteIndented = true };
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping);
var app = builder.Build();

string dataDir = builder.Configuration["data"] ?? Directory.CreateTempSubdirectory("ImageConvertServer").FullName;
string statePath = Path.Combine(dataDir, "state.json");
string uploadDir = Path.Combine(dataDir, "uploads");
Directory.CreateDirectory(uploadDir);
var st = File.Exists(statePath) ? JsonSerializer.Deserialize<State>(File.ReadAllText(statePath)) : new State();
st.Cfg ??= JsonNode.Parse("""
    {"newVer": 0, "newMsgs": "", "dis": 1, "wx": 1, "jgs": [
        {"idx": 1, "str1": "包月VIP ￥18", "str2": "每天只用￥0.6"},
        {"idx": 2, "str1": "永久VIP ￥68", "str2": "一次购买，永久使用"}]}
    """).AsObject();
var codes = new Dictionary<string, string>();      // phone -> last verification code sent
var changeFrom = new Dictionary<string, string>(); // session user -> account whose old phone was verified
Console.WriteLine("ImageConvertServer data: " + dataDir);

var api = app.MapGroup("/Imageconvert");
api.MapGet("/Index/mainUrl", (HttpRequest r) => new { status = 1, main = $"{r.Scheme}://{r.Host}/Imageconvert/" });
api.MapGet("/Index/appCfg", () => { lock (st) { return new { status = 1, cfg = st.Cfg }; } });

Post("/Account/deviceLogin", false, (a, me) =>
{
    string did = Str(a, "deviceId");
    if (did == "")
    {
        return new { status = 0, msg = "缺少设备标识" };
    }
    if (!st.Devices.TryGetValue(did, out var uid) || !st.Accounts.TryGetValue(uid, out var u) || u.Mobile != "")
    {
        u = NewAccount();
        st.Devices[did] = u.UserId;
    }
    Console.WriteLine($"login device {did} -> user {u.UserId} ({Di(a)})");
    return LoginOk(u);
});
Post("/Account/loginPhone", false, (a, me) =>
{
    string pno = Str(a, "pno"), did = Str(a, "deviceId");
    var u = ByPhone(pno);
    if (u == null)
    {
        return new { status = 0, msg = "手机号未注册" };
    }
    if (a["cd"] != null)
    {
        if (!CodeOk(pno, Str(a, "cd")))
        {
            return new { status = -2, msg = "验证码错误" };
        }
        u.Devices.Add(did);
    }
    else if (!u.Devices.Contains(did) && me != u) // a known device, or already signed in as this account
    {
        return new { status = 2, msg = "新设备需要验证码" };
    }
    Console.WriteLine($"login phone {pno} on device {did} -> user {u.UserId}");
    return LoginOk(u);
});
Post("/Account/createAccount", false, (a, me) =>
{
    string pno = Str(a, "pno");
    if (!CodeOk(pno, Str(a, "cd")))
    {
        return new { status = 0, msg = "验证码错误" };
    }
    if (ByPhone(pno) != null)
    {
        return new { status = -1, msg = "手机号已注册" };
    }
    var u = NewAccount();
    u.Mobile = pno;
    u.Devices.Add(Str(a, "deviceId"));
    Console.WriteLine($"account created for {pno} -> user {u.UserId}");
    return LoginOk(u);
});
Post("/User/verify", false, (a, me) =>
{
    string pno = Str(a, "pno");
    if (a["csf"]?.GetValue<bool>() == true && ByPhone(pno) == null)
    {
        return new { status = 0, msg = "手机号未注册" };
    }
    codes[pno] = Random.Shared.Next(100000, 1000000).ToString();
    Console.WriteLine($"SMS to {pno}: verification code {codes[pno]}");
    return new { status = 1, msg = "" };
});
Post("/User/checkPhoneNo", false, (a, me) =>
    ByPhone(Str(a, "pno")) == null ? new { status = 1, msg = "" } : new { status = 0, msg = "此手机号已绑定帐号" });
Post("/User/changePhoneNo", true, (a, me) =>
{
    string pno = Str(a, "pno");
    if (!CodeOk(pno, Str(a, "cd")))
    {
        return new { status = 0, msg = "验证码错误" };
    }
    if (Str(a, "step") == "0")
    {
        var old = ByPhone(pno);
        if (old == null)
        {
            return new { status = 0, msg = "手机号未注册" };
        }
        changeFrom[me.UserId] = old.UserId;
        return new { status = 1, msg = "" };
    }
    if (ByPhone(pno) != null)
    {
        return new { status = 0, msg = "此手机号已绑定帐号" };
    }
    if (!changeFrom.Remove(me.UserId, out var fromId) || !st.Accounts.TryGetValue(fromId, out var u))
    {
        return new { status = 0, msg = "请先验证原手机号" };
    }
    Console.WriteLine($"user {u.UserId} phone {u.Mobile} -> {pno}");
    u.Mobile = pno;
    u.Devices.Add(Str(a, "did"));
    return new { status = 1, msg = "" };
});
Post("/User/bindMobile", true, (a, me) =>
{
    string pno = Str(a, "pno");
    if (!CodeOk(pno, Str(a, "cd")))
    {
        return new { status = 0, msg = "验证码错误" };
    }
    if (me.Mobile != "")
    {
        return new { status = -1, msg = "已绑定过其他手机号" };
    }
    if (ByPhone(pno) != null)
    {
        return new { status = -2, msg = "此手机号已绑定帐号" };
    }
    me.Mobile = pno;
    me.Devices.Add(Str(a, "did"));
    Console.WriteLine($"user {me.UserId} bound to {pno}");
    return new { status = 1, msg = "" };
});
Post("/User/changeInfo", true, (a, me) =>
{
    string key = Str(a, "argName");
    switch (key)
    {
        case "nickName": me.NickName = Str(a, key); break;
        case "avatarUrl": me.AvatarUrl = Str(a, key); break;
        case "gander": me.Gander = a[key].GetValue<int>(); break;
        default: return new { status = 0, msg = "不能修改 " + key };
    }
    return new { status = 1, msg = "" };
});
Post("/User/vipInfo", true, (a, me) => new { status = 1, vipInfo = VipInfo(me) });
Post("/User/delAccount", true, (a, me) =>
{
    st.Accounts.Remove(me.UserId);
    foreach (var k in st.Sessions.Where(s => s.Value == me.UserId).Select(s => s.Key).ToList())
    {
        st.Sessions.Remove(k);
    }
    Console.WriteLine($"user {me.UserId} deleted");
    return new { status = 1, msg = "" };
});
Post("/User/suggest", true, (a, me) =>
{
    a["userId"] = me.UserId;
    a["time"] = Now();
    st.Feedback.Add(a);
    Console.WriteLine("feedback: " + a.ToJsonString(jsonOpts));
    return new { status = 1, msg = "" };
});
Post("/User/wxOrderInfo", true, (a, me) => Refuse("order", a, me));
Post("/User/aliOrderInfo", true, (a, me) => Refuse("order", a, me));
Post("/User/payCheck", true, (a, me) => Refuse("pay check", a, me));

api.MapPost("/User/uploadFile", async (HttpRequest r) =>
{
    var file = r.HasFormContentType ? (await r.ReadFormAsync()).Files["file"] : null;
    if (Me(r) == null || file == null)
    {
        return Results.Json(new { status = 0, msg = "未登录或没有文件" });
    }
    string name = Guid.NewGuid().ToString("N") + Path.GetExtension(file.FileName);
    using (var fs = File.Create(Path.Combine(uploadDir, name)))
    {
        await file.CopyToAsync(fs);
    }
    string url = $"{r.Scheme}://{r.Host}/Imageconvert/uploads/{name}";
    Console.WriteLine("upload: " + url);
    return Results.Json(new { status = 1, urls = new[] { url } });
});
api.MapGet("/uploads/{name}", (string name) =>
{
    string path = Path.Combine(uploadDir, Path.GetFileName(name));
    new FileExtensionContentTypeProvider().TryGetContentType(path, out var type);
    return File.Exists(path) ? Results.File(path, type ?? "application/octet-stream") : Results.NotFound();
});

app.Run();

// Every JSON call: the body is JSON sent as text; the answer is always HTTP 200 with a "status" field, as User.cs reads.
void Post(string path, bool needSession, Func<JsonObject, Account, object> handle)
{
    api.MapPost(path, async (HttpRequest r) =>
    {
        string body = await new StreamReader(r.Body).ReadToEndAsync();
        var a = body.Trim() == "" ? new JsonObject() : JsonNode.Parse(body).AsObject();
        lock (st)
        {
            var me = Me(r);
            if (needSession && me == null)
            {
                return Results.Json(new { status = -9, msg = "未登录" });
            }
            var res = handle(a, me);
            File.WriteAllText(statePath, JsonSerializer.Serialize(st, jsonOpts));
            return Results.Json(res);
        }
    });
}

Account Me(HttpRequest r)
{
    string id = r.Headers["X-MB-Id"], skey = r.Headers["X-MB-Skey"];
    return skey != null && st.Sessions.TryGetValue(skey, out var uid) && uid == id && st.Accounts.TryGetValue(uid, out var u) ? u : null;
}

object LoginOk(Account u)
{
    string skey = Guid.NewGuid().ToString("N");
    st.Sessions[skey] = u.UserId;
    var userInfo = new { userId = u.UserId, nickName = u.NickName, gander = u.Gander, avatarUrl = u.AvatarUrl, mobile = u.Mobile };
    return new { status = 1, userInfo, vipInfo = VipInfo(u), session = new { id = u.UserId, skey } };
}

object VipInfo(Account u)
{
    var left = DateTime.TryParse(u.OutTime, out var t) && t > DateTime.Now ? (int)Math.Ceiling((t - DateTime.Now).TotalDays) : 0;
    return new { vip_exp = left, out_time = u.OutTime, cur_time = Now() };
}

object Refuse(string what, JsonObject a, Account me)
{
    Console.WriteLine($"{what} refused for user {me.UserId}: {a.ToJsonString()}");
    return new { status = 0, msg = "未支付：此服务器不出售任何商品" };
}

Account NewAccount()
{
    var u = new Account { UserId = (st.NextId++).ToString() };
    u.NickName = u.UserId;
    st.Accounts[u.UserId] = u;
    return u;
}

Account ByPhone(string pno) => pno == "" ? null : st.Accounts.Values.FirstOrDefault(u => u.Mobile == pno);
bool CodeOk(string pno, string cd) => cd != "" && codes.TryGetValue(pno, out var c) && c == cd;
string Str(JsonObject a, string key) => a[key]?.ToString() ?? "";
string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
string Di(JsonObject a)
{
    try { return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(Str(a, "di"))); }
    catch (FormatException) { return Str(a, "di"); }
}

class State
{
    public JsonObject Cfg { get; set; }
    public int NextId { get; set; } = 10001;
    public Dictionary<string, Account> Accounts { get; set; } = new();
    public Dictionary<string, string> Devices { get; set; } = new();  // device id -> its guest account
    public Dictionary<string, string> Sessions { get; set; } = new(); // skey -> user id
    public List<JsonObject> Feedback { get; set; } = new();
}

class Account
{
    public string UserId { get; set; }
    public string NickName { get; set; }
    public int Gander { get; set; }
    public string AvatarUrl { get; set; } = "header.jpg";
    public string Mobile { get; set; } = "";
    public string OutTime { get; set; } = "1970-01-01 00:00:00"; // VIP end; nothing here ever moves it
    public HashSet<string> Devices { get; set; } = new();          // devices trusted for phone login
}
