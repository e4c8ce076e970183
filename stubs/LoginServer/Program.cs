// 登录服务器的替身（stand-in）：代替厂商的微信扫码登录服务，只在本机 127.0.0.1 上跑，供登录窗口联调。
// 不连微信：/login 页上的「允许」按钮代替手机上的「扫一扫 → 允许」。
// 用法：dotnet run --project stubs/LoginServer -- 5080
using System.Collections.Concurrent;
using System.Security.Cryptography;
using QRCoder;

// Runs a QR login flow entirely in memory. Creating a login issues a random ticket, and the PNG
// endpoint encodes that ticket's login-page URL. The page's Allow button posts to /stub/confirm,
// which mints a token and account once per ticket. Status polling then returns that token, which
// the account endpoint looks up. All state lives in two concurrent dictionaries and is lost when
// the process exits.
int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
string baseUrl = "http://127.0.0.1:" + port;

var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls(baseUrl);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

// ticket → 确认后得到的 token（未确认时为 null）；token → 账号
var tickets  = new ConcurrentDictionary<string, string?>();
var accounts = new ConcurrentDictionary<string, (string Nickname, string OpenId)>();
string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
string LoginPage(string ticket) => baseUrl + "/login?ticket=" + ticket;

app.MapPost("/api/v1/auth/qr/create", () =>
{
    string ticket = NewId();
    tickets[ticket] = null;
    Console.WriteLine("登录页（扫码替身）：" + LoginPage(ticket));
    return Results.Json(new { ticket, login_page = LoginPage(ticket) });
});

app.MapGet("/api/v1/auth/qr.png", (string ticket) =>
{
    using var data = new QRCodeGenerator().CreateQrCode(LoginPage(ticket), QRCodeGenerator.ECCLevel.M);
    return Results.File(new PngByteQRCode(data).GetGraphic(8), "image/png");
});

app.MapGet("/api/v1/auth/status", (string ticket) =>
{
    if (!tickets.TryGetValue(ticket, out var token)) return Results.Json(new { status = "expired" });
    if (token == null) return Results.Json(new { status = "pending" });
    return Results.Json(new { status = "confirmed", token });
});

app.MapGet("/api/v1/account/status", (string token) =>
{
    if (!accounts.TryGetValue(token, out var account))
        return Results.Json(new { error = "invalid token" }, statusCode: 401);
    var user = new Dictionary<string, string> { ["openid"] = account.OpenId };
    if (account.Nickname != "") user["nickname"] = account.Nickname;
    return Results.Json(new { user });
});

// 替身专用：代替手机上的「允许」，确认 ticket 并发放 token
app.MapPost("/stub/confirm", (ConfirmRequest req) =>
{
    if (!tickets.TryGetValue(req.Ticket, out var token))
        return Results.Json(new { error = "unknown ticket" }, statusCode: 404);
    if (token == null)
    {
        token = NewId();
        accounts[token] = ((req.Nickname ?? "").Trim(), "stub_" + NewId());
        tickets[req.Ticket] = token;
    }
    return Results.Json(new { token, nickname = accounts[token].Nickname });
});

app.MapGet("/login", () => Results.Content(LoginHtml, "text/html; charset=utf-8"));

Console.WriteLine("登录服务器替身已启动：" + baseUrl);
app.Run();

record ConfirmRequest(string Ticket, string? Nickname);

partial class Program
{
    const string LoginHtml = """
        <!DOCTYPE html>
        <html lang="zh-CN">
        <head><meta charset="utf-8"><title>微信登录（替身）</title>
        <style>
          body { margin: 0; font-family: "Microsoft YaHei", sans-serif; background: #F4F6F9; }
          .card { margin: 60px auto; width: 300px; padding: 28px; background: #fff; border-radius: 12px; text-align: center; }
          input { width: 90%; padding: 8px; margin: 16px 0; }
          button { width: 120px; height: 34px; background: #2BA471; color: #fff; border: 0; border-radius: 6px; }
        </style></head>
        <body>
          <div class="card">
            <h3>登录服务器替身</h3>
            <p>代替手机微信「扫一扫」后的确认页</p>
            <input id="nickname" placeholder="昵称（可留空）">
            <button id="allow">允许</button>
            <p id="msg"></p>
          </div>
          <script>
            var ticket = new URLSearchParams(location.search).get('ticket');
            document.getElementById('allow').onclick = async function () {
              var resp = await fetch('/stub/confirm', { method: 'POST', headers: { 'Content-Type': 'application/json' },
                body: JSON.stringify({ ticket: ticket, nickname: document.getElementById('nickname').value }) });
              var data = await resp.json();
              if (!resp.ok) { document.getElementById('msg').textContent = '确认失败：' + data.error; return; }
              document.getElementById('msg').textContent = '已允许登录';
              if (window.chrome && window.chrome.webview)
                window.chrome.webview.postMessage(JSON.stringify({ type: 'login-ok', data: { nickname: data.nickname, token: data.token } }));
            };
          </script>
        </body>
        </html>
        """;
}
