/*
 * Decides which captured command-window lines are dropped before scanning: those starting,
 * case-sensitively, with the command echo prefix or the plugin's own prefix.
 */
using System;

namespace RhinoAIRender.Agent
{
    internal static class CommandOutputFilter
    {
        internal const string PluginPrefix = "[DesignToolbox]";
        internal const string PerfPrefix = "[DesignToolbox][perf]";
        private const string EchoPrefix = "Command:";

        internal static bool IsPluginOwnLine(string line)
        {
            return line != null && line.StartsWith(PluginPrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// A null line is kept rather than dropped; callers decide how to treat it.
        /// </summary>
        internal static bool ShouldDrop(string line)
        {
            if (line == null)
            {
                return false;
            }
            return line.StartsWith(EchoPrefix, StringComparison.Ordinal) || IsPluginOwnLine(line);
        }
    }
}
