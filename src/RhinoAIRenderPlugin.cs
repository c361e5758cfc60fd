/*
 * Starts the plugin with Rhino. It settles the stored UI channel value, logs the version and
 * endpoint, hands the raw value to Config.Initialize, restores the saved token, and retries
 * toolbar registration on idle events. PluginVersionInfo yields the version by trying the
 * informational, file and assembly versions in order. Token and pending-order state live in the
 * plugin's persistent settings, reached through the static Instance, and the token is written back
 * on shutdown.
 */
using System;
using Rhino;
using RhinoAIRender.UI;

namespace RhinoAIRender
{
    /// <summary>
    /// Release version detection. Reads the assembly's informational,
    /// file and assembly versions in turn and normalizes the first usable
    /// one to <c>x.y.z</c> with an optional channel suffix.
    /// </summary>
    internal static class PluginVersionInfo
    {
        /// <summary>
        /// FromAssembly also skips any candidate that normalizes to this value, so a source stamped
        /// 0.0.0 falls through to the next one.
        /// </summary>
        public const string Unknown = "0.0.0";

        // \d+.\d+.\d+[.\d+] optional [-suffix]; build metadata after '+' is dropped.
        private static readonly System.Text.RegularExpressions.Regex VersionShape =
            new System.Text.RegularExpressions.Regex(
                @"^(\d+)\.(\d+)\.(\d+)(?:\.\d+)?(-[0-9A-Za-z][0-9A-Za-z.\-]*)?$",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        public static string Normalize(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            string t = raw.Trim();
            int plus = t.IndexOf('+');
            if (plus >= 0) t = t.Substring(0, plus);

            var m = VersionShape.Match(t);
            if (!m.Success) return null;
            // 4-seg norm -> 三段 canonical; channel suffix preserved.
            return m.Groups[1].Value + "." + m.Groups[2].Value + "." +
                   m.Groups[3].Value + m.Groups[4].Value;
        }

        /// <summary>
        /// The result is never null: a null assembly or no usable candidate gives Unknown.
        /// </summary>
        public static string FromAssembly(System.Reflection.Assembly asm)
        {
            if (asm == null) return Unknown;
            foreach (var candidate in Candidates(asm))
            {
                string norm = Normalize(candidate);
                if (norm != null && norm != Unknown) return norm;
            }
            return Unknown;
        }

        private static string[] Candidates(System.Reflection.Assembly asm)
        {
            string info = null, file = null, asmName = null;
            try {
                info = System.Reflection.CustomAttributeExtensions
                    .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>(asm)
                    ?.InformationalVersion;
            } catch { }
            try {
                file = System.Reflection.CustomAttributeExtensions
                    .GetCustomAttribute<System.Reflection.AssemblyFileVersionAttribute>(asm)
                    ?.Version;
            } catch { }
            try {
                asmName = asm.GetName()?.Version?.ToString();
            } catch { }

            return new[] { info, file, asmName };
        }
    }

    public class RhinoAIRenderPlugin : Rhino.PlugIns.PlugIn
    {
        /// <summary>
        /// Computed once by the static initializer, before any plugin instance exists.
        /// </summary>
        public static readonly string PluginVersion =
            PluginVersionInfo.FromAssembly(typeof(RhinoAIRenderPlugin).Assembly);

        /// <summary>
        /// Counts idle passes where registration returned false; it is compared against
        /// ToolbarIdleAttemptBudget.
        /// </summary>
        private static int _toolbarIdleAttempts;
        private const int ToolbarIdleAttemptBudget = 40;

        public static RhinoAIRenderPlugin Instance { get; private set; }

        public RhinoAIRenderPlugin()
        {
            Instance = this;
        }

        public override Rhino.PlugIns.PlugInLoadTime LoadTime => Rhino.PlugIns.PlugInLoadTime.AtStartup;

