using System.Diagnostics;

namespace RhinoAIRender.Tests;

/// <summary>The project's own test host for downloads: the service stand-in serving Data/ over HTTPS inside a network
/// namespace made for the run (a veth pair on a /30 in 203.0.113.0/24, an address the download guard treats as public),
/// removed again on dispose.</summary>
public sealed class TestHostFixture : IDisposable
{
    private readonly string _ns = "dtb" + Guid.NewGuid().ToString("N").Substring(0, 8);
    private readonly string _veth;
    private readonly ServiceFixture _service;

    public string Address { get; }

    public string BaseUrl => "https://" + Address;

    /// <summary>The trust bundle for a host that talks to both this test host and the main service.</summary>
    public string CaBundleWith(ServiceFixture main)
    {
        string path = Path.Combine(_service.Dir, "bundle-with-main.crt");
        File.WriteAllText(path, File.ReadAllText(main.CaBundle) + "\n" + File.ReadAllText(Path.Combine(_service.Dir, "cert.pem")));
        return path;
    }

    public TestHostFixture()
    {
        int k = Random.Shared.Next(1, 63);
        string hostSide = "203.0.113." + (4 * k + 1);
        Address = "203.0.113." + (4 * k + 2);
        _veth = "v" + _ns;
        Ip($"netns add {_ns}");
        Ip($"link add {_veth}a type veth peer name {_veth}b");
        Ip($"link set {_veth}b netns {_ns}");
        Ip($"addr add {hostSide}/30 dev {_veth}a");
        Ip($"link set {_veth}a up");
        Ip($"netns exec {_ns} ip addr add {Address}/30 dev {_veth}b");
        Ip($"netns exec {_ns} ip link set {_veth}b up");
        Ip($"netns exec {_ns} ip link set lo up");
        _service = new ServiceFixture("https://" + Address + ":443", new[] { "ip", "netns", "exec", _ns });
    }

    private static void Ip(string args)
    {
        var p = Process.Start(new ProcessStartInfo("ip", args) { RedirectStandardError = true, UseShellExecute = false });
        string err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException("ip " + args + ": " + err);
    }

    public void Dispose()
    {
        _service.Dispose();
        try { Ip($"link del {_veth}a"); } catch { }
        try { Ip($"netns del {_ns}"); } catch { }
    }
}
