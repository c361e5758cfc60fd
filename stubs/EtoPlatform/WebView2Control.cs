// Stand-in for the browser control behind Eto's WebView (a WebView2-shaped native control): exactly the members
// the panel reaches by reflection - CoreWebView2 (settings, virtual host mapping, navigation and fullscreen
// events), CoreWebView2InitializationCompleted and the control's own navigation events.
namespace EtoPlatform;

public sealed class StandInWebView2
{
    internal StandInWebView2() { CoreWebView2 = new StandInCoreWebView2(); }

    public StandInCoreWebView2 CoreWebView2 { get; }

    public event EventHandler<StandInCoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;
    public event EventHandler<StandInNavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<StandInNavigationCompletedEventArgs> NavigationCompleted;

    internal void RaiseInitializationCompleted() =>
        CoreWebView2InitializationCompleted?.Invoke(this, new StandInCoreWebView2InitializationCompletedEventArgs());

    // The control forwards the core's navigation events, core first.
    internal void RaiseNavigationStarting(StandInNavigationStartingEventArgs e)
    {
        CoreWebView2.RaiseNavigationStarting(e);
        NavigationStarting?.Invoke(this, e);
    }

    internal void RaiseNavigationCompleted(StandInNavigationCompletedEventArgs e)
    {
        CoreWebView2.RaiseNavigationCompleted(e);
        NavigationCompleted?.Invoke(this, e);
    }
}

public sealed class StandInCoreWebView2
{
    private readonly Dictionary<string, string> _hostFolders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public StandInCoreWebView2Settings Settings { get; } = new StandInCoreWebView2Settings();

    public bool ContainsFullScreenElement { get; private set; }

    public event EventHandler<StandInNavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<StandInNavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<object> ContainsFullScreenElementChanged;

    /// <summary>Serves https://hostName/... from the folder.</summary>
    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, StandInHostResourceAccessKind accessKind)
    {
        // The access kind is ignored here, so every mapped host serves its files to any page,
        // whereas WebView2 applies Deny, Allow or DenyCors to requests from other origins.
        if (string.IsNullOrEmpty(hostName)) throw new ArgumentException("host name is empty", nameof(hostName));
        if (!Directory.Exists(folderPath)) throw new DirectoryNotFoundException(folderPath);
        lock (_hostFolders) _hostFolders[hostName] = Path.GetFullPath(folderPath);
    }

    /// <summary>The folder a virtual host is mapped to, or null.</summary>
    internal string FolderFor(string host)
    {
        lock (_hostFolders) return _hostFolders.TryGetValue(host, out var f) ? f : null;
    }

    internal void RaiseNavigationStarting(StandInNavigationStartingEventArgs e) => NavigationStarting?.Invoke(this, e);
    internal void RaiseNavigationCompleted(StandInNavigationCompletedEventArgs e) => NavigationCompleted?.Invoke(this, e);

    internal void SetFullscreen(bool value)
    {
        if (ContainsFullScreenElement == value) return;
        ContainsFullScreenElement = value;
        ContainsFullScreenElementChanged?.Invoke(this, EventArgs.Empty);
    }
}

public sealed class StandInCoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; } = true;
}

public enum StandInHostResourceAccessKind { Deny, Allow, DenyCors }

public enum StandInWebErrorStatus
{
    Unknown,
    CertificateIsInvalid,
    ServerUnreachable,
    Timeout,
    ConnectionAborted,
    ConnectionReset,
    CannotConnect,
    HostNameNotResolved,
    OperationCanceled,
}

public sealed class StandInCoreWebView2InitializationCompletedEventArgs : EventArgs
{
    /// <summary>
    /// Initialization always succeeds in this stub and never carries an exception, whereas WebView2
    /// can report failure here, for example when its runtime is missing.
    /// </summary>
    public bool IsSuccess => true;
    public Exception InitializationException => null;
}

public sealed class StandInNavigationStartingEventArgs : EventArgs
{
    internal StandInNavigationStartingEventArgs(string uri, ulong navigationId) { Uri = uri; NavigationId = navigationId; }
    public string Uri { get; }
    public ulong NavigationId { get; }
    public bool Cancel { get; set; }
}

public sealed class StandInNavigationCompletedEventArgs : EventArgs
{
    internal StandInNavigationCompletedEventArgs(ulong navigationId, bool isSuccess, StandInWebErrorStatus status)
    {
        NavigationId = navigationId;
        IsSuccess = isSuccess;
        WebErrorStatus = status;
    }
    public ulong NavigationId { get; }
    public bool IsSuccess { get; }
    public StandInWebErrorStatus WebErrorStatus { get; }
}
