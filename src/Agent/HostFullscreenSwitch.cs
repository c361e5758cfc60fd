namespace RhinoAIRender.Agent
{
    /// <summary>
    /// The release switch for DesignToolbox Home's in-window Rhino fullscreen.
    /// On unless explicitly turned off.
    /// </summary>
    internal static class HostFullscreenSwitch
    {
        internal const bool DefaultEnabled = true;

        internal const string EnvironmentVariable = "DESIGNTOOLBOX_HOST_FULLSCREEN";

        internal static bool Resolve(string environmentValue)
        {
            // An unset or blank variable keeps the switch on.
            if (string.IsNullOrWhiteSpace(environmentValue))
                return DefaultEnabled;

            string value = environmentValue.Trim();
            // The digits are matched exactly; the words ignore case, so "OFF" and "Off" also
            // disable the switch.
            if (value == "0"
                || Eq(value, "false")
                || Eq(value, "off")
                || Eq(value, "no"))
            {
                return false;
            }

            if (value == "1"
                || Eq(value, "true")
                || Eq(value, "on")
                || Eq(value, "yes"))
            {
                return true;
            }

            // Unknown values preserve the shipped behavior rather than disabling
            // the switch from a typo.
            return DefaultEnabled;
        }

        private static bool Eq(string a, string b)
        {
            return string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
