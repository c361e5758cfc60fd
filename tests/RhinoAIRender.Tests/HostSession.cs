/*
 * Runs the host program as a child dotnet process with its own HOME and data folder. It writes
 * command lines to stdin and gathers stdout and stderr into one shared list. WaitFor searches that
 * list from a cursor that moves past each match, so successive waits use up output in order. Mark
 * and Rewind let a caller search the same span again when lines may arrive in either order. Call
 * builds a page bridge call on top of these, and WithPanel is the usual way to get a host that is
 * launched, has its panel open and is signed in.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace RhinoAIRender.Tests;

/// <summary>The host stand-in (stubs/RhinoHost) run as a user runs it: lines typed on stdin, the command line read on stdout.</summary>
public sealed class HostSession : IDisposable
{
    /// <summary>
    /// Found once, by walking up from the test output folder to the first folder that holds
    /// stubs/RhinoHost.
    /// </summary>
    public static readonly string Repo = FindRepo();
    private readonly Process _process;
    /// <summary>
    /// Every output line in arrival order, with stderr lines prefixed "stderr: ". It is locked on
    /// itself and pulsed on each add so that WaitFor wakes up.
    /// </summary>
    private readonly List<string> _lines = new();
    /// <summary>
    /// The index of the next line to search. It is read and written only under the _lines lock.
    /// </summary>
    private int _cursor;

    public string Home { get; }

    public string SettingsPath => Path.Combine(Home, "rhinohost", "settings.json");

    public HostSession(string home = null, ServiceFixture service = null, string launcher = null, string path = null,
        IDictionary<string, string> env = null, Action<HostSession> preStart = null, string caBundle = null)
    {
        // preStart runs before launch, so files it writes, such as the agent page override, are in
        // place when the host starts.
        Home = home ?? NewTempDir();
        preStart?.Invoke(this);
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        // The host is taken from the same build configuration as the tests. For example, an output
        // folder of bin/Debug/net10.0 gives "Debug".
        psi.ArgumentList.Add(Path.Combine(Repo, "stubs/RhinoHost/bin", Configuration, "net10.0/RhinoHost.dll"));
        psi.ArgumentList.Add("--data");
        psi.ArgumentList.Add(Path.Combine(Home, "rhinohost"));
        if (launcher != null)
        {
            psi.ArgumentList.Add("--launcher");
            psi.ArgumentList.Add(launcher);
        }
        psi.Environment["HOME"] = Home;
        // With HOME set to the session home and XDG_DATA_HOME removed, the XDG data folder falls
        // back to HOME/.local/share, which is where WriteAgentUiUrlOverride writes.
        psi.Environment.Remove("XDG_DATA_HOME");
        if (path != null) psi.Environment["PATH"] = path;
        if (service != null)
        {
            psi.Environment["DESIGNTOOLBOX_BASE_URL"] = service.BaseUrl;
            // A caBundle argument, when given, replaces the service's bundle as SSL_CERT_FILE.
            psi.Environment["SSL_CERT_FILE"] = caBundle ?? service.CaBundle;
        }
        // The extra env entries are applied last, so they override any variable set above.
        foreach (var kv in env ?? new Dictionary<string, string>()) psi.Environment[kv.Key] = kv.Value;
        _process = Process.Start(psi);
        _process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_lines) { _lines.Add(e.Data); Monitor.PulseAll(_lines); } };
        _process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_lines) { _lines.Add("stderr: " + e.Data); Monitor.PulseAll(_lines); } };
        // The handlers are attached before reading starts, so no line is dropped.
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // Waits for the first command prompt, then sets the cursor back to 0 so later searches
        // also see the startup output.
        WaitFor("^Command:");
        _cursor = 0;
    }

    /// <summary>A host with the panel open on the service's agent page, signed in unless <paramref name="signIn"/> is false.</summary>
    public static HostSession WithPanel(ServiceFixture service, bool signIn = true, string caBundle = null, string home = null)
    {
        // The override is written through preStart so the host reads it at launch.
        var host = new HostSession(home, service, caBundle: caBundle, preStart: h => h.WriteAgentUiUrlOverride(service.AgentUrl));
        PanelTests.OpenPanel(host);
        if (signIn) host.SignIn();
        return host;
    }

    /// <summary>
    /// The account and password are placed inside single quotes in a JS object literal.
    /// </summary>
    public void SignIn() =>
        Xunit.Assert.True((bool)Call("login", $"{{account:'{ServiceFixture.Account}', password:'{ServiceFixture.Password}'}}")["result"]["success"]);

    /// <summary>Where the next search starts; Rewind(mark) searches again from there (for output that arrives in either order).</summary>
    public int Mark
    {
        get { lock (_lines) return _cursor; }
    }

    public void Rewind(int mark)
    {
        lock (_lines) _cursor = mark;
    }

    private static string Configuration => new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;

    /// <summary>Where the agent page address comes from: the override file under the session's HOME.</summary>
    public void WriteAgentUiUrlOverride(string url)
    {
        string dir = Path.Combine(Home, ".local/share/DesignToolbox");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "agentUiUrl.txt"), url + "\n");
    }

    public static string NewTempDir()
    {
        // The "N" format gives 32 hex digits with no dashes, so each session folder name is
        // unique.
        string dir = Path.Combine(Path.GetTempPath(), "dtb-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public void Send(string line)
    {
        _process.StandardInput.WriteLine(line);
        // Flushing sends the line to the host at once instead of leaving it buffered.
        _process.StandardInput.Flush();
    }

    /// <summary>Waits for the next line (after the last one matched) that matches; fails with the output on timeout.</summary>
    public string WaitFor(string pattern, int timeoutMs = 30000)
    {
        var rx = new Regex(pattern);
        var sw = Stopwatch.StartNew();
        lock (_lines)
        {
            while (true)
            {
                for (; _cursor < _lines.Count; _cursor++)
                {
                    // Returns the matched line and moves the cursor past it, so the next wait
                    // starts after it.
                    if (rx.IsMatch(_lines[_cursor])) return _lines[_cursor++];
                }
                long left = timeoutMs - sw.ElapsedMilliseconds;
                // Fails once the time is up. It also fails after the process has exited, once no
                // further line arrives within 200 ms.
                if (left <= 0 || _process.HasExited && !Monitor.Wait(_lines, 200))
                    throw new Xunit.Sdk.XunitException("no line matching /" + pattern + "/ in:\n" + string.Join("\n", _lines));
                // Waits at most 200 ms per round, so the timeout and process exit are checked
                // again even when no output comes.
                Monitor.Wait(_lines, (int)Math.Min(left, 200));
            }
        }
    }

    /// <summary>True when a line after the last match matches (no waiting).</summary>
    public bool Seen(string pattern)
    {
        // Does not move the cursor.
        lock (_lines) return _lines.Skip(_cursor).Any(l => Regex.IsMatch(l, pattern));
    }

    /// <summary>Sends a bridge call from the page (the page stand-in's dtb.call) and returns the reply the page got.</summary>
    public JObject Call(string method, string argsJson = "{}", bool withNonce = true, int timeoutMs = 60000)
    {
        int start = Mark;
        Send("Page dtb." + (withNonce ? "call" : "callWithoutNonce") + "('" + method + "', " + argsJson + ")");
        // The page result line carries the call's id as JSON. Parsing and printing it gives the
        // bare id text.
        string id = JToken.Parse(WaitFor("^Page result: ").Substring("Page result: ".Length)).ToString();
        // The reply can come before the "Page result:" line, so the search for it starts again
        // from before the send.
        Rewind(start);
        string reply = WaitFor("PAGE __rhinoAgentReply .*\"" + Regex.Escape(id) + "\"", timeoutMs);
        // The JSON payload begins at the first '{' in the reply line.
        return JObject.Parse(reply.Substring(reply.IndexOf('{')));
    }

    public string Output
    {
        get { lock (_lines) return string.Join("\n", _lines); }
    }

    public void Exit()
    {
        Send("Exit");
        // Allows 30 s for a clean exit and then kills the whole process tree. The second
        // WaitForExit waits until the exit has finished.
        if (!_process.WaitForExit(30000)) _process.Kill(true);
        _process.WaitForExit();
    }

    public void Dispose()
    {
        try
        {
            if (!_process.HasExited)
            {
                // Closing stdin ends the host's input; the host is killed if it has not exited
                // after 10 s.
                _process.StandardInput.Close();
                if (!_process.WaitForExit(10000)) _process.Kill(true);
            }
        }
        catch { }
        _process.Dispose();
    }

    private static string FindRepo()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs/RhinoHost"))) dir = dir.Parent;
        // Throws when no ancestor folder holds stubs/RhinoHost.
        return dir?.FullName ?? throw new InvalidOperationException("repository root not found");
    }
}