        protected override Rhino.PlugIns.LoadReturnCode OnLoad(ref string errorMessage)
        {
            try
            {
                // Reconcile the persisted UI-channel setting
                // before Config.Initialize uses it.
                string raw = ReadUiChannelSetting();
                // The stale check and the effective value both use the "prod" default, and
                // Config.Initialize below still receives raw, not the cleared value.
                if (UiChannel.ShouldClearStaleSetting(raw, "prod"))
                {
                    ClearUiChannelSetting();
                }
                bool isBeta = UiChannel.Resolve(
                    null,
                    UiChannel.EffectiveSettingForLoad(raw, "prod"),
                    "prod",
                    Config.AppUrl).IsBeta;

                RhinoApp.WriteLine($"=== Rhino AI Agent v{PluginVersion}" +
                    $"{(isBeta ? " [beta]" : "")} loading ===");
                RhinoApp.WriteLine($"Rhino version: {RhinoApp.Version}");
                RhinoApp.WriteLine($"Plugin path: {this.Assembly.Location}");

                Config.Initialize(raw);
                RhinoApp.WriteLine($"API endpoint: {Config.BaseUrl}");

                // Load saved token
                LoadUserToken();

                // Keep trying to register the toolbar on idle until it
                // succeeds or the attempt budget runs out.
                RhinoApp.Idle += OnIdleEnsureToolbar;

                RhinoApp.WriteLine("=== Rhino AI Agent loaded ===");
                return Rhino.PlugIns.LoadReturnCode.Success;
            }
            catch (Exception ex)
            {
                // Any exception above aborts loading, and ErrorShowDialog makes Rhino report
                // errorMessage. Because the handler is attached near the end, an earlier failure
                // means no idle retries.
                errorMessage = $"Plugin failed to load: {ex.Message}";
                RhinoApp.WriteLine($"Error: {errorMessage}");
                return Rhino.PlugIns.LoadReturnCode.ErrorShowDialog;
            }
        }

        private static void OnIdleEnsureToolbar(object sender, EventArgs e)
        {
            // Starts true, so an exception from EnsureRegistered, swallowed below, counts as done
            // and detaches the handler instead of retrying.
            bool registered = true;
            try
            {
                registered = ToolbarInstaller.EnsureRegistered(Instance?.Assembly?.Location);
            }
            catch { }
            // Success short-circuits the increment. The counter reaches 40 on the 40th failed
            // attempt, and the handler detaches then.
            if (registered || ++_toolbarIdleAttempts >= ToolbarIdleAttemptBudget)
            {
                RhinoApp.Idle -= OnIdleEnsureToolbar;
            }
        }

        protected override void OnShutdown()
        {
            try
            {
                SaveUserToken();
                RhinoApp.WriteLine("=== Rhino AI Agent unloaded ===");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Shutdown error: {ex.Message}");
            }
            // Runs even when saving throws, because the catch above swallows the error.
            base.OnShutdown();
        }

        /// <summary>Current user token</summary>
        public string UserToken { get; set; }

        /// <summary>Whether logged in</summary>
        public bool IsLoggedIn => !string.IsNullOrEmpty(UserToken);

        private string ReadUiChannelSetting()
        {
            // A settings error is treated like a missing value.
            try
            {
                // GetString(key, default)
                return base.Settings.GetString("ui_channel", null);
            }
            catch { return null; }
        }

        private void ClearUiChannelSetting()
        {
            try
            {
                base.Settings.SetString("ui_channel", "");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine(
                    $"Failed to clear stale UI channel setting: {ex.Message}");
            }
        }

        private void LoadUserToken()
        {
            try
            {
                // Read from Rhino Settings
                UserToken = base.Settings.GetString("UserToken", null);
                if (!string.IsNullOrEmpty(UserToken))
                {
                    RhinoApp.WriteLine("User token loaded");
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Failed to load user token: {ex.Message}");
            }
        }

        private void SaveUserToken()
        {
            try
            {
                // Null or empty tokens are not written, so the previously stored value stays in
                // place.
                if (!string.IsNullOrEmpty(UserToken))
                {
                    base.Settings.SetString("UserToken", UserToken);
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Failed to save user token: {ex.Message}");
            }
        }

        /// <summary>Set user token (for OAuth/signin or manual paste)</summary>
        public void SetUserToken(string token)
        {
            // Persists at once instead of waiting for shutdown; a null or empty token changes
            // memory only.
            UserToken = token;
            SaveUserToken();
            RhinoApp.WriteLine($"User token updated");
        }

        /// <summary>Sign out — clears token and pending order</summary>
        public void Logout()
        {
            UserToken = null;
            // Writes "" directly, since SaveUserToken skips empty tokens and would leave the old
            // one stored.
            base.Settings.SetString("UserToken", "");
            base.Settings.SetString("PendingOrder", "");
            RhinoApp.WriteLine("Signed out");
        }

        /// <summary>Store pending order response so user can resume</summary>
        public void SetPendingOrder(string json)
        {
            try
            {
                // Null is stored as "", the same value Logout writes.
                base.Settings.SetString("PendingOrder", json ?? "");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Failed to save pending order: {ex.Message}");
            }
        }

        public string GetPendingOrder()
        {
            try
            {
                // Null when the key was never set or reading throws.
                return base.Settings.GetString("PendingOrder", null);
            }
            catch { return null; }
        }
    }
}
