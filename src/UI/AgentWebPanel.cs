/*
 * Hosts the agent web page in an Eto WebView inside Rhino and answers the page's requests with
 * native work. Messages from the page arrive as JSON, either through MessageReceived or through
 * cancelled etobridge: navigations. OnBridgeMessage routes them by method name, and answers go
 * back through Reply and SafeExecute as calls to window.__rhinoAgentReply. After each load, a
 * probe checks for window.__rhinoAgentInit. If it is present, an init payload carrying the session
 * token and a per-panel nonce is pushed; if it is absent, a local fallback page with retry and
 * open-in-browser buttons replaces the document. The shared _life object tags pushes with a page
 * generation so work aimed at a superseded document is dropped, and Interlocked flags cap
 * concurrent tools, pickers and cache fetches. WebView2 features (DevTools off, a virtual host
 * over the image cache folder, navigation events) are reached only by reflection on the control
 * behind the Eto WebView.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Eto.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using RhinoAIRender.Agent;
using RhinoAIRender.Agent.Cad;

namespace RhinoAIRender.UI
{
    /// <summary>
    /// Hosts the agent web UI in an Eto WebView and bridges its messages to native
    /// sign-in, image handling and tool execution.
    /// </summary>
    public class AgentWebPanel : Panel
    {
        /// <summary>
        /// Stays null if the WebView constructor throws, which is why every later use null-checks
        /// it or reads it into a local first.
        /// </summary>
        private WebView _web;
        /// <summary>
        /// One executor per tool source. executeTool chooses among them by the message's source
        /// key, and each is created once with the panel and reused for every call.
        /// </summary>
        private readonly NativeToolExecutor _executor = new NativeToolExecutor();
        private readonly ScriptToolExecutor _scriptExecutor = new ScriptToolExecutor();
        private readonly OperationLedger _ledger = new OperationLedger();
        private readonly GrasshopperExecutor _gh = new GrasshopperExecutor();
        private readonly McpToolExecutor _mcp = new McpToolExecutor();
        private readonly CSharpToolExecutor _csharp = new CSharpToolExecutor();
        private readonly ViewportCaptureExecutor _capture = new ViewportCaptureExecutor();
        private readonly ImportToolExecutor _import = new ImportToolExecutor();
        private readonly McNeelToolExecutor _mcneel = new McNeelToolExecutor();
        private readonly CadToolExecutor _cad = new CadToolExecutor();
        /// <summary>
        /// Started after each init delivery in OnProbeResult and stopped in Shutdown and Dispose;
        /// its callback pushes selection JSON to window.__rhinoSelection.
        /// </summary>
        private readonly SelectionWatcher _selWatcher = new SelectionWatcher();
        // Only one real tool executes at a time.
        private int _toolInFlight;
        /// <summary>
        /// Either 0 or 1. It is claimed with CompareExchange by both pickImages and pickCadFile, so
        /// image and CAD pickers share one slot, and each exit path of those handlers sets it back
        /// to 0.
        /// </summary>
        private int _pickerInFlight;
        /// <summary>
        /// Number of cacheImage downloads currently running. It is incremented before the limit
        /// check and decremented in a finally block once the download settles.
        /// </summary>
        private int _cacheFetchInFlight;
        /// <summary>
        /// With four fetches running, a fifth request raises the count to 5, sees 5 &gt; 4,
        /// decrements back to 4 and gets an immediate failure reply instead of waiting.
        /// </summary>
        private const int MaxConcurrentCacheFetches = 4;
        /// <summary>
        /// Caps how many URLs one localImages request resolves; OnBridgeMessage also uses it as the
        /// size at which the seen-id set is emptied.
        /// </summary>
        private const int MaxLocalImageBatch = 512;
        /// <summary>
        /// 32 hex digits from a fresh Guid for each panel instance. It is sent to the page as
        /// panelKey in the init payload and compared with the nonce field of privileged bridge
        /// messages.
        /// </summary>
        private readonly string _bridgeNonce = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Sent to the page as bridgeVersion in the init payload.
        /// </summary>
        private const int BridgeVersion = 9;
        /// <summary>
        /// Message ids already dispatched, guarded by _seenLock because messages arrive through
        /// more than one event path.
        /// </summary>
        private readonly HashSet<string> _seenIds = new HashSet<string>();
        private readonly object _seenLock = new object();
        /// <summary>
        /// Shared page-generation and navigation state. Every push, probe result and fallback
        /// decision consults it, and Shutdown and Dispose close it.
        /// </summary>
        private readonly PanelLifecycle _life = new PanelLifecycle();
        /// <summary>
        /// Assigned in the constructor before the WebView is created, so it exists even when
        /// WebView creation fails.
        /// </summary>
        private readonly WebViewFullscreenHost _fullscreen;
        /// <summary>
        /// True while the local fallback page is loaded. It stops probes and load-failure handling
        /// from acting on that page, and NavigateToAgentUi clears it.
        /// </summary>
        private bool _showingFallback;
        /// <summary>
        /// Set when navigating to the agent URL and cleared when the probe reports Ready or the
        /// fallback is shown. A failed NavigationCompleted triggers the fallback only while this is
        /// set.
        /// </summary>
        private bool _awaitingUiNavigation;

        /// <summary>
        /// Builds the fullscreen host, then the WebView and its handlers, and navigates last. An
        /// exception anywhere in the WebView part leaves a text placeholder as Content instead of
        /// propagating into Rhino.
        /// </summary>
        public AgentWebPanel()
        {
            // Paint the panel background immediately so docking does not flash white
            // while the page loads.
            BackgroundColor = Eto.Drawing.Color.FromArgb(14, 14, 17);

            // The fullscreen host receives the environment switch, the shared lifecycle, a control
            // resolver and a push delegate. The delegate goes through SafeExecute, so its scripts
            // get the same generation and stillWanted checks as every other push.
            _fullscreen = new WebViewFullscreenHost(
                HostFullscreenSwitch.Resolve(ReadEnvironment("DESIGNTOOLBOX_HOST_FULLSCREEN")),
                _life,
                ResolveWebView2Control,
                (string script, int generation, Func<bool> stillWanted) => SafeExecute(script, generation, stillWanted),
                line => PerfLog.Note(line),
                // Verbose host-window diagnostics are only written when PerfLog is verbose.
                line =>
                {
                    if (PerfLog.Verbose) PerfLog.Note(line);
                });

            try
            {
                _web = new WebView();
                // Both hooks are tried before the first load, when the WebView2 core may not exist
                // yet. OnCoreWebView2Ready and DocumentLoaded retry whatever did not take.
                TryDisableDevTools();
                TryHookNavigationCompleted();

                _web.DocumentLoaded += (s, e) =>
                {
                    // Each load retries any reflection setup that failed before; the flags turn
                    // these calls into no-ops once they have succeeded.
                    if (!_devToolsOff) ApplyDevToolsOff(ResolveWebView2Control(), true);
                    if (!_cacheHostMapped) TryMapCacheHost(ResolveWebView2Control());
                    if (!_navHooked) TryHookNavigationCompleted();
                    if (_navHooked && !_navStartHooked) TryHookNavigationStarting();
                    if (!_fullscreen.IsHooked) _fullscreen.TryHook(ResolveWebView2Control());
                    // The fallback page never defines the init function, so probing it would only
                    // classify it as a failed load again.
                    if (_showingFallback) return;
                    // Captured at load time so the later probe result and init delivery can be
                    // matched to this exact document.
                    var loadedUri = _web?.Url;
                    // One probe per navigation.
                    if (!_life.TryClaimLoad(out var probeGen)) return;
                    Task<string> probeTask = null;
                    // The probe script yields 'ok' or 'no'. If starting it throws or gives no
                    // task, null goes straight to OnProbeResult on this thread.
                    try { probeTask = _web?.ExecuteScriptAsync("return (typeof window.__rhinoAgentInit === 'function') ? 'ok' : 'no';"); }
                    catch { probeTask = null; }
                    if (probeTask == null) { OnProbeResult(null, loadedUri, probeGen); return; }
                    RunInitProbe(probeTask, loadedUri, probeGen);
                };
                // One of two delivery paths into OnBridgeMessage; the other is the etobridge:
                // scheme handled in DocumentLoading.
                _web.MessageReceived += (s, e) => OnBridgeMessage(e.Message);
                _web.DocumentLoading += (s, e) =>
                {
                    // Custom schemes are cancelled and handled natively. An http(s) URL that fails
                    // IsTrustedUri opens in the system browser instead, and any other URL loads
                    // normally.
                    var uri = e.Uri;
                    if (uri == null) return;
                    if (string.Equals(uri.Scheme, "etobridge", StringComparison.OrdinalIgnoreCase))
                    {
                        e.Cancel = true;
                        // Strips the scheme prefix and unescapes the rest; for example,
                        // etobridge:%7B%22id%22%3A%221%22%7D yields {"id":"1"}.
                        var json = uri.OriginalString.Substring("etobridge:".Length);
                        OnBridgeMessage(Uri.UnescapeDataString(json));
                        return;
                    }
                    if (string.Equals(uri.Scheme, "etoretry", StringComparison.OrdinalIgnoreCase))
                    {
                        e.Cancel = true;
                        // Posted to the UI thread rather than run inside the navigation handler,
                        // and skipped if _life no longer allows pushes, for instance after
                        // Shutdown.
                        Application.Instance.AsyncInvoke(() =>
                        {
                            try { if (_life.CanPush) NavigateToAgentUi(); } catch { }
                        });
                        return;
                    }
                    if (string.Equals(uri.Scheme, "etoopen", StringComparison.OrdinalIgnoreCase))
                    {
                        e.Cancel = true;
                        // Opens Config.AgentUiUrl itself, not the clicked URL, through shell
                        // execution so the default browser handles it.
                        try { Process.Start(new ProcessStartInfo(Config.AgentUiUrl) { UseShellExecute = true }); }
                        catch (Exception ex) { RhinoApp.WriteLine($"[DesignToolbox] open in browser failed: {ex.Message}"); }
                        return;
                    }
                    if (string.Equals(uri.Scheme, "http", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase))
                    {
                        // An off-origin http(s) navigation is cancelled and handed to the shell,
                        // so no other web origin is displayed inside the panel.
                        if (!IsTrustedUri(uri))
                        {
                            e.Cancel = true;
                            try { Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true }); }
                            catch { }
                            return;
                        }
                    }
                    // Without navigation id pairing, a main-frame load starts a new navigation here.
                    if (e.IsMainFrame && !_life.NavigationIdPairingEnabled)
                        _life.BeginNavigation(null);
                    // Every main-frame load asks the fullscreen host to reconcile, because its
                    // state depends on which document is shown.
                    if (e.IsMainFrame) _fullscreen.RequestReconcile();
                };

                // Navigation starts only after every handler is attached, so the first
                // DocumentLoading and DocumentLoaded events are observed.
                NavigateToAgentUi();
                Content = _web;
            }
            catch (Exception ex)
            {
                // Never crash the Rhino process: show a readable placeholder instead.
                Content = new Panel
                {
                    Padding = new Eto.Drawing.Padding(24),
                    Content = new Label
                    {
                        Text = "无法初始化 WebView。请确认已安装 Microsoft Edge WebView2 运行时。\n\n" + ex.Message,
                        TextColor = Eto.Drawing.Color.FromArgb(225, 226, 232),
                        Wrap = WrapMode.Word
                    }
                };
            }
        }

        // Async so the probe wait never blocks the UI thread; the result is handled
        // back on the UI thread and re-validated against the generation.
        private async void RunInitProbe(Task<string> probeTask, Uri loadedUri, int probeGen)
        {
            string probe = null;
            long t0 = PerfLog.Now;
            // RunInitProbe is async void, so this outer catch makes sure no exception escapes to
            // the synchronization context.
            try
            {
                // ConfigureAwait(false) lets the continuation run on a pool thread. A faulted
                // probe is logged by exception type only and treated as a null result.
                try { probe = await probeTask.ConfigureAwait(false); }
                catch (Exception ex) { probe = null; PerfLog.Note("webview init probe failed: " + ex.GetType().Name); }
                PerfLog.Mark("webview init probe", t0);
                // Cheap early exit for a superseded navigation; OnProbeResult repeats the
                // generation check on the UI thread, since a new navigation can begin while the
                // call is queued.
                if (!_life.Accepts(probeGen)) return;
                Application.Instance.AsyncInvoke(() => { try { OnProbeResult(probe, loadedUri, probeGen); } catch { } });
            }
            catch { }
        }

        // Runs on the UI thread once per DocumentLoaded; a missing init function on the
        // agent document means the page failed to load.
        private void OnProbeResult(string probe, Uri loadedUri, int generation)
        {
            // Ignore late results from a superseded navigation before any fallback/push.
            if (!_life.Accepts(generation)) return;
            if (_showingFallback) return;
            // A Missing verdict means the page loaded without the init function. Other verdicts
            // fall through, but only Ready clears _awaitingUiNavigation.
            var verdict = WebProbe.Classify(probe);
            if (verdict == WebProbe.Verdict.Missing)
            {
                // A newer navigation is already under way; let it decide.
                if (_life.IsNavigating) return;
                // Shown only when no newer navigation is in progress; otherwise that navigation's
                // own probe decides.
                ShowConnectionFallback();
                return;
            }
            if (verdict == WebProbe.Verdict.Ready) _awaitingUiNavigation = false;
            // The init payload carries the user token, so it goes only to a document whose URI
            // passes IsTrustedUri, meaning the same origin as Config.AgentUiUrl.
            if (!IsTrustedUri(loadedUri)) return;
            // Generation and navigation state are checked again here, and SendInit checks them
            // once more when its posted call actually runs.
            if (!_life.Accepts(generation)) return;
            if (_life.IsNavigating) return;
            // Never deliver to a different document.
            if (!SameDocument(loadedUri, _web?.Url)) return;

            // The token is an empty string when no one is signed in. The object is serialized
            // compactly and embedded directly as the argument of the page's init call.
            var initObj = JObject.FromObject(new
            {
                token = RhinoAIRenderPlugin.Instance?.UserToken ?? "",
                backendUrl = Config.AgentBaseUrl,
                // Per-panel secret the page presents with privileged bridge calls.
                panelKey = _bridgeNonce,
                bridgeVersion = BridgeVersion,
                pluginVersion = RhinoAIRenderPlugin.PluginVersion,
                // Non-null only once the local cache mapping is live.
                cacheHost = _cacheHostMapped ? CacheVirtualHost : null,
                hostRhinoVersion = HostRhinoVersion(),
                // Scheme+host+port of the document the probe validated.
                bridgeParentOrigin = OriginOf(loadedUri)
            });
            // Passes the generation and the probed URI so SendInit can refuse delivery if the
            // document changes before the script runs.
            SendInit("window.__rhinoAgentInit && window.__rhinoAgentInit(" + initObj.ToString(Formatting.None) + ");", generation, loadedUri);

            // Restarted on every successful init. Its callback pushes without a page generation,
            // so selection updates follow whichever document is current.
            _selWatcher.Start(json =>
                SafeExecute("window.__rhinoSelection && window.__rhinoSelection(" + json + ");"));
            _selWatcher.PushCurrent();
        }

        // Navigates to the agent URL with plugin and host version query metadata.
        private void NavigateToAgentUi()
        {
            // Flags are reset and the old generation invalidated before Url is assigned, so a
            // probe or reply still queued for the previous document is rejected.
            _showingFallback = false;
            _awaitingUiNavigation = true;
            _life.Invalidate();
            _fullscreen.RequestReconcile();
            // The metadata is appended with & when the configured URL already has a query string;
            // for example, .../ui?lang=en becomes .../ui?lang=en&pv=…, while .../ui becomes
            // .../ui?pv=….
            var sep = Config.AgentUiUrl.Contains("?") ? "&" : "?";
            var rv = HostRhinoVersion();
            _web.Url = new Uri(Config.AgentUiUrl + sep
                + "pv=" + RhinoAIRenderPlugin.PluginVersion
                + (string.IsNullOrEmpty(rv) ? "" : "&rv=" + Uri.EscapeDataString(rv)));
        }

        /// <summary>
        /// Soft reload: re-navigate to the agent URL in place, on the live control.
        /// Returns <c>false</c> when there is no live WebView, the panel can no longer
        /// push, or navigation throws.
        /// </summary>
        internal bool ReloadAgentUi()
        {
            try
            {
                // Returns false without navigating when the WebView was never created or when
                // _life refuses pushes, such as after Shutdown.
                if (_web == null || !_life.CanPush) return false;
                NavigateToAgentUi();
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Host Rhino version as <c>X.Y.Z</c>; a negative build number is reported as 0.
        /// Returns an empty string when the version is unavailable.
        /// </summary>
        internal static string HostRhinoVersion()
        {
            try
            {
                var v = RhinoApp.Version;
                if (v == null) return "";
                // A System.Version built from two parts, such as 1.2, reports Build as -1, so the
                // result is "1.2.0" rather than "1.2.-1".
                var build = v.Build < 0 ? 0 : v.Build;
                return v.Major + "." + v.Minor + "." + build;
            }
            catch { return ""; }
        }

        // Offline page shown when the agent UI fails to load.
        private const string FallbackHtml =
            "<!doctype html><html><head><meta charset=\"utf-8\">\n" +
            "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">\n" +
            "<style>\n" +
            "html,body{margin:0;height:100%;background:#0e0e11;color:#e1e2e8;\n" +
            "  font-family:-apple-system,BlinkMacSystemFont,'Segoe UI',Roboto,'Microsoft YaHei','PingFang SC',sans-serif;\n" +
            "  font-size:13px;line-height:1.6;-webkit-user-select:none;user-select:none}\n" +
            ".wrap{box-sizing:border-box;min-height:100%;display:flex;flex-direction:column;align-items:center;\n" +
            "  justify-content:center;text-align:center;padding:24px 18px;gap:9px}\n" +
            "h1{margin:2px 0 0;font-size:15px;font-weight:600}\n" +
            "p{margin:0;max-width:270px;color:#9395a3;font-size:12.5px}\n" +
            ".btns{display:flex;flex-direction:column;gap:8px;width:100%;max-width:212px;margin-top:6px}\n" +
            "button{width:100%;box-sizing:border-box;padding:9px 12px;border-radius:8px;font-size:13px;\n" +
            "  font-family:inherit;cursor:pointer;border:1px solid transparent}\n" +
            ".primary{background:#3b6ef5;color:#fff}\n" +
            ".primary:hover{background:#4b7bf8}\n" +
            ".ghost{background:transparent;color:#b6b8c4;border-color:#2b2c35}\n" +
            ".ghost:hover{background:#171820}\n" +
            ".host{margin-top:6px;font-size:11px;color:#5e6070;word-break:break-all;max-width:270px}\n" +
            "</style></head><body><div class=\"wrap\">\n" +
            "<svg width=\"34\" height=\"34\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"#6d6f7d\" stroke-width=\"1.6\" stroke-linecap=\"round\">\n" +
            "<path d=\"M2.2 8.6a15 15 0 0 1 19.6 0\"/><path d=\"M5.2 12.1a11 11 0 0 1 13.6 0\"/><path d=\"M8.6 15.6a6 6 0 0 1 6.8 0\"/>\n" +
            "<circle cx=\"12\" cy=\"19.4\" r=\"1\" fill=\"#6d6f7d\" stroke=\"none\"/><path d=\"M3.5 3.5l17 17\"/>\n" +
            "</svg>\n" +
            "<h1 id=\"t\"></h1><p id=\"d\"></p>\n" +
            "<div class=\"btns\">\n" +
            "<button class=\"primary\" id=\"r\" onclick=\"location.href='etoretry:'\"></button>\n" +
            "<button class=\"ghost\" id=\"o\" onclick=\"location.href='etoopen:'\"></button>\n" +
            "</div>\n" +
            "<div class=\"host\">__HOST__</div>\n" +
            "</div><script>\n" +
            "var I={\n" +
            "'en':{t:'Can’t reach the service',\n" +
            "      d:'The page didn’t finish loading. This is almost always a network or proxy problem on this machine — the cloud service itself is running.',\n" +
            "      r:'Retry',o:'Open in browser'},\n" +
            "'zh-Hans':{t:'连接不上',\n" +
            "      d:'页面没有加载完成。多半是本机网络或代理的问题，云端服务本身是正常的。',\n" +
            "      r:'重试',o:'在浏览器中打开'},\n" +
            "'zh-Hant':{t:'連線不上',\n" +
            "      d:'頁面沒有載入完成。多半是本機網路或代理的問題，雲端服務本身是正常的。',\n" +
            "      r:'重試',o:'在瀏覽器中開啟'}};\n" +
            "function resolveLang(){\n" +
            "  var n=((navigator.languages&&navigator.languages[0])||navigator.language||'en').toLowerCase();\n" +
            "  if(n.indexOf('zh')===0||n.indexOf('hant')>=0||n.indexOf('hans')>=0)\n" +
            "    return /hant|tw|hk|mo/.test(n)?'zh-Hant':'zh-Hans';\n" +
            "  return 'en';\n" +
            "}\n" +
            "var D=I[resolveLang()]||I['en'];\n" +
            "document.getElementById('t').textContent=D.t;\n" +
            "document.getElementById('d').textContent=D.d;\n" +
            "document.getElementById('r').textContent=D.r;\n" +
            "document.getElementById('o').textContent=D.o;\n" +
            "</script></body></html>";

        /// <summary>
        /// Replaces the document with FallbackHtml. Its two buttons navigate to etoretry: and
        /// etoopen:, which DocumentLoading intercepts.
        /// </summary>
        private void ShowConnectionFallback()
        {
            if (_life.IsClosed) return; // panel closed while this probe was in flight
            string host;
            // Only the host part of the agent URL is shown, or an empty string if the URL does not
            // parse.
            try { host = new Uri(Config.AgentUiUrl).Host; } catch { host = ""; }
            // Escaped because it is spliced into markup. & is replaced first so the entities added
            // next are not escaped twice; for example, a<b becomes a&lt;b, not a&amp;lt;b.
            host = host.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
            // State is switched before LoadHtml so events raised by the fallback load already see
            // _showingFallback. If LoadHtml throws, only that flag is reset.
            _showingFallback = true;
            _awaitingUiNavigation = false;
            // Invalidating here drops any pending replies and progress pushes meant for the agent
            // page that is being replaced.
            _life.Invalidate(); // the old agent page is gone
            _fullscreen.RequestReconcile();
            try { _web.LoadHtml(FallbackHtml.Replace("__HOST__", host)); }
            catch { _showingFallback = false; }
        }

        /// <summary>
        /// Handles one page message of the form {id, method, args, nonce}. It deduplicates by id,
        /// checks the nonce for privileged methods and dispatches on method. Slow or UI-bound work
        /// is posted elsewhere and answered later through Reply with the same id. Unparseable JSON
        /// and unknown methods get no reply.
        /// </summary>
        private void OnBridgeMessage(string json)
        {
            JObject msg;
            // Malformed JSON is dropped silently, because without a parsed id there is nothing to
            // reply to.
            try { msg = JObject.Parse(json); } catch { return; }
            var id = msg.Value<string>("id");
            var method = msg.Value<string>("method");
            // A missing or non-object args becomes an empty object, so the Value lookups below
            // return null instead of throwing.
            var args = msg["args"] as JObject ?? new JObject();

            // Execute at most once per message id.
            if (!string.IsNullOrEmpty(id))
            {
                lock (_seenLock)
                {
                    if (_seenIds.Contains(id)) return;
                    // When more than 512 ids are held, the set is emptied before the new id is
                    // added. Messages with no id are never deduplicated.
                    if (_seenIds.Count > MaxLocalImageBatch) _seenIds.Clear();
                    _seenIds.Add(id);
                }
            }

            // Only these methods need the per-panel nonce. Methods outside the list, such as
            // login, logout, ghActive and collapsePanel, skip this check.
            if (method == "executeTool" || method == "uploadImage" || method == "pickImages"
                || method == "openStripeCheckout" || method == "getPendingOrder" || method == "setPendingOrder"
                || method == "cacheImage" || method == "localImage" || method == "localImages" || method == "clearImageCache"
                || method == "imageCacheStats" || method == "openPackageManager" || method == "pickCadFile")
            {
                // A missing nonce also fails, because null never equals the Guid string; a page
                // that has not received init yet has no key to send.
                if (msg.Value<string>("nonce") != _bridgeNonce)
                {
                    Reply(id, ToolResult.Fail("bridge handshake failed — reload the panel", "auth_required"));
                    return;
                }
            }

            if (method == "login")
            {
                var account = args.Value<string>("account");
                var password = args.Value<string>("password");
                // Sign-in runs on a pool thread; the handler returns at once and the reply arrives
                // later.
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    AuthService.Result r;
                    try { r = await AuthService.LoginAsync(account, password); }
                    catch (Exception ex)
                    {
                        RhinoApp.WriteLine($"[DesignToolbox] login failed: {ex.Message}");
                        // The exception text goes only to the Rhino command line; the page
                        // receives a fixed message.
                        r = new AuthService.Result { Success = false, Message = "Sign-in failed. Check your connection and try again." };
                    }
                    // The token is stored natively only on success with a non-empty token, which
                    // later gates pickImages, pickCadFile and executeTool.
                    if (r.Success && !string.IsNullOrEmpty(r.Token))
                        RhinoAIRenderPlugin.Instance?.SetUserToken(r.Token);
                    // On failure token is null and message is set; on success the reverse, so the
                    // page can branch on success alone.
                    Reply(id, new { success = r.Success, token = r.Success ? r.Token : null, username = r.Username, message = r.Success ? null : r.Message });
                });
                return;
            }

            if (method == "uploadImage")
            {
                // Clipboard paste: the page reads the image itself and ships the bytes here,
                // and the native side uploads it with its own token.
                var b64 = args.Value<string>("data");
                _ = System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        if (string.IsNullOrEmpty(b64))
                        {
                            Reply(id, new { success = false, error = "no image data" });
                            return;
                        }
                        // Accepts a data URL or bare base64; for example,
                        // "data:image/png;base64,iVBOR…" is reduced to "iVBOR…".
                        var comma = b64.IndexOf(',');
                        if (b64.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma > 0)
                            b64 = b64.Substring(comma + 1);
                        // 15 MiB of base64 text (15,728,640 characters) decodes to at most about
                        // 11.25 MiB, so the exact 10 MiB test after decoding still applies.
                        if (b64.Length > 15 * 1024 * 1024) // bound the base64 before allocating decoded bytes
                        {
                            Reply(id, new { success = false, error = "image too large (>10MB)" });
                            return;
                        }

                        byte[] bytes;
                        try { bytes = Convert.FromBase64String(b64); }
                        catch (FormatException) { Reply(id, new { success = false, error = "invalid image data" }); return; }

                        // An empty string is rejected earlier; this catches input that decodes to
                        // zero bytes.
                        if (bytes.Length == 0)
                        {
                            Reply(id, new { success = false, error = "empty image" });
                            return;
                        }
                        // 10 MiB is 10,485,760 bytes; larger images are refused before sniffing or
                        // uploading.
                        if (bytes.Length > 10 * 1024 * 1024)
                        {
                            Reply(id, new { success = false, error = "image too large (>10MB)" });
                            return;
                        }

                        // The type comes from the byte content, because the page supplies no file
                        // name to go by.
                        var ct = SniffImageType(bytes);
                        if (ct == null)
                        {
                            Reply(id, new { success = false, error = "unsupported image format" });
                            return;
                        }

                        // Uploads first and caches under the canonical URL only after the upload
                        // returns, so a failed upload leaves nothing in the cache.
                        var commit = ViewportUploader.Upload(bytes, ct);
                        LocalImageCache.Put(commit.CanonicalUrl, bytes, ct);
                        // url and displayUrl carry the same value; canonicalUrl is the key the
                        // cache entry was stored under.
                        Reply(id, new
                        {
                            success = true,
                            url = commit.Url,
                            displayUrl = commit.Url,
                            canonicalUrl = commit.CanonicalUrl
                        });
                    }
                    catch (Exception ex)
                    {
                        RhinoApp.WriteLine($"[DesignToolbox] image upload failed: {ex.Message}");
                        // The exception message is logged locally; the page gets a fixed, typed
                        // failure.
                        Reply(id, ToolResult.Fail("image upload failed", "upload_failed"));
                    }
                });
                return;
            }

            if (method == "pickImages")
            {
                // The file picker and upload happen on this side and the page only receives
                // ready URLs. Only a signed-in session may open a picker.
                if (string.IsNullOrEmpty(RhinoAIRenderPlugin.Instance?.UserToken))
                {
                    // Checked before the picker slot is claimed, so a signed-out request never
                    // holds the slot.
                    Reply(id, ToolResult.Fail("not signed in", "auth_required"));
                    return;
                }

                // One picker at a time: a second invocation must not stack another native dialog.
                if (Interlocked.CompareExchange(ref _pickerInFlight, 1, 0) != 0)
                {
                    Reply(id, ToolResult.Fail("a file picker is already open", "busy"));
                    return;
                }

                // Created on the message thread, so the reporter is bound to the generation that
                // was current when the request arrived; it is null when the message has no id.
                var pickProgress = CreateProgressReporter(id);

                // The dialog must run on the UI thread; the upload runs off it.
                Application.Instance.AsyncInvoke(() =>
                {
                    string[] picked;
                    try
                    {
                        var dialog = new OpenFileDialog { MultiSelect = true };
                        dialog.Filters.Add(new FileFilter("Images (*.png; *.jpg; *.jpeg; *.webp)",
                            ".png", ".jpg", ".jpeg", ".webp"));
                        // A modal dialog owned by the panel. Cancelling it releases the slot and
                        // replies with the full cancelled result shape.
                        if (dialog.ShowDialog(this) != DialogResult.Ok)
                        {
                            _pickerInFlight = 0;
                            Reply(id, PickCancelled());
                            return;
                        }

                        // Empty names are dropped; if none remain, the result is treated as a
                        // cancel below.
                        var names = new List<string>();
                        foreach (var f in dialog.Filenames)
                            if (!string.IsNullOrEmpty(f)) names.Add(f);
                        picked = names.ToArray();
                    }
                    catch (Exception ex)
                    {
                        RhinoApp.WriteLine($"[DesignToolbox] file picker failed: {ex.Message}");
                        _pickerInFlight = 0;
                        Reply(id, ToolResult.Fail("could not open the file picker", "tool_failed"));
                        return;
                    }

                    if (picked.Length == 0)
                    {
                        _pickerInFlight = 0;
                        Reply(id, PickCancelled());
                        return;
                    }

                    // Upload and caching run on a pool thread so the UI thread is free while the
                    // batch processes.
                    _ = System.Threading.Tasks.Task.Run(() =>
                    {
                        PickedImagesOutcome outcome = null;
                        try
                        {
                            // The pipeline is given the same upload and cache functions that
                            // uploadImage uses, plus the progress reporter created before the
                            // dialog.
                            outcome = new PickedImagesPipeline
                            {
                                Upload = ViewportUploader.Upload,
                                CachePut = (u, b, ct) => LocalImageCache.Put(u, b, ct),
                                Log = RhinoApp.WriteLine,
                                Progress = pickProgress
                            }.Run(picked);
                        }
                        catch (Exception ex)
                        {
                            RhinoApp.WriteLine($"[DesignToolbox] image upload failed: {ex.Message}");
                        }
                        finally
                        {
                            // The slot is released in finally, before the reply is sent, whether
                            // the pipeline succeeded or threw.
                            _pickerInFlight = 0;
                        }

                        // Null only when Run threw or returned null; partial failures come back as
                        // counts inside the outcome instead.
                        if (outcome == null)
                        {
                            Reply(id, ToolResult.Fail("image upload failed", "upload_failed"));
                            return;
                        }
                        Reply(id, new
                        {
                            success = true, cancelled = false,
                            urls = outcome.ImageUrls, canonicalUrls = outcome.CanonicalUrls,
                            rejected = outcome.Rejected, oversize = outcome.Oversize, failed = outcome.Failed
                        });
                    });
                });
                return;
            }

            if (method == "pickCadFile")
            {
                if (string.IsNullOrEmpty(RhinoAIRenderPlugin.Instance?.UserToken))
                {
                    Reply(id, ToolResult.Fail("not signed in", "auth_required"));
                    return;
                }
                if (Interlocked.CompareExchange(ref _pickerInFlight, 1, 0) != 0)
                {
                    Reply(id, ToolResult.Fail("a file picker is already open", "busy"));
                    return;
                }

                Application.Instance.AsyncInvoke(() =>
                {
                    try
                    {
                        // The active document is captured before the dialog opens, so the issued
                        // token is bound to that document's serial even if another document
                        // becomes active meanwhile.
                        var doc = RhinoDoc.ActiveDoc;
                        if (doc == null) { Reply(id, ToolResult.Fail("no active document", "no_active_doc")); return; }
                        var docSerial = doc.RuntimeSerialNumber;

                        var dialog = new OpenFileDialog { MultiSelect = false };
                        dialog.Filters.Add(new FileFilter("CAD drawings (*.dwg; *.dxf)", ".dwg", ".dxf"));
                        if (dialog.ShowDialog(this) != DialogResult.Ok || string.IsNullOrEmpty(dialog.FileName))
                        {
                            Reply(id, PickCancelled());
                            return;
                        }
                        var path = dialog.FileName;
                        long size = 0;
                        // The size is reported as 0 when the file cannot be read; picking still
                        // succeeds.
                        try { size = new System.IO.FileInfo(path).Length; } catch { }
                        // The page receives only an opaque token, the bare file name and the size,
                        // never the full path; the CAD executor resolves the token through the
                        // same registry.
                        var token = _cad.Registry.IssueToken(path, docSerial);
                        Reply(id, new
                        {
                            success = true, cancelled = false,
                            cadFileToken = token,
                            fileName = System.IO.Path.GetFileName(path),
                            sizeBytes = size
                        });
                    }
                    catch (Exception ex)
                    {
                        RhinoApp.WriteLine($"[DesignToolbox] cad file picker failed: {ex.Message}");
                        Reply(id, ToolResult.Fail("could not open the file picker", "tool_failed"));
                    }
                    finally
                    {
                        // Runs for every path inside the try, including the early return when no
                        // document is active.
                        _pickerInFlight = 0;
                    }
                });
                return;
            }

            if (method == "openPackageManager")
            {
                // Opening the package manager mid-command is refused; the state is
                // re-checked right before the command runs.
                Application.Instance.AsyncInvoke(() =>
                {
                    int inCommand;
                    // If the command state cannot be read, it is treated as one running command,
                    // the same as a real command in progress.
                    try { inCommand = RhinoApp.InCommand(); } catch { inCommand = 1; }
                    var dec = PackageManagerOpener.Decide(inCommand);
                    // The page is answered with the first decision before the command runs, so the
                    // reply does not reflect the outcome of the later re-check.
                    Reply(id, PackageManagerOpener.BuildReply(dec));
                    if (dec != PackageManagerOpener.Decision.Open) return;

                    // Posted again so the check and the command run in a later UI turn; a command
                    // that started in between stops the open and only logs a line.
                    Application.Instance.AsyncInvoke(() =>
                    {
                        int late;
                        try { late = RhinoApp.InCommand(); } catch { late = 1; }
                        if (PackageManagerOpener.Decide(late) != PackageManagerOpener.Decision.Open)
                        {
                            RhinoApp.WriteLine("[DesignToolbox] package manager not opened: a Rhino command started meanwhile");
                            return;
                        }
                        try
                        {
                            // Runs the command without echo; a false return is logged but not
                            // reported to the page, which has already been answered.
                            if (!RhinoApp.RunScript("_-PackageManager _Search designtoolbox", false))
                                RhinoApp.WriteLine("[DesignToolbox] package manager command did not complete");
                        }
                        catch (Exception ex)
                        {
                            RhinoApp.WriteLine("[DesignToolbox] package manager command failed: " + ex.GetType().Name);
                        }
                    });
                });
                return;
            }

            if (method == "ghActive")
            {
                // The composer gates the Grasshopper surface on whether a GH definition is open.
                bool detected = false;
                try
                {
                    // Reads the Grasshopper canvas through RhinoMainThread. Any exception, such as
                    // Grasshopper being unavailable, reports active as false.
                    detected = RhinoMainThread.Invoke(
                        () => Grasshopper.Instances.ActiveCanvas?.Document != null);
                }
                catch { detected = false; }
                Reply(id, new { success = true, active = detected });
                return;
            }

            if (method == "collapsePanel")
            {
                // Collapse the panel into the small pill; an optional hint/theme is stored first
                // so the pill matches the page's look.
                var hostHint = args.Value<string>("hint");
                var hostTheme = args.Value<string>("theme");
                // The host style is stored before the collapse is posted, so the pill can use it
                // when it is drawn; blank values leave the stored style unchanged.
                if (!string.IsNullOrWhiteSpace(hostHint) || !string.IsNullOrWhiteSpace(hostTheme))
                {
                    try { CollapsePill.SetHostStyle(hostHint, hostTheme); } catch { }
                }
                Application.Instance.AsyncInvoke(() =>
                {
                    try { RhinoAIRender.Commands.AgentWebCommand.CollapseToPill(); } catch { }
                });
                // Replies before the posted collapse runs, so success means only that the collapse
                // was queued.
                Reply(id, new { success = true });
                return;
            }

            if (method == "logout")
            {
                // Errors from Logout are swallowed and success is reported regardless.
                try { RhinoAIRenderPlugin.Instance?.Logout(); } catch { }
                Reply(id, new { success = true });
                return;
            }

            if (method == "openStripeCheckout")
            {
                // Only our own top-up orders are opened, never an arbitrary URL.
                if (!CheckoutGuard.TryBuildCheckoutUrl(args.Value<string>("order_no"), out var co))
                {
                    Reply(id, new { success = false, error = "invalid order id" });
                    return;
                }
                // The browser opens only the URL built by CheckoutGuard from order_no; a failure
                // to launch gets a fixed error message.
                try { Process.Start(new ProcessStartInfo(co) { UseShellExecute = true }); Reply(id, new { success = true }); }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("[DesignToolbox] open checkout failed: " + ex.Message);
                    Reply(id, new { success = false, error = "could not open the browser" });
                }
                return;
            }

            if (method == "getPendingOrder")
            {
                // order is null when the plugin instance is missing or no order is stored.
                Reply(id, new { success = true, order = RhinoAIRenderPlugin.Instance?.GetPendingOrder() });
                return;
            }
            if (method == "setPendingOrder")
            {
                // The raw json string is handed to the plugin unchanged and success is always
                // reported.
                RhinoAIRenderPlugin.Instance?.SetPendingOrder(args.Value<string>("json"));
                Reply(id, new { success = true });
                return;
            }

            if (method == "localImage")
            {
                // Synchronous: returns the virtual URL only if the image is already cached.
                Reply(id, _cacheHostMapped
                    ? new { success = true, url = CacheUrlFor(args.Value<string>("url")) }
                    : (object)new { success = false, url = (string)null });
                return;
            }

            if (method == "localImages")
            {
                var urlResults = new Dictionary<string, string>();
                if (_cacheHostMapped)
                {
                    var arr = args["urls"] as JArray;
                    if (arr != null)
                    {
                        var count = 0;
                        foreach (var entry in arr)
                        {
                            // At most 512 entries are examined; for example, 600 URLs yield
                            // results for the first 512 only. Empty and repeated URLs are skipped,
                            // and uncached ones map to null.
                            if (++count > MaxLocalImageBatch) break;
                            var u = entry != null ? entry.ToString() : null;
                            if (!string.IsNullOrEmpty(u) && !urlResults.ContainsKey(u))
                                urlResults[u] = CacheUrlFor(u);
                        }
                    }
                }
                // success mirrors whether the mapping is live, not whether any URL was found.
                Reply(id, new { success = _cacheHostMapped, urls = urlResults });
                return;
            }

            if (method == "cacheImage")
            {
                var curl = args.Value<string>("url");
                // Increment first and then compare, so concurrent requests never exceed the cap
                // between the check and the increment.
                if (Interlocked.Increment(ref _cacheFetchInFlight) > MaxConcurrentCacheFetches)
                {
                    Interlocked.Decrement(ref _cacheFetchInFlight);
                    Reply(id, new { success = false, url = (string)null }); // surplus load; do not queue an unbounded backlog
                    return;
                }
                _ = Task.Run(async () =>
                {
                    var ok = false;
                    try
                    {
                        // The fetch runs on a pool thread; an exception simply counts as not
                        // cached.
                        ok = await LocalImageCache.EnsureFromUrlAsync(curl);
                    }
                    catch { ok = false; }
                    finally
                    {
                        // The slot is released before the reply is pushed, so the page can start
                        // the next fetch right after receiving the answer.
                        Interlocked.Decrement(ref _cacheFetchInFlight);
                    }
                    Reply(id, new
                    {
                        success = ok && _cacheHostMapped,
                        url = ok ? CacheUrlFor(curl) : null
                    });
                });
                return;
            }

            if (method == "imageCacheStats")
            {
                // Stats and Clear touch the cache on a pool thread; if either throws, no reply is
                // sent.
                _ = Task.Run(() =>
                {
                    var stats = LocalImageCache.Stats();
                    Reply(id, new { success = true, count = stats.Count, bytes = stats.Bytes });
                });
                return;
            }

            if (method == "clearImageCache")
            {
                _ = Task.Run(() =>
                {
                    var removed = LocalImageCache.Clear();
                    Reply(id, new { success = true, removed });
                });
                return;
            }

            if (method == "executeTool")
            {
                // Nothing runs against a document without a signed-in native session.
                if (string.IsNullOrEmpty(RhinoAIRenderPlugin.Instance?.UserToken))
                {
                    // Checked before the ledger lookup, so a signed-out page gets no answers
                    // replayed from earlier operations.
                    Reply(id, ToolResult.Fail("not signed in", "auth_required"));
                    return;
                }

                // Idempotency: a retry of a completed operation is answered from the ledger.
                var opId = args.Value<string>("operation_id");
                // Looked up before the busy check, so a retry of a finished operation is answered
                // even while a different tool is running.
                if (_ledger.TryGetCompleted(opId, out var cached))
                {
                    Reply(id, cached);
                    return;
                }
                // Claims the single tool slot; the slot is released on the pool thread after the
                // tool finishes, or in the outer catch if dispatch fails.
                if (Interlocked.CompareExchange(ref _toolInFlight, 1, 0) != 0)
                {
                    Reply(id, ToolResult.Fail("a previous tool is still running", "busy"));
                    return;
                }
                try
                {
                    var name = args.Value<string>("name");
                    var script = args.Value<string>("script");
                    var source = args.Value<string>("source");
                    var rawToolArgs = args["args"] as JObject ?? new JObject();
                    // Two argument forms are kept: rawToolArgs as a JObject for most executors,
                    // and a flat dictionary for the script and native executors.
                    var toolArgs = ParseArgs(rawToolArgs);
                    // Pin at bridge receipt so queued work cannot drift to another active doc.
                    var bridgePin = DocPin.TryCaptureHere(out var bridgePinSerial);
                    // Holds the document serial when capture at the bridge succeeded, and null
                    // otherwise.
                    var pinnedAtBridge = bridgePin == DocPinOutcome.Captured
                        ? new uint?(bridgePinSerial)
                        : (uint?)null;

                    Action<string> capturePreview = null;
                    // Only capture tools receive a preview callback; each preview is pushed at
                    // index 0 of the progress reporter bound to this request.
                    if (source == "capture")
                    {
                        var captureProgress = CreateProgressReporter(id);
                        if (captureProgress != null)
                            capturePreview = url => captureProgress.Preview(0, url);
                    }
                    // A CAD progress reporter exists only for rhino_cad_build with a message id
                    // and a live push generation; its pushes carry that generation so a reloaded
                    // page ignores them.
                    var cadProgress = source == "cad"
                        && name == "rhino_cad_build"
                        && !string.IsNullOrEmpty(id)
                        && _life.TryGetPushGeneration(out var cadGeneration)
                        ? CadBuildProgressReporter.Create(id, fn => SafeExecute(fn, cadGeneration))
                        : null;

                    // Started without awaiting: the bridge handler returns at once and the reply
                    // is pushed when the tool finishes.
                    Task.Run(() =>
                    {
                        ToolResult result;
                        try
                        {
                            // Resolve the document here when the bridge could not pin it.
                            var docSerial = DocPinDecision.ShouldCaptureInBackground(bridgePin)
                                ? DocPin.Capture()
                                : pinnedAtBridge;
                            // Neither the bridge nor the background capture found a document, so
                            // nothing runs.
                            if (docSerial == null)
                            {
                                result = ToolResult.Fail("no active document", "no_active_doc");
                            }
                            else
                            {
                                // Runs the work under opId in the ledger, so a completed result
                                // can be replayed to a later retry with the same id.
                                result = _ledger.GetOrStart(opId, () =>
                                {
                                    switch (source)
                                    {
                                        case "gh":
                                        case "gh_py":
                                        case "gh_tpl":
                                            // The three Grasshopper sources go to one executor and
                                            // are the only branch that does not take the document
                                            // serial.
                                            return _gh.Execute(source, name, rawToolArgs);
                                        case "rhino_mcp":
                                            return _mcp.Execute(name, rawToolArgs, docSerial.Value);
                                        case "mcneel":
                                            return _mcneel.Execute(name, rawToolArgs, docSerial.Value);
                                        case "capture":
                                            return _capture.Execute(name, rawToolArgs, docSerial.Value, capturePreview);
                                        case "import":
                                            // Import takes only the model_url string from the tool
                                            // args.
                                            return _import.Execute(rawToolArgs.Value<string>("model_url"), docSerial.Value);
                                        case "cad":
                                            return _cad.Execute(name, rawToolArgs, docSerial.Value, cadProgress);
                                        case "script":
                                            return _scriptExecutor.Execute(script, toolArgs, docSerial.Value);
                                        case "csharp":
                                            return _csharp.Execute(rawToolArgs.Value<string>("code"), docSerial.Value);
                                        case "native":
                                            return _executor.Execute(name, toolArgs, docSerial.Value);
                                        default:
                                            // Without a source key, route by name/script.
                                            if (string.IsNullOrEmpty(source))
                                            {
                                                if (string.IsNullOrEmpty(script)) return _executor.Execute(name, toolArgs, docSerial.Value);
                                                return _scriptExecutor.Execute(script, toolArgs, docSerial.Value);
                                            }
                                            // A non-empty source that is not listed fails with
                                            // unknown_source instead of falling back to name-based
                                            // routing.
                                            return ToolResult.Fail("unknown tool source: " + source, "unknown_source");
                                    }
                                });
                            }
                        }
                        catch (TimeoutException tex) { result = ToolResult.Fail(tex.Message, "busy"); }
                        catch (Exception ex) { result = ToolResult.Fail(ex.Message, "tool_failed"); }
                        finally
                        {
                            // The slot is released before the reply, so the page may start the
                            // next tool as soon as it reads the result.
                            Interlocked.Exchange(ref _toolInFlight, 0);
                        }
                        Reply(id, result);
                    });
                }
                catch (Exception ex)
                {
                    // Covers failures before the task is scheduled, which would otherwise leave
                    // the slot held forever.
                    Interlocked.Exchange(ref _toolInFlight, 0);
                    RhinoApp.WriteLine("[DesignToolbox] tool dispatch failed: " + ex.Message);
                    Reply(id, ToolResult.Fail("could not start the tool", "tool_failed"));
                }
            }
        }

        private void Reply(string id, object result)
        {
            // Scrub and size-limit only typed ToolResults; ad-hoc payloads keep their URLs intact.
            if (result is ToolResult tr)
            {
                // Each ToolResult is cloned, scrubbed and fitted to 65536 as the size argument
                // before serialization; anonymous payloads skip all three steps.
                result = ToolResultBudgeter.Fit(ErrorSanitizer.Scrub(tr.CloneSafe(), Config.DebugErrors), 65536);
            }
            // The serialized {id, result} is valid JSON and is embedded directly as the argument
            // of the page's reply call.
            var payload = JsonConvert.SerializeObject(new { id, result });
            // Sent with no page generation, so a reply is pushed to whichever document is current
            // when the posted call runs.
            SafeExecute("window.__rhinoAgentReply && window.__rhinoAgentReply(" + payload + ");");
        }

        /// <summary>
        /// Runs a script in the page on the Eto UI thread, tolerating a disposed control
        /// and skipping pushes for a superseded page generation.
        /// </summary>
        private void SafeExecute(string script, int? pageGeneration = null, Func<bool> stillWanted = null)
        {
            // Every push is posted to the UI thread, so callers on any thread may use this method.
            Application.Instance.AsyncInvoke(() =>
            {
                try
                {
                    // When a generation is given, a push for a superseded page is dropped here, at
                    // run time rather than at queue time.
                    if (!_life.AllowsPush(pageGeneration)) return;
                    var web = _web;
                    if (web == null) return;
                    // Evaluated on the UI thread just before the script runs; a callback that
                    // throws counts as not wanted.
                    if (stillWanted != null)
                    {
                        bool wanted;
                        try { wanted = stillWanted(); } catch { wanted = false; }
                        if (!wanted) return;
                    }
                    long t0 = PerfLog.Now;
                    var task = web.ExecuteScriptAsync(script);
                    if (task == null) return;
                    // Observe async failures so they never surface as unobserved task exceptions.
                    task.ContinueWith(
                        t =>
                        {
                            try
                            {
                                var aggregated = t.Exception;
                                if (aggregated != null)
                                    PerfLog.Note("webview push failed: " + (aggregated.InnerException ?? aggregated).GetType().Name);
                            }
                            catch { }
                            // The round-trip time is logged whether the script succeeded or
                            // failed.
                            PerfLog.Mark("webview push round-trip", t0);
                        },
                        TaskScheduler.Default);
                }
                catch { /* control disposed between the null check and the call */ }
            });
        }

        /// <summary>
        /// Creates a progress reporter bound to the current page generation, so pushes
        /// from a reloaded page are dropped.
        /// </summary>
        private AttachProgressReporter CreateProgressReporter(string id)
        {
            // Without a message id there is nothing for progress to be addressed to, so no
            // reporter is made.
            if (string.IsNullOrEmpty(id)) return null;
            // Returns null when _life gives no push generation, for example after the panel is
            // closed.
            if (!_life.TryGetPushGeneration(out var generation)) return null;
            return AttachProgressReporter.Create(
                id,
                script => SafeExecute(script, generation));
        }

        /// <summary>
        /// Detaches page work on explicit panel teardown.
        /// </summary>
        public void Shutdown()
        {
            // The lifecycle is closed first, so pushes already queued on the UI thread are refused
            // before the watcher and fullscreen host are stopped.
            _life.Close();
            try { _selWatcher.Stop(); } catch { }
            try { _fullscreen.Close(); } catch { }
        }

        // Hands the hosting form to the fullscreen host.
        internal void UseHostWindowForFullscreen(Eto.Forms.Form form)
        {
            try { _fullscreen.UseHostWindow(form); } catch { }
        }

        /// <summary>
        /// Leaves host fullscreen immediately.
        /// </summary>
        internal void ExitHostFullscreenNow()
        {
            try { _fullscreen.ExitNow(); } catch { }
        }

        /// <summary>
        /// Asks the fullscreen host to re-evaluate its state.
        /// </summary>
        internal void RequestHostFullscreenReconcile()
        {
            try { _fullscreen.RequestReconcile(); } catch { }
        }

        private static string ReadEnvironment(string name)
        {
            // Environment access errors are treated the same as an unset variable.
            try { return Environment.GetEnvironmentVariable(name); }
            catch { return null; }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The same teardown as Shutdown, so it takes effect whichever of the two runs;
                // calling both repeats the steps.
                _life.Close();
                try { _selWatcher.Stop(); } catch { }
                try { _fullscreen?.Close(); } catch { }
            }
            base.Dispose(disposing);
        }

        // ---- DevTools policy: the native host turns DevTools off; the page cannot.
        private Delegate _coreReadyHandler;
        private bool _devToolsOff;
        private bool _devToolsReported;

        /// <summary>
        /// Disables WebView2 DevTools and hooks core initialisation so the setting is
        /// applied once the core is ready.
        /// </summary>
        private void TryDisableDevTools()
        {
            // Hooks core initialization by reflection and also tries the setting immediately, in
            // case the core already exists.
            try
            {
                var control = ResolveWebView2Control();
                if (control == null) return;
                // The event is looked up by name so the panel needs no compile-time reference to
                // the WebView2 control type.
                var ev = control.GetType().GetEvent("CoreWebView2InitializationCompleted");
                if (ev != null && ev.EventHandlerType != null)
                {
                    // OnCoreWebView2Ready takes (object, object), which binds to the event's
                    // concrete handler type because reference-type parameters are contravariant.
                    var mi = typeof(AgentWebPanel).GetMethod("OnCoreWebView2Ready",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                    if (mi != null)
                    {
                        // The delegate is kept in a field; it is never removed here.
                        _coreReadyHandler = Delegate.CreateDelegate(ev.EventHandlerType, this, mi);
                        ev.AddEventHandler(control, _coreReadyHandler);
                    }
                }
                ApplyDevToolsOff(control, report: false);
            }
            catch { }
        }

        /// <summary>
        /// Runs once the WebView2 core exists, which is the first moment the CoreWebView2-based
        /// setup can succeed.
        /// </summary>
        private void OnCoreWebView2Ready(object sender, object e)
        {
            ApplyDevToolsOff(sender, report: false);
            TryMapCacheHost(sender);
            if (!_navHooked)
            {
                // Here the CoreWebView2 object itself is the hook target, whereas
                // TryHookNavigationCompleted targets the resolved control.
                try { HookNavigationCompleted(sender?.GetType().GetProperty("CoreWebView2")?.GetValue(sender)); }
                catch { }
            }
            if (_navHooked && !_navStartHooked)
            {
                try { HookNavigationStarting(sender?.GetType().GetProperty("CoreWebView2")?.GetValue(sender)); }
                catch { }
            }
            _fullscreen.TryHook(sender);
        }

        /// <summary>
        /// Applies AreDevToolsEnabled=false to the given control once. When report is
        /// true, a failure is written to the command line once.
        /// </summary>
        private void ApplyDevToolsOff(object control, bool report)
        {
            try
            {
                // Once the setting has been applied, later calls return at once without touching
                // reflection.
                if (_devToolsOff) return;
                string stage;
                if (TrySetDevToolsOff(control, out stage))
                {
                    _devToolsOff = true;
                    return;
                }
                // A failure is written to the command line at most once, and only when the caller
                // asked for reporting.
                if (!report || _devToolsReported) return;
                _devToolsReported = true;
                // The message names the control type, or notes that none was found, together with
                // the stage where the reflection chain stopped.
                string all = control == null ? "no WebView2 control resolved" : "control=" + control.GetType().FullName;
                RhinoApp.WriteLine("[DesignToolbox] devtools not disabled (browser inspect menu may still appear): " + all + "; stopped at " + stage);
            }
            catch { }
        }

        /// <summary>
        /// Walks control, CoreWebView2, Settings and AreDevToolsEnabled by reflection, recording
        /// the step it reached in stage.
        /// </summary>
        private static bool TrySetDevToolsOff(object control, out string stage)
        {
            stage = "control";
            try
            {
                if (control == null) return false;
                stage = "CoreWebView2";
                var inner = control.GetType().GetProperty("CoreWebView2")?.GetValue(control);
                if (inner == null) return false;
                stage = "Settings";
                var settings = inner.GetType().GetProperty("Settings")?.GetValue(inner);
                if (settings == null) return false;
                stage = "AreDevToolsEnabled";
                var prop = settings.GetType().GetProperty("AreDevToolsEnabled");
                if (prop == null || !prop.CanWrite) return false;
                prop.SetValue(settings, false);
                return true;
            }
            catch (Exception ex)
            {
                // For example, a throwing Settings getter leaves stage as
                // "Settings/TargetInvocationException", because reflection wraps getter
                // exceptions.
                stage = stage + "/" + ex.GetType().Name;
                return false;
            }
        }

        /// <summary>
        /// Virtual host URL for an already-cached image, or null when it is not cached or
        /// mapping is off.
        /// </summary>
        private string CacheUrlFor(string url)
        {
            if (!_cacheHostMapped) return null;
            var fileName = LocalImageCache.TryGetFileName(url);
            return fileName == null ? null : "https://" + CacheVirtualHost + "/" + fileName;
        }

        /// <summary>
        /// Maps the virtual cache host to the local cache folder with Allow access.
        /// The enum is resolved by reflection. Idempotent; runs on core initialisation
        /// and again on DocumentLoaded.
        /// </summary>
        private void TryMapCacheHost(object control)
        {
            // Ordering: the folder is created before mapping, and the flag is set only after
            // Invoke returns, so a failed attempt can be retried on the next DocumentLoaded.
            try
            {
                if (_cacheHostMapped || control == null) return;
                var root = LocalImageCache.Root;
                // An empty cache root means there is nothing to map, and the flag stays false.
                if (string.IsNullOrEmpty(root)) return;
                try { System.IO.Directory.CreateDirectory(root); }
                catch { return; }

                var core = control.GetType().GetProperty("CoreWebView2")?.GetValue(control);
                if (core == null) return;
                var mi = core.GetType().GetMethod("SetVirtualHostNameToFolderMapping");
                if (mi == null) return;
                var ps = mi.GetParameters();
                // The method must take host, folder and an access-kind enum; its Allow member is
                // found by name because the enum type is reached only through reflection.
                if (ps.Length != 3 || !ps[2].ParameterType.IsEnum) return;
                object allow;
                try { allow = Enum.Parse(ps[2].ParameterType, "Allow"); }
                catch { return; }
                mi.Invoke(core, new object[] { CacheVirtualHost, root, allow });
                _cacheHostMapped = true;
                // Starts only on the first successful mapping, since the guard above prevents a
                // second run.
                LocalImageCache.SweepLegacyInBackground();
            }
            catch { }
        }

        /// <summary>Virtual host the local cache dir is mapped to (fixed; never user input).</summary>
        internal const string CacheVirtualHost = "dtb-cache.local";
        /// <summary>
        /// Gates the cacheHost value in the init payload and the URLs returned by localImage,
        /// localImages and cacheImage.
        /// </summary>
        private bool _cacheHostMapped;
        private Delegate _navCompletedHandler;
        private bool _navHooked;
        private Delegate _navStartHandler;
        private bool _navStartHooked;

        // Reflection-only so the panel does not compile against the WebView2 core type.
        private void TryHookNavigationCompleted()
        {
            // Called before the first load and again on each DocumentLoaded until it succeeds.
            try { HookNavigationCompleted(ResolveWebView2Control()); }
            catch { }
        }

        private void HookNavigationCompleted(object target)
        {
            try
            {
                // The flag makes repeated calls harmless once a handler is attached.
                if (_navHooked || target == null) return;
                var ev = target.GetType().GetEvent("NavigationCompleted");
                if (ev == null || ev.EventHandlerType == null) return;
                var mi = typeof(AgentWebPanel).GetMethod("OnNavigationCompleted",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (mi == null) return;
                _navCompletedHandler = Delegate.CreateDelegate(ev.EventHandlerType, this, mi);
                ev.AddEventHandler(target, _navCompletedHandler);
                _navHooked = true;
                // Navigation tracking is enabled in _life only once completions can actually be
                // observed.
                _life.EnableNavigationTracking();
                // Pair completions with the NavigationStarting that began the load.
                TryHookNavigationStarting();
            }
            catch { }
        }

        private void TryHookNavigationStarting()
        {
            try { HookNavigationStarting(ResolveWebView2Control()); }
            catch { }
        }

        private void HookNavigationStarting(object target)
        {
            try
            {
                if (_navStartHooked || target == null) return;
                var ev = target.GetType().GetEvent("NavigationStarting");
                if (ev == null || ev.EventHandlerType == null) return;
                var mi = typeof(AgentWebPanel).GetMethod("OnNavigationStarting",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (mi == null) return;
                _navStartHandler = Delegate.CreateDelegate(ev.EventHandlerType, this, mi);
                ev.AddEventHandler(target, _navStartHandler);
                // Once starts can be paired by navigation id, DocumentLoading stops beginning
                // navigations on its own.
                _navStartHooked = true;
                _life.EnableNavigationIdPairing();
            }
            catch { }
        }

        /// <summary>
        /// Reads the NavigationId from a navigation event by reflection, or null when it
        /// is missing or unreadable.
        /// </summary>
        private static ulong? ReadNavigationId(object e)
        {
            try
            {
                var id = e?.GetType().GetProperty("NavigationId")?.GetValue(e);
                // A boxed ulong is used directly; any other numeric type is converted, and a
                // conversion error yields null.
                if (id is ulong u) return u;
                if (id == null) return null;
                return Convert.ToUInt64(id);
            }
            catch { return null; }
        }

        /// <summary>
        /// Only http(s) navigations to the agent origin begin a tracked navigation; the fallback
        /// HTML and custom-scheme navigations are not counted.
        /// </summary>
        private void OnNavigationStarting(object sender, object e)
        {
            try
            {
                if (e == null) return;
                var src = e.GetType().GetProperty("Uri")?.GetValue(e) as string;
                if (string.IsNullOrEmpty(src)) return;
                Uri uri;
                if (!Uri.TryCreate(src, UriKind.Absolute, out uri)) return;
                if (!string.Equals(uri.Scheme, "http", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase)) return;
                if (!IsTrustedUri(uri)) return;
                _life.BeginNavigation(ReadNavigationId(e));
            }
            catch { }
        }

        private void OnNavigationCompleted(object sender, object e)
        {
            try
            {
                // Completions that _life does not match to a started navigation are ignored;
                // navGen identifies the navigation that just finished.
                if (!_life.CompleteNavigation(ReadNavigationId(e), out var navGen)) return;

                _fullscreen.RequestReconcile();

                // The fallback page and navigations not aimed at the agent UI never trigger the
                // fallback from here.
                if (e == null || _showingFallback) return;
                if (!_awaitingUiNavigation) return;

                var success = e.GetType().GetProperty("IsSuccess");
                if (success == null) return;
                bool ok;
                var sv = success.GetValue(e);
                // A missing or non-bool IsSuccess is treated as inconclusive and nothing happens.
                if (sv is bool) ok = (bool)sv;
                else return;
                if (ok) return;

                // Only an explicit error status other than a cancellation counts as a failed load.
                var statusProp = e.GetType().GetProperty("WebErrorStatus");
                if (statusProp == null) return;
                string status = null;
                // The status enum is compared by its name, such as "ConnectionAborted", so no
                // WebView2 type is referenced directly.
                try { status = statusProp.GetValue(e)?.ToString(); } catch { }
                if (status == null) return;
                if (string.Equals(status, "OperationCanceled", StringComparison.Ordinal)) return;

                // Posted to the UI thread, where every condition is checked again, because a retry
                // or a new navigation may have started since the event fired.
                Application.Instance.AsyncInvoke(() =>
                {
                    if (_life.IsClosed) return;
                    if (!_life.Accepts(navGen)) return;
                    if (_life.IsNavigating) return;
                    if (!_awaitingUiNavigation) return;
                    if (_showingFallback) return;
                    try { ShowConnectionFallback(); }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// Locates the concrete WebView2 control behind the Eto WebView by reflection:
        /// the first candidate exposing a CoreWebView2 property.
        /// </summary>
        private object ResolveWebView2Control()
        {
            // Candidates are tried in order: ControlObject, the Eto handler, then the handler's
            // WebView2, Control and WebView properties. The first one whose type declares a
            // CoreWebView2 property wins, even if its value is still null.
            var candidates = new List<object>();
            // Returns null when the WebView was never created, so every caller must handle a null
            // control.
            if (_web == null) return null;

            try { candidates.Add(_web.GetType().GetProperty("ControlObject")?.GetValue(_web)); } catch { }

            object handler = null;
            try { handler = _web.GetType().GetProperty("Handler")?.GetValue(_web); } catch { }
            if (handler != null)
            {
                candidates.Add(handler);
                foreach (var prop in new[] { "WebView2", "Control", "WebView" })
                {
                    try { candidates.Add(handler.GetType().GetProperty(prop)?.GetValue(handler)); } catch { }
                }
            }

            foreach (var c in candidates)
            {
                if (c == null) continue;
                try
                {
                    if (c.GetType().GetProperty("CoreWebView2") != null) return c;
                }
                catch { }
            }
            return null;
        }

        // ---- push / IO ----

        /// <summary>
        /// Delivers the init payload on the UI thread, re-checked immediately before the
        /// script runs: never while a later navigation is in flight or when the document
        /// is no longer the one the probe validated.
        /// </summary>
        private void SendInit(string script, int generation, Uri loadedUri)
        {
            Application.Instance.AsyncInvoke(() =>
            {
                try
                {
                    // Repeats the checks from OnProbeResult at the moment of delivery, since the
                    // posted call may run after a new navigation or Shutdown.
                    if (!_life.CanPush) return;
                    if (!_life.Accepts(generation)) return;
                    if (_life.IsNavigating) return;
                    var web = _web;
                    if (web == null) return;
                    var currentUri = web.Url;
                    if (!SameDocument(loadedUri, currentUri)) return;
                    // Uses the live URL when there is one, and otherwise the probed URL, so a null
                    // Url still has to pass the origin test.
                    if (!IsTrustedUri(currentUri ?? loadedUri)) return;
                    long t0 = PerfLog.Now;
                    var task = web.ExecuteScriptAsync(script);
                    if (task == null) return;
                    // The continuation observes any fault so it never becomes an unobserved task
                    // exception, and it logs the delivery time.
                    task.ContinueWith(
                        t =>
                        {
                            try
                            {
                                var aggregated = t.Exception;
                                if (aggregated != null)
                                    PerfLog.Note("webview init delivery failed: " + (aggregated.InnerException ?? aggregated).GetType().Name);
                            }
                            catch { }
                            PerfLog.Mark("webview init delivery", t0);
                        },
                        TaskScheduler.Default);
                }
                catch { }
            });
        }

        /// <summary>
        /// Scheme+host+port of a URI (e.g. https://host/path → https://host), or null.
        /// </summary>
        private static string OriginOf(Uri u)
        {
            if (u == null) return null;
            try { return u.GetLeftPart(UriPartial.Authority); } catch { return null; }
        }

        /// <summary>
        /// Whether the init script can be delivered to the document the probe validated: a
        /// missing <paramref name="current"/> Url is not a mismatch; only an observed
        /// different document suppresses delivery.
        /// </summary>
        private static bool SameDocument(Uri probed, Uri current)
        {
            // An unknown current URL does not block delivery, but a missing probed URL does.
            if (current == null) return true;
            if (probed == null) return false;
            try
            {
                // Uri.Equals ignores the fragment, so the same page with #a and #b counts as one
                // document.
                return probed.Equals(current);
            }
            catch { return false; }
        }

        /// <summary>
        /// True only for the same origin as the configured agent UI URL; it gates init delivery,
        /// in-panel navigation and navigation tracking.
        /// </summary>
        private static bool IsTrustedUri(Uri u) =>
            UiChannel.IsSameOrigin(u, Config.AgentUiUrl);

        /// <summary>
        /// A cancelled picker still carries the full result shape, with cancelled set.
        /// </summary>
        private static object PickCancelled() =>
            new { success = true, cancelled = true, urls = new string[0], rejected = 0, oversize = 0, failed = 0 };

        /// <summary>
        /// Recognises a supported image by its content rather than trusting the file extension.
        /// </summary>
        private static string SniffImageType(byte[] b) => LocalImageCache.SniffImageContentType(b);

        /// <summary>
        /// Converts a JSON parameter object into a dictionary. Only plain values are kept;
        /// nested objects or arrays become null.
        /// </summary>
        private static IDictionary<string, object> ParseArgs(JToken t)
        {
            // Anything other than an object yields an empty dictionary.
            var dict = new Dictionary<string, object>();
            if (t is JObject o)
            {
                foreach (var prop in o.Properties())
                {
                    // For example, {"a":1,"b":{"c":2}} yields a = 1 as a long (how Newtonsoft
                    // stores JSON integers) and b = null, because nested values are not JValue.
                    dict[prop.Name] = (prop.Value as JValue)?.Value;
                }
            }
            return dict;
        }
    }
}
