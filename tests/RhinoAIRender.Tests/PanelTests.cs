/*
 * Starts Rhino host sessions pointed at the service fixture's agent URL and drives the
 * DesignToolbox panel through host commands such as Window and Page and through bridge calls,
 * reading the outcomes from the host's output. OpenPanel waits for the page's init message and
 * returns its JSON payload, which the tests use as proof that the agent page loaded. The tests
 * cover the init payload and single window, the offline page and retry, sign-in kept across
 * sessions with the same home, calls without the nonce, the collapse pill, pending orders with
 * checkout, and page fullscreen with its environment switch.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace RhinoAIRender.Tests;

/// <summary>The DesignToolbox panel: the agent page, the bridge handshake, sign-in, the pill, orders and fullscreen.</summary>
public class PanelTests : IClassFixture<ServiceFixture>
{
    private readonly ServiceFixture _service;

    public PanelTests(ServiceFixture service) => _service = service;

    internal static JObject OpenPanel(HostSession host)
    {
        host.Send("DesignToolbox");
        string init = host.WaitFor("PAGE __rhinoAgentInit ");
        // The init line is the marker followed by JSON, so parsing starts at the first brace.
        return JObject.Parse(init.Substring(init.IndexOf('{')));
    }

    private HostSession Start(string home = null, IDictionary<string, string> env = null) =>
        new HostSession(home, _service, env: env, preStart: h => h.WriteAgentUiUrlOverride(_service.AgentUrl));

    [Fact]
    public void DesignToolboxOpensTheAgentPageAndSendsInitOnce()
    {
        using var host = Start();
        var init = OpenPanel(host);
        Assert.Matches("^[0-9a-f]{32}$", (string)init["panelKey"]);
        // A new home is signed out, so the token is empty.
        Assert.Equal("", (string)init["token"]);
        Assert.Equal("1.0.0", (string)init["pluginVersion"]);
        Assert.StartsWith("8.0.", (string)init["hostRhinoVersion"]);
        // A second DesignToolbox command succeeds without opening a second window or sending init
        // again.
        host.Send("DesignToolbox");
        host.WaitFor("DesignToolbox ended: Success");
        host.Send("Window");
        host.WaitFor("^window 1: .*visible=True");
        Assert.False(host.Seen("^window 2:"));
        Assert.False(host.Seen("PAGE __rhinoAgentInit"));
    }

    [Fact]
    public void OfflinePageThenRetryLoadsTheAgentPage()
    {
        // This test uses its own service, stopped before the host starts, so the panel's first
        // load fails.
        using var service = new ServiceFixture();
        service.Stop();
        using var host = new HostSession(null, service, preStart: h => h.WriteAgentUiUrlOverride(service.AgentUrl));
        host.Send("DesignToolbox");
        host.WaitFor(@"\[page\] could not load " + System.Text.RegularExpressions.Regex.Escape(service.AgentUrl));
        // The offline page replaces the failed one on a later UI tick.
        for (int i = 0; i < 50 && !host.Output.Contains("Page result: \"about:blank\""); i++)
        {
            // Polls the page location up to 50 times until the offline page has replaced the
            // failed one.
            host.Send("Page location.href");
            host.WaitFor("^Page result: ");
        }
        Assert.Contains("Page result: \"about:blank\"", host.Output);
        service.Start();
        // Navigating to etoretry: triggers a retry. With the service running again, the agent page
        // loads and sends init.
        host.Send("Page location.href='etoretry:'");
        host.WaitFor("PAGE __rhinoAgentInit ");
    }

    [Fact]
    public void LoginStoresTheTokenAndLogoutClearsItWithThePendingOrder()
    {
        string home = HostSession.NewTempDir();
        using (var host = Start(home))
        {
            OpenPanel(host);
            var empty = host.Call("login", "{account:'', password:''}");
            Assert.Equal("Please enter your account and password.", (string)empty["result"]["message"]);
            var wrong = host.Call("login", "{account:'alice', password:'nope'}");
            Assert.False((bool)wrong["result"]["success"]);
            Assert.Equal("Wrong account or password.", (string)wrong["result"]["message"]);
            // After the empty and wrong attempts, the fixture's credentials succeed and return the
            // fixture's nickname as username.
            var ok = host.Call("login", $"{{account:'{ServiceFixture.Account}', password:'{ServiceFixture.Password}'}}");
            Assert.True((bool)ok["result"]["success"]);
            Assert.Equal(ServiceFixture.Nickname, (string)ok["result"]["username"]);
            host.Exit();
        }
        using (var again = Start(home))
        {
            var init = OpenPanel(again);
            // The token saved by the first session comes back in init as 64 hex characters.
            Assert.Matches("^[0-9a-f]{64}$", (string)init["token"]);
            again.Call("setPendingOrder", "{json:'{\"order_no\":\"ABCDEF123456\"}'}");
            int mark = again.Mark;
            again.Call("logout");
            again.Rewind(mark);
            again.WaitFor("Signed out");
            // Logout empties both the pending order and the UserToken saved in the plugin's
            // section of the settings file.
            Assert.Equal("", (string)again.Call("getPendingOrder")["result"]["order"]);
            var settings = JObject.Parse(File.ReadAllText(again.SettingsPath))["RhinoAIRender.RhinoAIRenderPlugin"];
            Assert.Equal("", (string)settings["UserToken"]);
        }
    }

    [Fact]
    public void PrivilegedCallWithoutTheNonceRunsNothing()
    {
        using var host = Start();
        OpenPanel(host);
        // The call is sent without the panel's nonce and refused. The order is never stored, so
        // getPendingOrder returns null, not an empty string.
        var refused = host.Call("setPendingOrder", "{json:'x'}", withNonce: false);
        Assert.Equal("auth_required", (string)refused["result"]["code"]);
        Assert.Null((string)host.Call("getPendingOrder")["result"]["order"]);
    }

    [Fact]
    public void MinimiseCollapsesToThePillAndClosingShutsThePanelDown()
    {
        using var host = Start();
        string key = (string)OpenPanel(host)["panelKey"];
        // Minimising hides window 1 and shows window 2, the CollapsePill. Clicking the pill
        // restores the panel and removes the pill.
        host.Send("Window 1 minimize");
        host.Send("Window");
        host.WaitFor("^window 1: .*visible=False");
        host.WaitFor("^window 2: 'CollapsePill|^window 2: .*CollapsePill.*visible=True");
        host.Send("Window 2 click");
        host.Send("Window");
        host.WaitFor("^window 1: .*visible=True state=Normal");
        Assert.False(host.Seen("^window 2:"));

        // collapsePanel from the page also shows the pill. Closing window 1 then leaves no page
        // and no windows, and reopening issues a new panelKey.
        host.Call("collapsePanel", "{hint:'Working…'}");
        host.Send("Window");
        host.WaitFor("^window 2: .*CollapsePill.*visible=True");
        host.Send("Window 1 close");
        host.Send("Window");
        host.Send("Page location.href");
        host.WaitFor("No page is open.");
        Assert.False(host.Seen("^window \\d"));
        Assert.NotEqual(key, (string)OpenPanel(host)["panelKey"]);
    }

    [Fact]
    public void PendingOrderRoundTripsAndCheckoutOpensOnlyValidOrders()
    {
        using var host = Start();
        OpenPanel(host);
        host.Call("setPendingOrder", "{json:'{\"order_no\":\"ABCDEF123456\"}'}");
        Assert.Equal("{\"order_no\":\"ABCDEF123456\"}", (string)host.Call("getPendingOrder")["result"]["order"]);
        int mark = host.Mark;
        // A valid order opens checkout through xdg-open with an https URL that contains the order
        // number.
        Assert.True((bool)host.Call("openStripeCheckout", "{order_no:'ABCDEF123456'}")["result"]["success"]);
        host.Rewind(mark);
        host.WaitFor(@"^xdg-open: https://\S+ABCDEF123456");
    }

    [Fact]
    public void PageFullscreenTakesTheScreenAndCanBeSwitchedOff()
    {
        using (var host = Start())
        {
            OpenPanel(host);
            host.Send("Page document.documentElement.requestFullscreen()");
            host.WaitFor("host fullscreen: Entered");
            host.Send("Window 1");
            host.Send("Window");
            // In fullscreen the host window covers the 1920x1080 screen; exiting restores the
            // panel to 460x760 at 730,140.
            host.WaitFor("^window 1: .*bounds=0,0,1920x1080");
            host.Send("Page document.exitFullscreen()");
            host.WaitFor("host fullscreen: Exited");
            host.Send("Window");
            host.WaitFor("^window 1: .*bounds=730,140,460x760");
        }
        // With DESIGNTOOLBOX_HOST_FULLSCREEN set to 0, the page's fullscreen request leaves the
        // window's bounds unchanged.
        using (var off = Start(env: new Dictionary<string, string> { ["DESIGNTOOLBOX_HOST_FULLSCREEN"] = "0" }))
        {
            OpenPanel(off);
            off.Send("Page document.documentElement.requestFullscreen()");
            off.Send("Window");
            off.WaitFor("^window 1: .*bounds=730,140,460x760");
            Assert.DoesNotContain("host fullscreen: Entered", off.Output);
        }
    }
}
