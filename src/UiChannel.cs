/*
 * Turns a saved channel value, a build default and an optional override address into the agent UI
 * channel and address. It also supplies the helpers around that choice: normalization, URL
 * building, command parsing, the rule that official builds discard saved settings, and an origin
 * comparison. UiChannel's members are static and keep no state; Config holds the resulting
 * UiChannelResolution. Channel strings are reduced by Normalize to "prod", "beta" or null before
 * they are compared.
 */
using System;

namespace RhinoAIRender
{
    public enum UiChannelSource
    {
        OverrideFile,
        Setting,
        BuildDefault
    }

    /// <summary>
    /// Immutable result of Resolve: the channel, where the choice came from, and the address to
    /// open; Url may be an override that does not match Channel.
    /// </summary>
    public sealed class UiChannelResolution
    {
        public UiChannelResolution(string channel, UiChannelSource source, string url)
        {
            Channel = channel;
            Source = source;
            Url = url;
        }

        public string Channel { get; }

        public UiChannelSource Source { get; }

        public string Url { get; }

        public bool IsBeta => string.Equals(Channel, UiChannel.Beta, StringComparison.Ordinal);
    }

    public static class UiChannel
    {
        public const string Prod = "prod";
        public const string Beta = "beta";
        public const string SettingKey = "ui_channel";
        public const string ProdPath = "/rhino/agent/";
        public const string BetaPath = "/rhino/agent-beta/";
        /// <summary>
        /// Trims and lowercases with the invariant culture, then keeps only the two known channels;
        /// " Beta " gives "beta", while "staging" or an empty string gives null.
        /// </summary>
        public static string Normalize(string value) { if (value == null) return null; var v = value.Trim().ToLowerInvariant(); return (v == Prod || v == Beta) ? v : null; }
        /// <summary>
        /// A null appUrl counts as empty and trailing slashes are removed before the path is
        /// appended, so "A/" with "BETA" gives "A/rhino/agent-beta/"; any channel that is not beta,
        /// null included, gets ProdPath.
        /// </summary>
        public static string UrlFor(string appUrl, string channel) { return (appUrl ?? "").TrimEnd('/') + (Normalize(channel) == Beta ? BetaPath : ProdPath); }
        // 纯解析：overrideUrl 最优先 → 已保存设置 → 构建默认。
        public static UiChannelResolution Resolve(string overrideUrl, string settingValue, string buildDefault, string appUrl)
        {
            var saved = Normalize(settingValue);
            var channel = saved ?? Normalize(buildDefault) ?? Prod;
            // The override decides the address, but the channel is still computed from the
            // setting, so an override plus setting "beta" reports Channel beta and IsBeta true.
            if (!string.IsNullOrWhiteSpace(overrideUrl)) return new UiChannelResolution(channel, UiChannelSource.OverrideFile, overrideUrl);
            return new UiChannelResolution(channel, saved != null ? UiChannelSource.Setting : UiChannelSource.BuildDefault, UrlFor(appUrl, channel));
        }
        public static string DescribeSource(UiChannelSource source) { if (source == UiChannelSource.OverrideFile) return "override file"; if (source == UiChannelSource.Setting) return "setting"; return "build default"; }
        // 命令解析：prod / beta 明确切换；show 只显示当前通道；其它返回 false。
        public static bool TryParseCommandOption(string name, out UiChannelCommandAction action)
        {
            // action is set to Show before any check, so it is Show whenever false is returned.
            action = UiChannelCommandAction.Show;
            if (name == null) return false;
            switch (name.Trim().ToLowerInvariant())
            {
                case Prod: action = UiChannelCommandAction.Prod; return true;
                case Beta: action = UiChannelCommandAction.Beta; return true;
                case "show": action = UiChannelCommandAction.Show; return true;
                default: return false;
            }
        }
        // 构建默认不是 beta 即视为官方构建。
        public static bool IsOfficialBuild(string buildDefault) { return Normalize(buildDefault) != Beta; }
        // 官方构建忽略持久化设置；非官方构建原样返回存储值。
        public static string EffectiveSettingForLoad(string storedSetting, string buildDefault) { return IsOfficialBuild(buildDefault) ? null : storedSetting; }
        // 官方构建存储了任何非空值 → 需要清回空。
        public static bool ShouldClearStaleSetting(string storedSetting, string buildDefault) { return IsOfficialBuild(buildDefault) && !string.IsNullOrEmpty(storedSetting); }
        // exact-origin 判定：scheme + host + port 必须全等（大小写不敏感），path 被忽略。
        // 解析失败/空输入返回 false。
        public static bool IsSameOrigin(Uri candidate, string trustedUrl)
        {
            if (candidate == null || string.IsNullOrEmpty(trustedUrl)) return false;
            try
            {
                var trusted = new Uri(trustedUrl);
                // Uri reports the scheme's default port when none is written, so an https address
                // with and without :443 compares equal; a relative candidate throws on Scheme and
                // lands in the catch.
                return string.Equals(candidate.Scheme, trusted.Scheme, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(candidate.Host, trusted.Host, StringComparison.OrdinalIgnoreCase)
                    && candidate.Port == trusted.Port;
            }
            catch { return false; }
        }
    }
}
