using System;

namespace RhinoAIRender.Agent
{
    /// <summary>
    /// Fire-and-forget progress hook for the send card. Pushes the scripts built by
    /// <see cref="AttachPreview"/>. A broken push must never fail an attach — pushes are
    /// best-effort and exceptions are swallowed.
    /// </summary>
    internal sealed class AttachProgressReporter
    {
        private readonly string _id;
        private readonly Action<string> _push;

        private AttachProgressReporter(string id, Action<string> push)
        {
            _id = id;
            _push = push;
        }

        /// <summary>Returns null when the feature is off (no id, or no push channel).</summary>
        internal static AttachProgressReporter Create(string id, Action<string> push)
        {
            // Callers must handle a null reporter; there is no disabled instance.
            return string.IsNullOrEmpty(id) || push == null
                ? null
                : new AttachProgressReporter(id, push);
        }

        internal void Picked(int count) => TryPush(AttachPreview.BuildPickedScript(_id, count));

        internal void Preview(int index, string dataUrl)
        {
            TryPush(AttachPreview.BuildPreviewScript(_id, index, dataUrl));
        }

        private void TryPush(string script)
        {
            if (script == null) return;
            // The push delegate can run against a page that is gone; errors are dropped.
            try { _push(script); }
            catch { /* fire-and-forget: never fail an attach on a push error */ }
        }
    }
}
