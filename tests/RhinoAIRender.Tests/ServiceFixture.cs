/*
 * Runs the service as a separate dotnet process, reads its standard output until it reports the
 * URL it listens on, and keeps that as BaseUrl. The constructors start it at once; Stop kills it,
 * and a later Start binds the same URL again because BaseUrl is then already set.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace RhinoAIRender.Tests;

/// <summary>The web service stand-in (stubs/Service) on 127.0.0.1 with a certificate it makes at start; the host trusts it
/// through SSL_CERT_FILE.</summary>
public sealed class ServiceFixture : IDisposable
{
    public const string Account = "alice";
    public const string Password = "s3cret";
    public const string Nickname = "Alice";

    private Process _process;

    public string Dir { get; } = HostSession.NewTempDir();

    public string BaseUrl { get; private set; }

    public string CaBundle => Path.Combine(Dir, "bundle.crt");

    public string AgentUrl => BaseUrl + "/rhino/agent/";

    private readonly string[] _prefix = Array.Empty<string>();

    public ServiceFixture()
    {
        Start();
    }

    /// <summary>A service on a given address, started through a command prefix (e.g. inside a network namespace).</summary>
    internal ServiceFixture(string url, string[] prefix)
    {
        BaseUrl = url;
        _prefix = prefix;
        Start();
    }

    /// <summary>Starts the service (again) on the same port when one was given before.</summary>
    public void Start()
    {
        // Port 0 on the first start lets the system choose a free port.
        string url = BaseUrl ?? "https://127.0.0.1:0";
        var psi = new ProcessStartInfo(_prefix.Length > 0 ? _prefix[0] : "dotnet")
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        // With a prefix the command line is prefix[0], the rest of the prefix, dotnet, then the
        // service arguments; without one it is dotnet followed by the same arguments. The build
        // configuration in the path is the name of the folder above the test output folder.
        foreach (var a in _prefix.Skip(1).Concat(_prefix.Length > 0 ? new[] { "dotnet" } : Array.Empty<string>()).Concat(new[]
                 {
                     Path.Combine(HostSession.Repo, "stubs/Service/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name,
                         "net10.0/Service.dll"),
                     "--url", url, "--cert-out", Path.Combine(Dir, "cert.pem"), "--ca-bundle-out", CaBundle,
                     "--account", Account + ":" + Password + ":" + Nickname, "--files", Path.Combine(AppContext.BaseDirectory, "Data"),
                 }))
            psi.ArgumentList.Add(a);
        _process = Process.Start(psi);
        // Standard error is read and discarded so the child cannot block on a full pipe.
        _process.ErrorDataReceived += (s, e) => { };
        _process.BeginErrorReadLine();
        string line;
        while ((line = _process.StandardOutput.ReadLine()) != null)
        {
            var m = Regex.Match(line, @"listening (https://\S+)");
            if (m.Success)
            {
                // The trailing slash is removed so AgentUrl and other paths join with a single
                // slash.
                BaseUrl = m.Groups[1].Value.TrimEnd('/');
                break;
            }
        }
        if (BaseUrl == null) throw new InvalidOperationException("the service stand-in did not start");
        // The rest of standard output is drained in the background, not awaited, for the same
        // reason standard error is.
        _process.StandardOutput.ReadToEndAsync();
    }

    public void Stop()
    {
        if (_process == null) return;
        // Kills the whole process tree; an exception, such as for a process that has already
        // exited, is ignored.
        try { _process.Kill(true); } catch { }
        _process.WaitForExit();
        _process.Dispose();
        _process = null;
    }

    public void Dispose() => Stop();
}
