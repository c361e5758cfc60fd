using Newtonsoft.Json.Linq;

namespace RhinoAIRender.Agent
{
    // Opens the Rhino Package Manager on the DesignToolbox package. Rhino defines no public API to open
    // it, so it is driven with its own command (the standard Package Manager UI, never a downloaded .exe).
    // Decide() is a pure gate, unit-testable without a Rhino host.
    internal static class PackageManagerOpener
    {
        internal enum Decision
        {
            Open,
            RhinoBusy
        }

        public const string PackageName = "designtoolbox";
        /// <summary>
        /// The leading - runs the command's scripted form with no dialog prompts, and the
        /// underscores make the command names language-independent.
        /// </summary>
        public const string Script = "_-PackageManager _Search " + PackageName;
        public const string CodeRhinoBusy = "rhino_busy";

        // Refuse unless Rhino is idle: a nested or concurrent command is unsafe.
        internal static Decision Decide(int inCommand)
        {
            // Any zero or negative depth counts as idle; one or more running commands means busy.
            return inCommand <= 0 ? Decision.Open : Decision.RhinoBusy;
        }

        // A refusal carries a stable code so a caller never parses the message. ok:true is "the dialog
        // is open", never "a package was installed".
        internal static JObject BuildReply(Decision d)
        {
            // located:true always accompanies ok:true; no search result is checked here.
            if (d == Decision.Open) return new JObject { ["ok"] = true, ["located"] = true };
            return new JObject { ["ok"] = false, ["code"] = CodeRhinoBusy };
        }
    }
}
