// iCenter 宿主平台的替身（stand-in）：不重建宿主平台，只为本模块提供它调用的接口——
// token 校验与应用登记（菜单、枚举、权限）、登录与权限、用户中心（家长）、机构、设置、字段名称，
// 以及微信支付的下单、查询和一个模拟付款页（付款后调用应用的通知地址）。
// 固定数据取自 data.json；登记的应用、会话、保存的设置和支付订单只存于内存。
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var data = JsonNode.Parse(File.ReadAllText(Path.Combine(builder.Environment.ContentRootPath, "data.json"))).AsObject();
var wkey = (string)data["wkey"];
var token = (string)data["token"];
var accounts = data["accounts"].AsArray();
var apps = new ConcurrentDictionary<string, JsonObject>();    // 应用代码 → 登记内容
var sessions = new ConcurrentDictionary<string, string>();    // session → 账号 sid
var orders = new ConcurrentDictionary<string, JsonObject>();  // 商户订单号 → 微信支付订单
var http = new HttpClient();

IResult Ok(object value) => Results.Json(new { success = true, message = "", data = value });
IResult Fail(string message) => Results.Json(new { success = false, message });
IResult Page(string title, string body) => Results.Content("<html><head><meta charset=\"UTF-8\"/><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"/><title>" + title + "</title></head><body style=\"font-family:sans-serif;padding:1rem;\"><h2>" + title + "</h2>" + body + "</body></html>", "text/html; charset=utf-8");
string Html(object s) => WebUtility.HtmlEncode(s?.ToString() ?? "");
long Unix(DateTime time) => new DateTimeOffset(time).ToUnixTimeSeconds();
JsonNode Account(string sid) => accounts.FirstOrDefault(a => (string)a["sid"] == sid);
async Task<JsonObject> ReadJson(HttpRequest request) => JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync())?.AsObject() ?? new JsonObject();
string AppUrl() => apps.Values.Select(a => "http://" + (string)a["host"]).FirstOrDefault() ?? "/";

// 除 check 外的接口都要求正确的 token
app.Use(async (context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/api") && context.Request.Path != "/api/check" && context.Request.Headers["token"] != token)
    {
        await Fail("Token参数配置错误，请重新配置或注册").ExecuteAsync(context);
        return;
    }
    await next();
});

// token 校验：已登记的应用返回 install 与有效期
app.MapGet("/api/check", (HttpRequest request, string app) =>
{
    string t = request.Headers["token"];
    if (string.IsNullOrEmpty(t)) return Fail("Token参数未配置，请先配置或注册");
    if (t != token) return Fail("Token参数配置错误，请重新配置或注册");
    var installed = apps.TryGetValue(app ?? "", out var enrolled);
    return Results.Json(new { success = true, message = installed ? "install" : "", data = new { wkey, register = installed ? (long)enrolled["time"] + 365L * 86400 : 0 } });
});
// 应用登记：保存查询参数与正文（menus、enums、auths）
app.MapPost("/api/app/enroll", async (HttpRequest request) =>
{
    var body = await ReadJson(request);
    foreach (var kv in request.Query) body[kv.Key] = kv.Value.ToString();
    body["time"] = Unix(DateTime.Now);
    apps[(string)body["app"] ?? ""] = body;
    return Ok("");
});
app.MapGet("/api/apphost", (string app) => Ok(apps.TryGetValue(app ?? "", out var a) ? "http://" + (string)a["host"] : ""));
app.MapGet("/api/label", (string key) => Ok(data["labels"][key ?? ""]?.ToString()));
app.MapGet("/api/setting", (string key) => Ok(data["settings"][key ?? ""]?.ToString()));
app.MapPost("/api/setting", (string key, string value) => { data["settings"][key ?? ""] = value; return Ok(value); });
app.MapGet("/api/organ", (string id) => data["organs"].AsArray().FirstOrDefault(o => (string)o["id"] == id) is JsonNode o ? Ok(o) : Fail("机构不存在"));
app.MapGet("/api/enum", (string parent, string key) => Ok(apps.Values.SelectMany(a => a["enums"]?.AsArray() ?? new JsonArray())
    .Where(e => key != null ? (string)e["key"] == key : ((string)e["key"]).StartsWith(parent + "-")).ToArray()));
app.MapGet("/api/account", (string sid) => Account(sid) is JsonNode a ? Ok(new { sid, name = (string)a["name"] }) : Fail("账号不存在"));
app.MapGet("/api/user", (string field, string value) => accounts.FirstOrDefault(a => a[field ?? ""]?.ToString() == value) is JsonNode a ? Ok(new { sid = (string)a["sid"], mobile = (string)a["mobile"] }) : Fail("用户不存在"));
app.MapGet("/api/session", (string session) => sessions.TryGetValue(session ?? "", out var sid) && Account(sid) is JsonNode a ? Ok(a) : Fail("登录已失效"));

