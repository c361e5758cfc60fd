/*
 * Unit-tests UiChannel and CheckoutGuard without a host. It checks which page address and channel
 * come from an override, a saved setting and the build's channel, and when a stored channel is
 * ignored or cleared. It also covers how the command option parses, the same-origin rule, and
 * which order numbers may open checkout.
 */
using RhinoAIRender.Agent;
using Xunit;

namespace RhinoAIRender.Tests;

/// <summary>The rules the channel command, the panel's page address and the checkout rest on.</summary>
public class ChannelRuleTests
{
    [Fact]
    public void OverrideWinsThenSavedSettingThenBuildDefault()
    {
        var over = UiChannel.Resolve("https://x.test/page/", "beta", "beta", "https://app.test");
        Assert.Equal((UiChannelSource.OverrideFile, "https://x.test/page/", "beta"), (over.Source, over.Url, over.Channel));
        // A saved setting is trimmed and lower-cased into an agent-beta path under the base,
        // whether or not the base ends in a slash.
        var saved = UiChannel.Resolve(null, " Beta ", "prod", "https://app.test/");
        Assert.Equal((UiChannelSource.Setting, "https://app.test/rhino/agent-beta/"), (saved.Source, saved.Url));
        // A blank override and an unknown channel name fall back to the build default path.
        var unknown = UiChannel.Resolve("  ", "nightly", "prod", "https://app.test");
        Assert.Equal((UiChannelSource.BuildDefault, "https://app.test/rhino/agent/"), (unknown.Source, unknown.Url));
    }

    [Fact]
    public void AnOfficialBuildIgnoresAndClearsTheStoredChannel()
    {
        // On a prod build a stored channel is ignored on load and cleared; an empty stored value
        // needs no clearing.
        Assert.Null(UiChannel.EffectiveSettingForLoad("beta", "prod"));
        Assert.Equal("beta", UiChannel.EffectiveSettingForLoad("beta", "beta"));
        Assert.True(UiChannel.ShouldClearStaleSetting("prod", "prod"));
        Assert.False(UiChannel.ShouldClearStaleSetting("", "prod"));
        Assert.False(UiChannel.ShouldClearStaleSetting("beta", "beta"));
        Assert.True(UiChannel.TryParseCommandOption(" SHOW ", out var show));
        Assert.Equal(UiChannelCommandAction.Show, show);
        Assert.False(UiChannel.TryParseCommandOption("nightly", out _));
    }

    [Fact]
    public void SameOriginNeedsSchemeHostAndPort()
    {
        // Hosts match ignoring case, but a different port, a different scheme, or an address that
        // does not parse is not the same origin.
        Assert.True(UiChannel.IsSameOrigin(new Uri("https://App.test/other/path"), "https://app.test/rhino/agent/"));
        Assert.False(UiChannel.IsSameOrigin(new Uri("https://app.test:8443/"), "https://app.test/"));
        Assert.False(UiChannel.IsSameOrigin(new Uri("http://app.test/"), "https://app.test/"));
        Assert.False(UiChannel.IsSameOrigin(new Uri("https://app.test/"), "not a url"));
    }

    [Fact]
    public void CheckoutOpensOnlyOrderNumbersOfTheRightShape()
    {
        Assert.True(CheckoutGuard.TryBuildCheckoutUrl("ABCDEF123456", out var url));
        Assert.EndsWith("order_no=ABCDEF123456", url);
        // Null, empty, lower case, too short, a trailing newline and an ampersand are all refused,
        // and each leaves the url null.
        foreach (var bad in new[] { null, "", "abcdef123456", "ABC123", "ABCDEF123456\n", "ABCDEF12345&x=1" })
        {
            Assert.False(CheckoutGuard.TryBuildCheckoutUrl(bad, out var none));
            Assert.Null(none);
        }
    }
}
