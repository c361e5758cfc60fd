// Stand-in for the browser control behind Eto's WebView: a small browser. Setting Url raises DocumentLoading
// (custom schemes are cancelled there by the panel), fetches the page with HttpClient (or from a mapped virtual
// host folder), runs its inline scripts in Jint, then raises NavigationCompleted and DocumentLoaded.
// Scripts from ExecuteScriptAsync run in the shown page on the UI thread and answer JSON.
using System.Net;
using System.Text.Json;
using Eto.Drawing;
using Eto.Forms;

namespace EtoPlatform;

public sealed class StandInWebViewHandler : StandInControlHandler<StandInWebView2, WebView, WebView.ICallback>, WebView.IHandler
{
    private static readonly HttpClient Http = new HttpClient();

    private PageScript _page;
    private ulong _lastNavigationId;
    private ulong _pendingNavigationId;

    public StandInWebViewHandler(StandInPlatform platform) : base(platform)
    {
        Control = new StandInWebView2();
        _page = new PageScript(new Uri("about:blank"), "", this);
        StandInPlatform.Register(this);
        // The browser core comes up shortly after the control is made.
        Platform.Post(() => Control.RaiseInitializationCompleted());
    }

    internal StandInCoreWebView2 Core => Control.CoreWebView2;
    internal void WriteLine(string line) => Platform.WriteLine(line);

    /// <summary>True while the view is not disposed and its window (if any) is not closed.</summary>
    public bool IsLive =>
        Widget != null && !Widget.IsDisposed && !(Widget.ParentWindow?.Handler is StandInFormHandler f && f.IsClosed);

    /// <summary>The address of the shown document.</summary>
    public Uri CurrentUrl => _page.Url;

    /// <summary>Runs script in the shown page (as a program, not wrapped) on the UI thread and returns its
    /// completion value JSON-encoded; script errors are written to the command line and give "null".</summary>
    public string RunPageScript(string javascript) => Platform.OnUiThread(() => _page.Run(javascript));

    // ---- WebView.IHandler ----

    public Uri Url
    {
        get => _page.Url;
        set
        {
            if (!Platform.IsUiThread) { Platform.Post(() => Url = value); return; }
            Navigate(value, null);
        }
    }

    public void LoadHtml(string html, Uri baseUri)
    {
        if (!Platform.IsUiThread) { Platform.Post(() => LoadHtml(html, baseUri)); return; }
        Navigate(baseUri ?? new Uri("about:blank"), html ?? "");
    }

