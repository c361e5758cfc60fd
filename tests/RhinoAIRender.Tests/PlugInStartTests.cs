/*
 * Starts the plug-in inside a HostSession, drives its commands by sending text lines, and checks
 * the host's output by regular expression and the settings file the host saves. Tests read that
 * file through Settings after a command or an exit, so the assertions see what the plug-in last
 * persisted. The first test reuses one home directory across two sessions to check what survives a
 * restart.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace RhinoAIRender.Tests;

/// <summary>The plug-in as Rhino loads it, its channel command and its web-page commands, run from the host.</summary>
public class PlugInStartTests
{
    private const string Section = "RhinoAIRender.RhinoAIRenderPlugin";

    /// <summary>
    /// Re-reads the file on each call so it sees the latest save; the cast yields null when the
    /// plug-in's section is absent.
    /// </summary>
    private static JObject Settings(HostSession host) => (JObject)JObject.Parse(File.ReadAllText(host.SettingsPath))[Section];

    [Fact]
    public void LoadClearsStaleChannelLoadsTokenRegistersToolbarOnceAndKeepsTokenOverRestart()
    {
        string home = HostSession.NewTempDir();
        Directory.CreateDirectory(Path.Combine(home, "rhinohost"));
        // Seeds a stale ui_channel of beta and a token before the first start, so the test can
        // show load clearing the one and keeping the other.
        File.WriteAllText(Path.Combine(home, "rhinohost/settings.json"),
            new JObject { [Section] = new JObject { ["ui_channel"] = "beta", ["UserToken"] = "tok-1" } }.ToString());

        using (var host = new HostSession(home))
        {
            Assert.Matches(@"Rhino AI Agent v\d+\.\d+\.\d+ loading", host.Output);
            Assert.Contains("API endpoint: https://", host.Output);
            host.WaitFor("User token loaded");
            host.WaitFor("Toolbar group DesignToolbox shown");
            host.Exit();
            Assert.Contains("=== Rhino AI Agent unloaded ===", host.Output);
            var settings = Settings(host);
            // The seeded beta was replaced by an empty string, not removed, so the key is still
            // present.
            Assert.Equal("", (string)settings["ui_channel"]);
            Assert.Equal("true", (string)settings["toolbar_shown_once"]);
        }
        using (var again = new HostSession(home))
        {
            again.WaitFor("User token loaded");
            // WaitFor cannot prove a line is absent, so the pause gives a late toolbar message
            // time to appear before DoesNotContain checks; toolbar_shown_once saved by the first
            // session is what should keep it away.
            Thread.Sleep(1000);
            Assert.DoesNotContain("Toolbar group DesignToolbox shown", again.Output);
            Assert.Equal("tok-1", (string)Settings(again)["UserToken"]);
        }
    }

    [Fact]
    public void ChannelCommandEchoesAndSavesOnlyKnownAnswers()
    {
        using var host = new HostSession();
        host.Send("DesignToolboxChannel");
        host.WaitFor("UI channel .*Prod Beta Show");
        host.Send("Beta");
        host.WaitFor(@"UI channel set to beta\.");
        host.WaitFor(@"UI channel: prod \(source: build default\)");
        host.WaitFor(@"UI address: https://.*/rhino/agent/");
        // The answer Beta is saved lowercase.
        Assert.Equal("beta", (string)Settings(host)["ui_channel"]);

        host.Send("DesignToolboxChannel");
        // An empty answer saves nothing and only prints the current state.
        host.Send("");
        host.WaitFor(@"UI channel: prod \(source: build default\)");

        host.Send("DesignToolboxChannel");
        host.Send("Prod");
        host.WaitFor(@"UI channel set to prod\.");
        host.Send("DesignToolboxChannel");
        // An unknown answer cancels the command and leaves the saved prod value in place.
        host.Send("sideways");
        host.WaitFor("DesignToolboxChannel ended: Cancel");
        Assert.Equal("prod", (string)Settings(host)["ui_channel"]);
    }

    [Fact]
    public void OverrideFileReplacesTheAgentAddress()
    {
        string home = HostSession.NewTempDir();
        // preStart writes the override before the host starts, so the plug-in sees it at load.
        using var host = new HostSession(home, preStart: h => h.WriteAgentUiUrlOverride("https://127.0.0.1:9/custom/"));
        host.Send("DesignToolboxChannel");
        host.Send("Show");
        host.WaitFor(@"UI channel: prod \(source: override file\)");
        host.WaitFor(@"UI address: https://127\.0\.0\.1:9/custom/");
    }

    [Fact]
    public void WebPagesGoToTheBrowserAndAMissingLauncherIsOnlyLogged()
    {
        using (var host = new HostSession())
        {
            host.Send("AIWeb");
            host.WaitFor(@"^xdg-open: https://\S+/plugins/rhino-ai-render$");
            int mark = host.Mark;
            host.Send("AILearn");
            host.WaitFor("AILearn ended: Success");
            // AILearn prints its browser line before its end line, so rewinding to the mark taken
            // before sending lets the search start again after WaitFor has already passed it.
            host.Rewind(mark);
            host.WaitFor(@"^xdg-open: https://\S+/ai-courses$");
        }
        // No launcher and a PATH with nothing in it, so the page cannot be opened; the failure is
        // only printed and the command still ends in Success.
        using (var bare = new HostSession(launcher: "none", path: "/nonexistent"))
        {
            bare.Send("AIWeb");
            bare.WaitFor(@"\[DesignToolbox\] could not open https://\S+/plugins/rhino-ai-render");
            bare.WaitFor("AIWeb ended: Success");
        }
    }
}
