/*
 * Hosts a WeChat QR login in a WPF window: once the window has loaded and privacy consent is
 * given, it POSTs to the server for a ticket. It then shows the server's scan page in WebView2, or
 * falls back to a QR PNG, and polls the ticket's status every two seconds. A token can arrive from
 * a login-ok message posted by the page, from a confirmed poll, or from FetchTokenAsync. Each path
 * ends in FinishAsync, which fills in a nickname, shows the success panel and closes with
 * DialogResult true. The shared _stopped flag ends a session: ShowError, FinishAsync and Closed
 * set it, and Retry clears it before starting over with a fresh ticket. _busy keeps StartAsync
 * from running twice at once.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace PDPSToolkit
{
    /// <summary>
    /// 微信扫码登录窗口 —— 内嵌 WebView2 加载服务器自带的扫码页。
    /// 项目只负责承载、轮询登录状态，并在登录成功后把 token 提供给调用方。
    ///
    /// Succeeded: true 表示已拿到有效 token。
    ///
    /// 没有 WebView2 运行时时自动退回到静态 PNG 二维码模式。
    /// </summary>
    public partial class LoginWindow : Window
    {
        private readonly string _server;
        private readonly string _machineCode;

        /// <summary>
        /// Session id returned by qr/create. It is appended to the PNG and status URLs, and Retry
        /// clears it so every reload creates a new session.
        /// </summary>
        private string _ticket;
        /// <summary>
        /// Can be filled by the page's login-ok message, by a confirmed poll or by FetchTokenAsync.
        /// FinishAsync refuses to succeed while it is empty.
        /// </summary>
        private string _token;
        private string _nickname;
        /// <summary>
        /// A new timer is created by each StartPoll, and StopPoll sets this back to null.
        /// </summary>
        private DispatcherTimer _pollTimer;
        /// <summary>
        /// Ticks counted since the last StartPoll; PollAsync compares it with 90 to decide expiry.
        /// </summary>
        private int    _polls;
        /// <summary>
        /// Re-entry guard for StartAsync, held across its awaits and released in its finally block.
        /// </summary>
        private bool   _busy;
        /// <summary>
        /// Set by ShowError, FinishAsync and Closed and cleared only by Retry. While it is true, poll
        /// ticks stop the timer and FinishAsync returns at once.
        /// </summary>
        private bool   _stopped;
        /// <summary>
        /// WebView2 environment, settings and handlers are set up once; later calls to
        /// TryShowEmbeddedAsync only navigate.
        /// </summary>
        private bool   _wvReady;
        /// <summary>
        /// Records that the chrome script and its NavigationCompleted handler were registered, so
        /// they are not added twice.
        /// </summary>
        private bool   _chromeHooked;
        private bool   _declinedPrivacy;

        /// <summary>登录成功并已拿到 token 后为 true。</summary>
        public bool Succeeded { get; private set; }

        /// <summary>用户拒绝了隐私条款时为 true。</summary>
        public bool DeclinedPrivacy
        {
            get { return _declinedPrivacy; }
        }

        /// <summary>登录得到的会话凭证。</summary>
        public string Token
        {
            get { return _token; }
        }

        /// <summary>登录用户的昵称。</summary>
        public string Nickname
        {
            get { return _nickname; }
        }

        /// <summary>
        /// WebView2 用户数据目录：%LocalAppData%\PDPSToolkit\WebView2。
        /// </summary>
        private static string WebView2DataDir
        {
            get
            {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(local, "PDPSToolkit", "WebView2");
            }
        }

        /// <summary>
        /// 是否尝试内嵌微信页（WebView2）。设环境变量 PDPSTOOLKIT_EMBEDDED_LOGIN=0 可强制走「二维码 + 微信扫一扫」兜底路径。
        ///
        /// 默认走内嵌网页（关闭 × 与拖动由页面脚本驱动，不占客户区）。个别 Win10 + 某些 WebView2 版本会把
        /// 内嵌路径里的窗口级脚本执行挂起（页面停在「加载中」），那台机器可设 PDPSTOOLKIT_EMBEDDED_LOGIN=0 兜底。
        /// </summary>
        private static bool EmbeddedEnabled
        {
            get
            {
                try
                {
                    // Only "0" or a case-insensitive "false" disables the embedded page. An unset
                    // variable, any other value, or a failure reading it leaves embedded mode on.
                    string env = Environment.GetEnvironmentVariable("PDPSTOOLKIT_EMBEDDED_LOGIN");
                    if (env == "0" || string.Equals(env, "false", StringComparison.OrdinalIgnoreCase))
                        return false;
                }
                catch { }
                return true;
            }
        }

        public LoginWindow(string server, string machineCode)
        {
            InitializeComponent();
            _server      = (server ?? "").TrimEnd('/');
            _machineCode = machineCode ?? "";
            LoadAppIcon();

            // StartAsync waits for Loaded so the consent dialog can use this window as owner and
            // the named controls already exist.
            Loaded += async (s, e) => await StartAsync();
            // Ends the session and stops the timer, so a StartPoll still pending at close stops at
            // its first tick instead of polling after the window is gone.
            Closed += (s, e) => { _stopped = true; StopPoll(); };
        }

        /// <summary>
        /// 从主程序相同的内嵌资源里加载图标，取像素最宽的一帧赋给 Window.Icon。
        /// 优先 PDPS_net.ico，其次 favicon.ico。
        /// </summary>
        private void LoadAppIcon()
        {
            try
            {
                // Manifest resource names carry the default namespace prefix, hence "PDPSToolkit."
                // before each file name.
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                Stream? icoStream =
                    asm.GetManifestResourceStream("PDPSToolkit.PDPS_net.ico")
                    ?? asm.GetManifestResourceStream("PDPSToolkit.favicon.ico");
                if (icoStream == null)
                {
                    Log("未找到内嵌图标资源");
                    return;
                }
                using (icoStream)
                {
                    // OnLoad decodes every frame immediately, so the frames stay usable after the
                    // using block disposes the stream.
                    var decoder = new IconBitmapDecoder(icoStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    if (decoder.Frames.Count == 0) return;
                    // Keeps the frame with the largest pixel width: with frames of 16, 32 and 256
                    // pixels, the 256 frame becomes the icon.
                    var largest = decoder.Frames[0];
                    foreach (var frame in decoder.Frames)
                    {
                        if (frame.PixelWidth > largest.PixelWidth) largest = frame;
                    }
                    try { Icon = largest; } catch { /* 某些桌面环境下首次赋值会报错，第二次通常成功 */ }
                    Icon = largest;
                }
            }
            catch (Exception ex)
            {
                // Any failure here is only logged; the window still opens with the default icon.
                Log("加载应用图标失败：" + ex.Message);
            }
        }

        private async Task StartAsync()
        {
            if (_busy) return;

            // 用户不同意隐私条款或直接关闭就不申请登录、也不创建 ticket——Succeeded 保持 false。
            if (!PrivacyPolicy.EnsureConsent(this))
            {
                // Lets the caller tell a refusal apart from a failed login, since Succeeded stays
                // false in both cases.
                _declinedPrivacy = true;
                Close();
                return;
            }

            if (_busy) return;   // 确认对话框之后再查一次，防止重入
            _busy = true;
            try
            {
                // An empty server address ends the session at once through ShowError, before any
                // request is sent.
                if (string.IsNullOrEmpty(_server))
                {
                    ShowError("未配置订阅服务器地址。");
                    return;
                }

                string? loginPage = null;
                // Each request gets its own client with a 15-second timeout. A timeout or network
                // error throws into the outer catch and is shown as a load failure.
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                {
                    var resp = await http.PostAsync(
                        _server + "/api/v1/auth/qr/create",
                        new StringContent("{}", Encoding.UTF8, "application/json"));
                    var text = await resp.Content.ReadAsStringAsync();
                    if (!resp.IsSuccessStatusCode)
                    {
                        // Shows the numeric status code and at most the first 120 characters of
                        // the response body.
                        ShowError("登录服务返回 " + (int)resp.StatusCode + "。\n" + Truncate(text, 120));
                        return;
                    }
                    using (var doc = JsonDocument.Parse(text))
                    {
                        // A missing ticket leaves null and triggers the error below. A missing
                        // login_page only forces the PNG fallback.
                        _ticket = doc.RootElement.TryGetProperty("ticket", out var tk) ? tk.GetString() : null;
                        if (doc.RootElement.TryGetProperty("login_page", out var lp)) loginPage = lp.GetString();
                    }
                }

                if (string.IsNullOrEmpty(_ticket))
                {
                    ShowError("登录会话创建失败，请稍后重试。");
                    return;
                }

                // Embedded mode needs both the environment switch and a login_page from the
                // server. If TryShowEmbeddedAsync returns false, control falls through to the PNG
                // path.
                bool embedded = EmbeddedEnabled && !string.IsNullOrEmpty(loginPage);
                if (embedded)
                    embedded = await TryShowEmbeddedAsync(loginPage!);
                if (embedded)
                {
                    txtFoot.Text = "请用手机微信「扫一扫」上方二维码，并在手机上点击「允许」";
                    // Polling also runs in embedded mode, so a confirmed login is noticed even if
                    // the page never posts login-ok.
                    StartPoll();
                    return;
                }

                // WebView2 不可用 / 被禁用 —— 回退到二维码静态图 + 微信扫一扫
                await ShowPngAsync();
            }
            catch (Exception ex)
            {
                ShowError("加载失败：" + ex.Message);
            }
            finally
            {
                // Runs on every exit, including the early returns after ShowError, so Retry can
                // start again.
                _busy = false;
            }
        }

        /// <summary>
        /// 尝试把服务器扫码页塞进 WebView2。
        /// 成功返回 true（隐藏二维码图、WebView2 占满窗口）；任一步失败就返回 false，让调用方回退到 PNG 模式。
        /// </summary>
        private async Task<bool> TryShowEmbeddedAsync(string loginPage)
        {
            try
            {
                if (!_wvReady)
                {
                    // The user data folder lives under LocalAppData, so WebView2 cookies and cache
                    // go to a per-user folder rather than beside the executable.
                    var env = await CoreWebView2Environment.CreateAsync(
                        browserExecutableFolder: null,
                        userDataFolder: WebView2DataDir,
                        options: null);
                    // Throws when the WebView2 runtime is unavailable; the catch below turns that
                    // into a false result and the PNG fallback.
                    await wv.EnsureCoreWebView2Async(env);
                    // 扫码页可能请求权限（如摄像头）—— 默认会被拒绝，这里自动放行
                    wv.CoreWebView2.PermissionRequested += (s, e) =>
                    {
                        try { e.State = CoreWebView2PermissionState.Allow; } catch { }
                    };
                    // 精简壳子：关掉右键菜单 / 开发者工具 / 状态栏 / 缩放控件
                    var ws = wv.CoreWebView2.Settings;
                    ws.AreDefaultContextMenusEnabled = false;
                    ws.AreDevToolsEnabled           = false;
                    ws.IsStatusBarEnabled            = false;
                    ws.IsZoomControlEnabled          = false;
                    // 监听页面发来的 ✕ / 拖动 / 登录成功 消息
                    wv.CoreWebView2.WebMessageReceived += OnWebMessage;
                    // 登录页里没有关闭按钮、无边框窗口也拖不动，启动时注入关闭键 + 空白处拖动脚本。
                    if (!_chromeHooked)
                    {
                        try
                        {
                            // A script added this way runs at the creation of every new document,
                            // before the page's own scripts.
                            await wv.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(WebChromeScript);
                            // 每次导航完成后再注一次，依靠脚本里对 __hostClose 节点的检查避免重复添加
                            wv.CoreWebView2.NavigationCompleted += async (s2, e2) =>
                            {
                                try { await wv.CoreWebView2.ExecuteScriptAsync(WebChromeScript); }
                                catch { }
                            };
                            // Set only after both registrations succeed. A failure is logged, and
                            // the page still loads without the injected ✕ and drag support.
                            _chromeHooked = true;
                        }
                        catch (Exception ex2)
                        {
                            Log("注入关闭/拖动脚本失败：" + ex2.Message);
                        }
                    }
                    // Marked ready even if the chrome script failed, so setup is never repeated on
                    // later retries.
                    _wvReady = true;
                }

                // Navigates on every call. After a retry the view was first sent to about:blank by
                // btnRetry_Click.
                wv.CoreWebView2.Navigate(loginPage);
                // WebView2 撑满客户区
                wv.HorizontalAlignment = HorizontalAlignment.Stretch;
                wv.VerticalAlignment   = VerticalAlignment.Stretch;
                // NaN clears any fixed size so the Stretch alignments above can fill the client
                // area.
                wv.Width  = double.NaN;
                wv.Height = double.NaN;
                // 注入样式隐藏滚动条
                try
                {
                    // The style is injected at once when head or documentElement exists, and again
                    // on DOMContentLoaded in case the document was not ready yet.
                    await wv.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                        "(function(){" +
                        "  var css = 'html,body{overflow:hidden !important;}' +" +
                        "            '::-webkit-scrollbar{width:0 !important;height:0 !important;display:none !important;}' +" +
                        "            '*{scrollbar-width:none !important;-ms-overflow-style:none !important;}';" +
                        "  function inject(){ try{" +
                        "    var s=document.createElement('style'); s.type='text/css';" +
                        " s.appendChild(document.createTextNode(css));" +
                        "    (document.head||document.documentElement).appendChild(s);" +
                        "  }catch(e){} }" +
                        "  if(document.head||document.documentElement){inject();}" +
                        "  document.addEventListener('DOMContentLoaded',inject);" +
                        "})();");
                }
                catch (Exception exCss) { Log("注入滚动条样式失败：" + exCss.Message); }
                wv.Visibility = Visibility.Visible;
                UpdateCloseOverlay();

                // grdQr holds both the QR image and the web view; here only the web view stays
                // visible inside it.
                imgQr.Visibility     = Visibility.Collapsed;
                txtQrTip.Visibility  = Visibility.Collapsed;
                pnlLoading.Visibility = Visibility.Collapsed;
                grdQr.Visibility     = Visibility.Visible;
                return true;
            }
            catch (Exception ex)
            {
                Log("内嵌登录不可用，回退二维码模式：" + ex.Message);
                // Hides a partly initialised view so the PNG mode that follows is not covered by
                // it.
                try { wv.Visibility = Visibility.Collapsed; } catch { }
                return false;
            }
        }

        /// <summary>嵌入页可见时隐藏原生关闭按钮（由页面脚本提供 ✕），否则显示。</summary>
        private void UpdateCloseOverlay()
        {
            try
            {
                // The native close button is hidden only while both the grid and the web view are
                // visible. In PNG, error and success states it stays visible.
                bool embeddedUp = grdQr.Visibility == Visibility.Visible
                               && wv.Visibility == Visibility.Visible;
                btnCloseTop.Visibility = embeddedUp ? Visibility.Collapsed : Visibility.Visible;
            }
            catch { }
        }

        /// <summary>处理登录页 JS 发来的 login-ok / host-close / host-drag 消息。</summary>
        private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string? json;
            // Throws when the message was not posted as a string; such messages are ignored.
            try { json = e.TryGetWebMessageAsString(); }
            catch { return; }
            if (string.IsNullOrEmpty(json)) return;

            try
            {
                // Malformed JSON throws and is dropped by the catch below.
                using var doc = JsonDocument.Parse(json!);
                var type = doc.RootElement.TryGetProperty("type", out var tEl) ? tEl.GetString() : null;
                // 页面上的关闭 ✕
                if (type == "host-close") { Close(); return; }
                // 页面按了鼠标左键空白处：主线程上拖动窗口
                if (type == "host-drag")
                {
                    try
                    {
                        // Queues DragMove on the UI thread at Input priority, after this handler
                        // returns. DragMove throws if the left button is already up, and that is
                        // swallowed.
                        Dispatcher.BeginInvoke(() => { try { DragMove(); } catch { } },
                                               DispatcherPriority.Input);
                    }
                    catch { }
                    return;
                }
                // Any message type other than the three known ones is ignored.
                if (type != "login-ok") return;

                // 把昵称/token 顺手收下来，避免轮询再跑一趟
                if (doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
                {
                    if (data.TryGetProperty("nickname", out var nn) && !string.IsNullOrEmpty(nn.GetString()))
                        _nickname = nn.GetString();
                    if (data.TryGetProperty("token", out var tk) && !string.IsNullOrEmpty(tk.GetString()))
                        _token = tk.GetString();
                }
            }
            catch { return; }

            // 去主线程做收尾，不阻塞 WebView2 的消息回调。
            Dispatcher.InvokeAsync(async () =>
            {
                // A token carried by the message finishes immediately; otherwise the token is
                // fetched from the status endpoint first.
                if (!string.IsNullOrEmpty(_token))
                    await FinishAsync();
                else
                    await FetchTokenAsync();
            });
        }

        private async Task ShowPngAsync()
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                // The t parameter carries the current ticks, so each load requests a distinct URL
                // rather than a cached image.
                bmp.UriSource   = new Uri(_server + "/api/v1/auth/qr.png?ticket=" + _ticket + "&t=" + DateTime.Now.Ticks);
                bmp.EndInit();
                imgQr.Source  = bmp;
                imgQr.Visibility     = Visibility.Visible;
                wv.Visibility        = Visibility.Collapsed;
                txtQrTip.Visibility  = Visibility.Visible;
                pnlLoading.Visibility = Visibility.Collapsed;
                grdQr.Visibility     = Visibility.Visible;
                txtFoot.Text = "请用手机微信「扫一扫」上方二维码";
            }
            catch (Exception ex)
            {
                ShowError("二维码加载失败：" + ex.Message);
                return;
            }
            // Reached only when building the image source did not throw; the ShowError path above
            // returns before polling starts.
            StartPoll();
        }

        private void StartPoll()
        {
            // Stops any earlier timer first, so at most one poll timer runs at a time.
            StopPoll();
            _polls = 0;
            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _pollTimer.Tick += async (s, e) => await PollAsync();
            _pollTimer.Start();
        }

        private void StopPoll()
        {
            try
            {
                _pollTimer?.Stop();
                _pollTimer = null;
            }
            catch { }
        }

        private async Task PollAsync()
        {
            // Once the session has ended or succeeded, a late tick only shuts the timer down.
            if (_stopped || Succeeded) { StopPoll(); return; }
            if (string.IsNullOrEmpty(_ticket)) return;
            // Pre-increment lets ticks 1 to 90 query the server; the 91st tick, about 180 seconds
            // in at 2 seconds each, declares the code expired.
            if (++_polls > 90)   // ~3 分钟
            {
                StopPoll();
                ShowError("二维码已过期，请点击「重新加载」。");
                return;
            }

            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                {
                    var text = await http.GetStringAsync(_server + "/api/v1/auth/status?ticket=" + _ticket);
                    using (var doc = JsonDocument.Parse(text))
                    {
                        // A missing status reads as "". Any status other than confirmed or expired
                        // leaves the timer running for the next tick.
                        var status = doc.RootElement.TryGetProperty("status", out var st) ? st.GetString() : "";
                        if (status == "confirmed")
                        {
                            StopPoll();
                            // The token may be absent from a confirmed reply; FinishAsync then
                            // shows the missing-credential error.
                            if (doc.RootElement.TryGetProperty("token", out var tk))
                                _token = tk.GetString();
                            await FinishAsync();
                        }
                        else if (status == "expired")
                        {
                            StopPoll();
                            ShowError("二维码已过期，请点击「重新加载」。");
                        }
                    }
                }
            }
            catch { /* 网络抖动忽略，下次再轮 */ }
        }

        /// <summary>
        /// 页面已报告登录成功但没带 token 时，向服务器查询登录状态取出 token 再做收尾。
        /// </summary>
        private async Task FetchTokenAsync()
        {
            // Without a ticket the server cannot be queried, so the session is finished with
            // whatever token is already held.
            if (string.IsNullOrEmpty(_ticket)) { await FinishAsync(); return; }
            // At most four attempts. The loop also stops as soon as _token is non-empty.
            for (int i = 0; i < 4 && string.IsNullOrEmpty(_token); i++)
            {
                try
                {
                    using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                    {
                        var text = await http.GetStringAsync(_server + "/api/v1/auth/status?ticket=" + _ticket);
                        using (var doc = JsonDocument.Parse(text))
                        {
                            var status = doc.RootElement.TryGetProperty("status", out var st) ? st.GetString() : "";
                            if (status == "confirmed" && doc.RootElement.TryGetProperty("token", out var tk))
                            {
                                _token = tk.GetString();
                                break;
                            }
                            // Pending or expired means no token will come from this call, so
                            // retrying stops and FinishAsync reports the missing token.
                            if (status == "expired" || status == "pending") break;
                        }
                    }
                }
                catch { }
                // Reached after an exception or an unrecognised status: a 300 ms pause, so four
                // failed attempts add about 1.2 seconds plus request time.
                await Task.Delay(300);
            }
            await FinishAsync();
        }

        private async Task FinishAsync()
        {
            // Acts as a once-only latch. A login-ok message and a confirmed poll can both arrive,
            // and only the first caller finishes.
            if (_stopped) return;
            _stopped = true;
            StopPoll();

            // A missing token turns into an error screen, and ShowError keeps _stopped set.
            if (string.IsNullOrEmpty(_token))
            {
                ShowError("登录已完成，但未取到会话凭证。请重新加载再试。");
                return;
            }

            // 还没有昵称时向服务器查询账号信息
            if (string.IsNullOrEmpty(_nickname))
            {
                try
                {
                    using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) })
                    {
                        var text = await http.GetStringAsync(
                            _server + "/api/v1/account/status?token=" + Uri.EscapeDataString(_token));
                        using (var doc = JsonDocument.Parse(text))
                        {
                            if (doc.RootElement.TryGetProperty("user", out var user)
                                && user.ValueKind == JsonValueKind.Object)
                            {
                                if (user.TryGetProperty("nickname", out var nn)
                                    && !string.IsNullOrEmpty(nn.GetString()))
                                    _nickname = nn.GetString();
                                else if (user.TryGetProperty("openid", out var open)
                                         && !string.IsNullOrEmpty(open.GetString()))
                                {
                                    var s = open.GetString();
                                    // Falls back to the openid's last six characters: "abcdefghij"
                                    // gives "微信用户_efghij", and a shorter openid is used whole.
                                    _nickname = "微信用户_" + (s.Length >= 6 ? s.Substring(s.Length - 6) : s);
                                }
                            }
                        }
                    }
                }
                catch { }
            }
            // Used when the account lookup failed or returned neither nickname nor openid.
            if (string.IsNullOrEmpty(_nickname)) _nickname = "微信用户";
            Succeeded = true;
            ShowOk(_nickname);
            // Holds the success panel on screen for 1.1 seconds before the window closes.
            await Task.Delay(1100);
            // 等待期间若点了「重新加载」（_stopped 已被重置），就不再关闭窗口
            if (!_stopped) return;
            // Setting DialogResult throws unless the window was shown with ShowDialog; that is
            // swallowed so Close still runs.
            try { DialogResult = true; } catch { }
            try { Close(); } catch { }
        }

        private void ShowOk(string name)
        {
            pnlLoading.Visibility = Visibility.Collapsed;
            pnlErr.Visibility     = Visibility.Collapsed;
            grdQr.Visibility      = Visibility.Collapsed;
            pnlOk.Visibility      = Visibility.Visible;
            txtOkName.Text        = name;
            txtOkSub.Text         = "已登录，正在返回…";
            txtFoot.Text          = "订阅将跟随该微信账号，换设备登录即可恢复";
            UpdateCloseOverlay();
        }

        private void ShowError(string msg)
        {
            // Ending the session here makes later poll ticks and FinishAsync do nothing until
            // Retry clears the flag.
            _stopped = true;
            StopPoll();
            pnlLoading.Visibility = Visibility.Collapsed;
            grdQr.Visibility      = Visibility.Collapsed;
            pnlOk.Visibility      = Visibility.Collapsed;
            pnlErr.Visibility     = Visibility.Visible;
            txtErr.Text           = msg ?? "未知错误";
            txtFoot.Text          = "如反复失败，请检查网络或联系客服";
            UpdateCloseOverlay();
        }

        private async void btnRetry_Click(object sender, RoutedEventArgs e)
        {
            // 重置一次状态再加载
            _stopped = false;
            // Clearing the ticket and token forces StartAsync to create a fresh session rather
            // than reuse the old one.
            _token = null; _ticket = null; _polls = 0;
            pnlErr.Visibility = Visibility.Collapsed;
            pnlOk.Visibility  = Visibility.Collapsed;
            grdQr.Visibility  = Visibility.Collapsed;
            pnlLoading.Visibility = Visibility.Visible;
            // 先切到空白页再重新加载
            try { wv.CoreWebView2?.Navigate("about:blank"); } catch { }
            // Runs the whole start sequence again, including the consent check and the choice
            // between embedded and PNG mode.
            await StartAsync();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            StopPoll();
            // The dialog result mirrors Succeeded. The setter throws when the window is not modal,
            // so that is swallowed before closing.
            try { DialogResult = Succeeded; } catch { }
            Close();
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left mouse button is down, so other buttons are ignored
            // silently.
            try { DragMove(); } catch { }
        }

        /// <summary>
        /// Example: a 130-character body with n = 120 becomes its first 120 characters plus "…".
        /// Null or empty input gives "".
        /// </summary>
        private static string Truncate(string? s, int n)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Length <= n ? s : s.Substring(0, n) + "…";
        }

        // ===== 登录页里没有的「关闭 / 拖动」壳子能力（按嵌入网页时 JS 驱动） =====
        //
        // 启动或每次导航后注入这段脚本：
        //   - 页面上加一个 ✕，点击发 host-close（原生层 Close）
        //   - 按住非按钮 / 非链接 / 非输入框的区域 → host-drag（原生层 DragMove）
        //   - Esc 也关
        //
        // 页面里已有 __hostClose 节点时不再重复添加。
        private const string WebChromeScript =
            "(function(){" +
            "  function post(m){ try{ window.chrome.webview.postMessage(JSON.stringify(m)); }catch(e){} }" +
            "  function chrome(){" +
            "    if(!document.body || document.getElementById('__hostClose')) return;" +
            "    var host=document.querySelector('.card')||document.body;" +
            "    try{ if(host!==document.body) host.style.position='relative'; }catch(e){}" +
            "    var b=document.createElement('div'); b.id='__hostClose'; b.textContent='✕'; b.title='关闭';" +
            "    b.style.cssText='position:absolute;top:8px;right:10px;width:26px;height:26px;line-height:24px;text-align:center;" +
            "      border-radius:13px;cursor:pointer;color:#8892a0;font-size:14px;background:#F4F6F9;" +
            "      border:1px solid #E4E9F0;z-index:2147483647;font-family:Microsoft YaHei,sans-serif;user-select:none;';" +
            "    b.onmouseenter=function(){ b.style.background='#FFECEC'; b.style.color='#E5484D'; };" +
            "    b.onmouseleave=function(){ b.style.background='#F4F6F9'; b.style.color='#8892a0'; };" +
            "    b.onclick=function(){ post({type:'host-close'}); };" +
            "    host.appendChild(b);" +
            "  }" +
            "  document.addEventListener('keydown', function(ev){ if(ev.key==='Escape') post({type:'host-close'}); });" +
            "  document.addEventListener('mousedown', function(ev){" +
            "    if(ev.button!==0) return;" +
            "    var el=ev.target, tag=(el&&el.tagName)?el.tagName.toLowerCase():'';" +
            "    if(tag==='button'||tag==='a'||tag==='input'||tag==='iframe'||tag==='select') return;" +
            "    if(el&&el.id==='__hostClose') return;" +
            "    post({type:'host-drag'});" +
            "  });" +
            "  if(document.body) chrome(); else document.addEventListener('DOMContentLoaded',chrome);" +
            "})();";

        /// <summary>
        /// Appends a millisecond-timestamped line to a log file in the temp folder. Write failures
        /// are swallowed so logging cannot interrupt login.
        /// </summary>
        private static void Log(string msg)
        {
            try
            {
                File.AppendAllText(
                    Path.Combine(Path.GetTempPath(), "PDPSToolkit_login.log"),
                    DateTime.Now.ToString("HH:mm:ss.fff") + "  " + msg + Environment.NewLine);
            }
            catch { /* 日志只是辅助排查，不能让它影响登录 */ }
        }
    }
}
