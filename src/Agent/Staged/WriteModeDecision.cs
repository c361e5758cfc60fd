using System.Collections.Concurrent;

namespace RhinoAIRender.Agent.Staged
{
    /// <summary>
    /// Classification of ONE script-ok run for result assembly (Rhino-free).
    /// <list type="bullet">
    ///   <item><term>direct</term><description>the script never used <c>global.dtb</c>: the existing
    ///   direct-write contract describes the run.</description></item>
    ///   <item><term>staged</term><description>the script used <c>global.dtb</c>: nothing was in the document
    ///   until the validated commit; the result's counts/summary/objects describe that commit.</description></item>
    ///   <item><term>mixed</term><description>the script used <c>global.dtb</c> AND changed the document
    ///   directly: those direct changes are not validated and not listed in the result.</description></item>
    /// </list>
    /// The direct check reports whether the document changed outside the staged path (clean / changed /
    /// blind when it could not tell).
    /// </summary>
    public static class WriteModeDecision
    {
        /// <summary>No staged writing — the direct (existing) contract describes the run.</summary>
        public const string Direct = "direct";
        /// <summary>Writes went through the staged path.</summary>
        public const string Staged = "staged";
        /// <summary>The script wrote both staged and directly — partial mixed writes are NOT atomic.</summary>
        public const string Mixed = "mixed";
        /// <summary>direct_check: no direct change was seen.</summary>
        public const string CheckClean = "clean";
        /// <summary>direct_check: the document changed outside the staged path.</summary>
        public const string CheckChanged = "changed";
        /// <summary>direct_check: the check could not tell.</summary>
        public const string CheckBlind = "blind";

        /// <summary>
        /// Classify the direct check: "changed" wins, "blind" is the honest "could not tell" — never
        /// reported as clean.
        /// </summary>
        public static string DirectCheck(bool blind, bool changed)
        {
            // Changed outranks blind: a detected change is reported even if the check was also
            // partly blind.
            if (changed) return CheckChanged;
            // Clean is returned only when the check saw and was able to see; any doubt falls to
            // blind.
            if (!blind) return CheckClean;
            return CheckBlind;
        }

        /// <summary>
        /// The run's write_mode, decided from what actually happened:
        /// never used the session → <see cref="Direct"/>; used + direct_check "changed" →
        /// <see cref="Mixed"/>; used otherwise → <see cref="Staged"/>.
        /// </summary>
        public static string Decide(bool stagedUsed, string directCheck)
        {
            if (!stagedUsed) return Direct;
            // Blind counts as staged, not mixed; only a detected change makes a run mixed.
            return directCheck == CheckChanged ? Mixed : Staged;
        }
    }
}