    public Task<string> ExecuteScriptAsync(string script)
    {
        // As in a real browser the script runs later, on the UI thread, in whatever page is shown then.
        var done = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        Platform.Post(() =>
        {
            try { done.SetResult(_page.RunWrapped(script)); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task;
    }

    public string ExecuteScript(string script) => Platform.OnUiThread(() => _page.RunWrapped(script));

    public void Reload() => Url = _page.Url;
    public void Stop()
    {
        if (_pendingNavigationId == 0) return;
        var id = _pendingNavigationId;
        _pendingNavigationId = 0;
        Control.RaiseNavigationCompleted(new StandInNavigationCompletedEventArgs(id, false, StandInWebErrorStatus.OperationCanceled));
    }
    public void GoBack() { }
    public void GoForward() { }
    public bool CanGoBack => false;
    public bool CanGoForward => false;
    public string DocumentTitle => "";
    public bool BrowserContextMenuEnabled { get; set; } = true;
    public void ShowPrintDialog() { }

    // ---- navigation ----

    private void Navigate(Uri uri, string html)
    {
        var id = ++_lastNavigationId;
        var loading = new WebViewLoadingEventArgs(uri, true);
        Callback.OnDocumentLoading(Widget, loading);
        var starting = new StandInNavigationStartingEventArgs(uri.IsAbsoluteUri ? uri.AbsoluteUri : uri.OriginalString, id)
        {
            Cancel = loading.Cancel
        };
        Control.RaiseNavigationStarting(starting);
        if (starting.Cancel)
        {
            Control.RaiseNavigationCompleted(new StandInNavigationCompletedEventArgs(id, false, StandInWebErrorStatus.OperationCanceled));
            return;
        }
        // A newer navigation supersedes one still loading.
        if (_pendingNavigationId != 0)
            Control.RaiseNavigationCompleted(new StandInNavigationCompletedEventArgs(_pendingNavigationId, false, StandInWebErrorStatus.OperationCanceled));
        _pendingNavigationId = id;
        if (html != null)
        {
            Platform.Post(() => Commit(id, new Loaded(uri, 200, html, null)));
            return;
        }
        Task.Run(async () =>
        {
            var loaded = await LoadAsync(uri);
            Platform.Post(() => Commit(id, loaded));
        });
    }

    private void Commit(ulong id, Loaded loaded)
    {
        if (id != _pendingNavigationId) return; // superseded or stopped; its completion was already raised
        _pendingNavigationId = 0;
        if (Widget.IsDisposed) return;
        // Leaving a document leaves its fullscreen too.
        SetFullscreen(false);
        if (loaded.Error != null)
        {
            // An error page: nothing of the failed document runs.
            _page = new PageScript(loaded.Url, "", this);
            Control.RaiseNavigationCompleted(new StandInNavigationCompletedEventArgs(id, false, loaded.Error.Value));
            return;
        }
        _page = new PageScript(loaded.Url, loaded.Body, this);
        _page.RunInlineScripts();
        bool ok = loaded.Status >= 200 && loaded.Status < 300;
        // The completion comes before DocumentLoaded: the panel pairs a load with its recorded completion.
        Control.RaiseNavigationCompleted(new StandInNavigationCompletedEventArgs(id, ok, StandInWebErrorStatus.Unknown));
        Callback.OnNavigated(Widget, new WebViewLoadedEventArgs(loaded.Url));
        Callback.OnDocumentLoaded(Widget, new WebViewLoadedEventArgs(loaded.Url));
    }

    private sealed record Loaded(Uri Url, int Status, string Body, StandInWebErrorStatus? Error);

    private async Task<Loaded> LoadAsync(Uri uri)
    {
        try
        {
            var folder = MappedFolder(uri);
            if (folder != null)
            {
                var file = MappedFile(folder, uri);
                return file != null ? new Loaded(uri, 200, await File.ReadAllTextAsync(file), null) : new Loaded(uri, 404, "", null);
            }
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                return new Loaded(uri, 0, "", StandInWebErrorStatus.CannotConnect);
            using var response = await Http.GetAsync(uri);
            var body = await response.Content.ReadAsStringAsync();
            return new Loaded(response.RequestMessage?.RequestUri ?? uri, (int)response.StatusCode, body, null);
        }
        catch (Exception ex)
        {
            Platform.WriteLine("[page] could not load " + uri + ": " + ex.Message);
            return new Loaded(uri, 0, "", ErrorStatus(ex));
        }
    }

    private static StandInWebErrorStatus ErrorStatus(Exception ex)
    {
        if (ex is TaskCanceledException) return StandInWebErrorStatus.Timeout;
        if (ex is HttpRequestException h)
            switch (h.HttpRequestError)
            {
                case HttpRequestError.NameResolutionError: return StandInWebErrorStatus.HostNameNotResolved;
                case HttpRequestError.ConnectionError: return StandInWebErrorStatus.CannotConnect;
                case HttpRequestError.SecureConnectionError: return StandInWebErrorStatus.CertificateIsInvalid;
                case HttpRequestError.ResponseEnded: return StandInWebErrorStatus.ConnectionReset;
            }
        return StandInWebErrorStatus.ConnectionAborted;
    }

    private string MappedFolder(Uri uri) =>
        uri.IsAbsoluteUri && uri.Scheme == Uri.UriSchemeHttps ? Core.FolderFor(uri.Host) : null;

    // The file a virtual-host address names inside its folder, or null (missing, or outside the folder).
    private static string MappedFile(string folder, Uri uri)
    {
        var relative = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
        var path = Path.GetFullPath(Path.Combine(folder, relative));
        if (!path.StartsWith(folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal)) return null;
        return File.Exists(path) ? path : null;
    }

    // ---- called from page scripts (under the script lock, on the UI thread) ----

    internal void PostFromPage(string message) =>
        Platform.Post(() => { if (!Widget.IsDisposed) Callback.OnMessageReceived(Widget, new WebViewMessageEventArgs(message)); });

    internal void SetFullscreenFromPage(bool value) => Platform.Post(() => SetFullscreen(value));

    private void SetFullscreen(bool value) => Core.SetFullscreen(value);

    internal void NavigateFromPage(PageScript page, string target)
    {
        var uri = new Uri(page.Url, target);
        Platform.Post(() => { if (ReferenceEquals(page, _page)) Url = uri; });
    }

    internal string FetchForPage(PageScript page, string target)
    {
        int status;
        long length = 0;
        string error = null;
        try
        {
            var uri = new Uri(page.Url, target);
            var folder = MappedFolder(uri);
            if (folder != null)
            {
                var file = MappedFile(folder, uri);
                status = file != null ? 200 : 404;
                if (file != null) length = new FileInfo(file).Length;
            }
            else
            {
                using var response = Http.GetAsync(uri).GetAwaiter().GetResult();
                status = (int)response.StatusCode;
                length = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult().LongLength;
            }
        }
        catch (Exception ex)
        {
            status = 0;
            error = ex.Message;
        }
        return JsonSerializer.Serialize(new { status, length, error });
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) StandInPlatform.Unregister(this);
        base.Dispose(disposing);
    }
}