// 微信消息推送：按手机号找到用户中心的家长（替身不真正发送消息）
app.MapPost("/api/wx/push", async (HttpRequest request) =>
{
    var message = await ReadJson(request);
    var mobiles = message["mobiles"]?.AsArray().Select(m => (string)m).ToArray() ?? new string[0];
    var users = accounts.Where(a => a["parent"] != null && mobiles.Contains((string)a["mobile"])).ToArray();
    if (users.Length == 0) return Fail("家长暂未绑定微信，推送失败");
    return Results.Json(new { success = true, message = "已推送给" + users.Length + "位家长", data = "" });
});

// 首页：登记的应用及其菜单
app.MapGet("/", () => Page("iCenter（替身）", "<p>体系KEY：" + Html(wkey) + "</p>" + string.Concat(apps.Values.Select(a =>
    "<h3>" + Html(a["name"]) + "</h3><ul>" + string.Concat((a["menus"]?.AsArray() ?? new JsonArray()).Select(m =>
        "<li><a href=\"http://" + Html(a["host"]) + Html(m["link"]) + "\">" + Html(m["name"]) + "</a></li>")) + "</ul><p>权限：</p><ul>"
        + string.Concat((a["auths"]?.AsArray() ?? new JsonArray()).Select(t => "<li>" + Html(t["name"]) + "（" + Html(t["code"]) + "）</li>")) + "</ul>"))));
// 登录（管理账号）与用户中心（家长）：选择账号后带 session 返回 back
IResult SignInPage(string title, bool parent, string back) => Page(title, "<ul>" + string.Concat(accounts.Where(a => (a["parent"] != null) == parent).Select(a =>
    "<li><a href=\"/login/" + Html(a["sid"]) + "?back=" + Uri.EscapeDataString(back ?? "") + "\">" + Html(a["name"]) + "</a></li>")) + "</ul>");
app.MapGet("/login", (string back) => SignInPage("登录", false, back));
app.MapGet("/ucenter", (string back) => SignInPage("用户中心登录", true, back));
app.MapGet("/login/{sid}", (string sid, string back) =>
{
    if (Account(sid) == null) return Results.NotFound();
    var session = Guid.NewGuid().ToString("N");
    sessions[session] = sid;
    var url = string.IsNullOrEmpty(back) || back == "clear" ? (Account(sid)["parent"] != null ? AppUrl() + "/wx" : "/") : back;
    return Results.Redirect(url + (url.Contains('?') ? "&" : "?") + "session=" + session);
});

// 微信支付：下单（扫码 / JSAPI）、查询、模拟付款页
async Task<IResult> NewOrder(HttpRequest request, string type)
{
    var order = await ReadJson(request);
    var payid = (string)order["payid"] ?? "";
    if (string.IsNullOrEmpty(payid) || (double?)order["amount"] <= 0) return Fail("订单号或金额无效");
    if (!orders.TryGetValue(payid, out var old) || old["transaction_id"] == null)
    {
        order["type"] = type;
        order["total_fee"] = (int)Math.Round((double)order["amount"] * 100);
        orders[payid] = order;
    }
    var payurl = request.Scheme + "://" + request.Host + "/wxpay?payid=" + Uri.EscapeDataString(payid);
    return type == "NATIVE" ? Ok(new { code_url = payurl }) : Ok(new { package = "prepay_id=" + payid, payurl });
}
app.MapPost("/api/wxpay/native", (HttpRequest request) => NewOrder(request, "NATIVE"));
app.MapPost("/api/wxpay/jsapi", (HttpRequest request) => NewOrder(request, "JSAPI"));
app.MapGet("/api/wxpay/query", (string payid) => !orders.TryGetValue(payid ?? "", out var o) ? Fail("订单不存在")
    : o["transaction_id"] == null ? Fail("订单未支付")
    : Ok(new { transaction_id = (string)o["transaction_id"], PayTime = (long)o["paytime"], total_fee = (int)o["total_fee"], openid = (string)o["payer"] }));
app.MapGet("/wxpay", (string payid) => !orders.TryGetValue(payid ?? "", out var o) ? Page("微信支付", "订单不存在")
    : Page("微信支付", "<p>" + Html(o["body"]) + "</p><p>金额：" + ((int)o["total_fee"] / 100.0).ToString("F2") + " 元</p>" + (o["transaction_id"] != null ? "<p>订单已支付</p>"
        : "<form method=\"post\"><input type=\"hidden\" name=\"payid\" value=\"" + Html(payid) + "\"/><button type=\"submit\">确认支付</button></form>")));
app.MapPost("/wxpay", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (!orders.TryGetValue(form["payid"].ToString(), out var o)) return Page("微信支付", "订单不存在");
    if (o["transaction_id"] == null)
    {
        o["transaction_id"] = "42" + DateTime.Now.ToString("yyyyMMddHHmmssfff");
        o["paytime"] = Unix(DateTime.Now);
        o["payer"] = (string)o["openid"] ?? "o" + Guid.NewGuid().ToString("N").Substring(0, 16);
    }
    var notice = "";
    try { notice = await (await http.PostAsync((string)o["notify"], new StringContent("<xml></xml>"))).Content.ReadAsStringAsync(); }
    catch (Exception ex) { notice = ex.Message; }
    return Page("微信支付", "<p>支付成功</p><p>通知结果：" + Html(notice.Contains("SUCCESS") ? "SUCCESS" : notice) + "</p>");
});

app.Run();
