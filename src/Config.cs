/*
 * Holds the plugin's fixed service addresses, the page and endpoint URLs built from them, the
 * render mode presets, and the resolved agent UI address. The agent UI address starts as the
 * production channel. Initialize and ApplyUiChannelSetting both store the caller's channel setting
 * and then call ResolveUiChannel to recompute it. Initialize also rereads the override file, so it
 * must run before AgentUiUrl is read for that file to take effect.
 */
namespace RhinoAIRender
{
    public static class Config
    {
        /// <summary>
        /// When DESIGNTOOLBOX_BASE_URL is set, it replaces the default root for every Endpoints
        /// entry and for WebsiteUrl and RechargeUrl; it is read once, at type initialization.
        /// </summary>
        public static string BaseUrl { get; private set; } = Environment.GetEnvironmentVariable("DESIGNTOOLBOX_BASE_URL") ?? "https://obnorex.ai";
        public static string AppUrl { get; private set; } = "https://app.obnorex.ai";
        public static string AgentBaseUrl { get; private set; } = "https://api.obnorex.ai";

        private static string _agentUiUrlOverride;
        private static string _uiChannelSetting;
        public static string AgentUiUrl => UiChannelState.Url;
        /// <summary>
        /// Starts as the production channel from its build default, so AgentUiUrl is AppUrl plus
        /// ProdPath until Initialize or ApplyUiChannelSetting replaces it.
        /// </summary>
        public static UiChannelResolution UiChannelState { get; private set; } =
            UiChannel.Resolve(null, null, "prod", "https://app.obnorex.ai");
        public static bool DebugErrors { get; private set; } = false;

        public static void Initialize(string uiChannelSetting = null)
        {
            _uiChannelSetting = uiChannelSetting;
            _agentUiUrlOverride = ReadAgentUiUrlOverride();
            ResolveUiChannel();
        }

        // The agentUiUrl override file: a non-empty first line replaces the channel's address.
        public static string AgentUiUrlOverridePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DesignToolbox", "agentUiUrl.txt");

        private static string ReadAgentUiUrlOverride()
        {
            // Returns the trimmed first line, or null when the file is missing, empty or
            // unreadable; a whitespace-only line becomes an empty string, which Resolve treats as
            // no override.
            try { return File.Exists(AgentUiUrlOverridePath) ? File.ReadLines(AgentUiUrlOverridePath).FirstOrDefault()?.Trim() : null; }
            catch { return null; }
        }

        // 立即把新的设置值生效：
        // re-resolve and return the new resolution.
        public static UiChannelResolution ApplyUiChannelSetting(string uiChannelSetting)
        {
            _uiChannelSetting = uiChannelSetting;
            return ResolveUiChannel();
        }

        // Shared resolve: 官方构建忽略已保存设置，overrideUrl 仍然优先。
        private static UiChannelResolution ResolveUiChannel()
        {
            // With Prod passed as the build default, IsOfficialBuild is true, so the stored
            // setting is discarded here and the channel always resolves to prod; only the override
            // file changes the resulting address.
            var setting = UiChannel.EffectiveSettingForLoad(_uiChannelSetting, UiChannel.Prod);
            UiChannelState = UiChannel.Resolve(_agentUiUrlOverride, setting, UiChannel.Prod, AppUrl);
            return UiChannelState;
        }

        // Fixed user-facing URLs
        public static string RenderPageUrl => $"{AppUrl}/rhino/tool/?v=1.0.0";
        public static string WebsiteUrl => $"{BaseUrl}/plugins/rhino-ai-render";
        public static string RechargeUrl => $"{BaseUrl}/pricing";

        public static class Endpoints
        {
            /// <summary>
            /// Each getter interpolates BaseUrl at call time rather than caching the result.
            /// </summary>
            public static string UserInfo => $"{BaseUrl}/api/rhino/user/info";
            public static string RenderSubmit => $"{BaseUrl}/api/rhino/render/submit";
            public static string RenderStatus => $"{BaseUrl}/api/rhino/render/status";
            public static string RenderResult => $"{BaseUrl}/api/rhino/render/result";
            public static string RenderStyles => $"{BaseUrl}/api/rhino/render/styles";
            public static string GrasshopperList => $"{BaseUrl}/api/grasshopper/scripts/list";
            public static string GrasshopperExecute => $"{BaseUrl}/api/grasshopper/scripts/execute";
        }

        /// <summary>
        /// Price rises 6, 10, 18 as resolution rises 1K, 2K, 4K; these are public static fields, so
        /// any caller can replace them.
        /// </summary>
        public static class RenderModes
        {
            public static RenderModeInfo Fast = new RenderModeInfo
            {
                Id = "rh-render-fast",
                Name = "快速渲染",
                Price = 6,
                Resolution = "1K",
                Description = "1024x1024 分辨率，快速出图"
            };
            
            public static RenderModeInfo Quality = new RenderModeInfo
            {
                Id = "rh-render-quality",
                Name = "高质量渲染",
                Price = 10,
                Resolution = "2K",
                Description = "2048x2048 分辨率，高质量效果"
            };
            
            public static RenderModeInfo Ultra = new RenderModeInfo
            {
                Id = "rh-render-ultra",
                Name = "超高清渲染",
                Price = 18,
                Resolution = "4K",
                Description = "4096x4096 分辨率，专业级输出"
            };
        }

        public class RenderModeInfo
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public int Price { get; set; }
            public string Resolution { get; set; }
            public string Description { get; set; }
        }
    }
}
