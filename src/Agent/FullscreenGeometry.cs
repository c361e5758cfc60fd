using System;
using System.Collections.Generic;

namespace RhinoAIRender.Agent
{
    /// <summary>
    /// A plain integer rectangle, independent of System.Drawing and platform so the fullscreen
    /// geometry rules stay unit-testable offline.
    /// </summary>
    internal readonly struct PixelRect : IEquatable<PixelRect>
    {
        internal PixelRect(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        internal int Left { get; }
        internal int Top { get; }
        internal int Right { get; }
        internal int Bottom { get; }

        internal int Width => Right - Left;
        internal int Height => Bottom - Top;

        /// <summary>
        /// Width and height must both be strictly positive; default(PixelRect) is all zeros, so it
        /// is invalid.
        /// </summary>
        internal bool IsValid => Width > 0 && Height > 0;

        internal static PixelRect Intersect(PixelRect a, PixelRect b)
        {
            int left = Math.Max(a.Left, b.Left);
            int top = Math.Max(a.Top, b.Top);
            int right = Math.Min(a.Right, b.Right);
            int bottom = Math.Min(a.Bottom, b.Bottom);
            // A disjoint or merely touching pair returns default, which is invalid, so callers can
            // test IsValid.
            if (right <= left || bottom <= top) return default;
            return new PixelRect(left, top, right, bottom);
        }

        public bool Equals(PixelRect other) =>
            Left == other.Left && Top == other.Top && Right == other.Right && Bottom == other.Bottom;

        public override bool Equals(object obj) => obj is PixelRect other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(Left, Top, Right, Bottom);

        public override string ToString() => $"({Left},{Top})-({Right},{Bottom})";
    }

    /// <summary>
    /// Pure geometry and convergence rules for the desktop fullscreen pass-through.
    ///
    /// - <see cref="Matches"/> is exact equality.
    /// - <see cref="ApplyBounded"/> gives up instead of looping; it is not a promise the window will
    ///   ever match.
    /// - <see cref="IsReachable"/> proves a restored rectangle is where the user can still get at it,
    ///   not that it is fully onscreen.
    /// </summary>
    internal static class FullscreenGeometry
    {
        /// <summary>
        /// Bounded retry: re-apply, re-read, and give up after this many attempts instead of looping.
        /// Never claims the child will converge — a detached native child usually will not match.
        /// </summary>
        internal const int MaxApplyAttempts = 3;

        /// <summary>Smallest monitor side that is accepted.</summary>
        internal const int MinMonitorSide = 200;
        /// <summary>Largest monitor side that is accepted.</summary>
        internal const int MaxMonitorSide = 32768;

        /// <summary>How tall the top strip a restored dialog must leave on-screen is.</summary>
        internal const int GrabStripHeight = 32;

        /// <summary>How wide and tall the grab strip itself must be still visible: enough to click.</summary>
        internal const int MinGrabWidth = 64;
        internal const int MinGrabHeight = 16;

        /// <summary>
        /// Rejects a monitor rectangle that is degenerate, negative, or implausibly large.
        /// </summary>
        internal static bool IsPlausibleMonitor(PixelRect r) =>
            r.Width >= MinMonitorSide && r.Height >= MinMonitorSide &&
            r.Width <= MaxMonitorSide && r.Height <= MaxMonitorSide;

        /// <summary>
        /// Exact, full-precision equality.
        /// </summary>
        internal static bool Matches(PixelRect actual, PixelRect target) => actual.Equals(target);

        /// <summary>
        /// Applies <paramref name="target"/> and re-reads the result, at most
        /// <paramref name="maxAttempts"/> times, with no sleeping between attempts.
        ///
        /// Returns true only when a read-back actually Matched. Returns false when the set never
        /// converged, when the set is refused, and when the set throws. The caller must treat false as
        /// "best effort, give up" rather than waiting or retrying.
        /// </summary>
        internal static bool ApplyBounded(
            Func<PixelRect, bool> set,
            Func<PixelRect?> read,
            PixelRect target,
            int maxAttempts = MaxApplyAttempts)
        {
            if (set == null || read == null || !target.IsValid) return false;

            // A maxAttempts of zero or less still makes one attempt.
            int attempts = Math.Max(1, maxAttempts);
            for (int i = 0; i < attempts; i++)
            {
                bool requested;
                try { requested = set(target); }
                catch { return false; }
                // A refused set ends the loop immediately, while a throwing read only counts as a
                // miss for that attempt.
                if (!requested) return false;

                PixelRect? observed;
                try { observed = read(); }
                catch { observed = null; }

                if (observed.HasValue && Matches(observed.Value, target)) return true;
            }
            return false;
        }

        /// <summary>
        /// Reachable-restore sanity for a dialog's saved windowed geometry. True when at least a usable
        /// fragment of the window's TOP STRIP — where its caption lives, and where the user grabs it —
        /// still meets some work area.
        ///
        /// This deliberately does not require the whole rectangle to fit: a taller-than-screen dialog is
        /// reachable through its strip while the rest runs off an edge. It is grab-handle reachability,
        /// not full containment.
        ///
        /// An invalid rectangle, or no work areas at all, is not reachable.
        /// </summary>
        internal static bool IsReachable(PixelRect rect, IReadOnlyList<PixelRect> workAreas)
        {
            if (!rect.IsValid || workAreas == null) return false;

            // For a rectangle shorter than 32 px the strip is the whole rectangle, and the
            // minimums shrink with it.
            int stripHeight = Math.Min(GrabStripHeight, rect.Height);
            var strip = new PixelRect(rect.Left, rect.Top, rect.Right, rect.Top + stripHeight);
            int minWidth = Math.Min(MinGrabWidth, rect.Width);
            int minHeight = Math.Min(MinGrabHeight, stripHeight);

            for (int i = 0; i < workAreas.Count; i++)
            {
                PixelRect area = workAreas[i];
                if (!area.IsValid) continue;
                PixelRect overlap = PixelRect.Intersect(strip, area);
                // Example: a 1000x800 window at (-950,0) overlaps a work area starting at x=0 by
                // only 50 px of strip, which is under 64, so it is unreachable.
                if (overlap.IsValid && overlap.Width >= minWidth && overlap.Height >= minHeight) return true;
            }
            return false;
        }

        /// <summary>
        /// Picks the rectangle a window-rect restore should request.
        ///
        /// Returns <paramref name="saved"/> unchanged when it is reachable. When it is not, it returns
        /// an equal-sized rectangle (clamped to the work area) centered on <paramref name="fallbackWork"/>
        /// instead, so a dialog the user last saw on a now-unplugged display still restores onto one they
        /// can see.
        ///
        /// Never throws: a caller that got an unusable <paramref name="saved"/>, no work areas, or an
        /// invalid fallback gets <paramref name="saved"/> back untouched.
        /// </summary>
        internal static PixelRect ResolveRestoreRect(
            PixelRect saved,
            IReadOnlyList<PixelRect> workAreas,
            PixelRect fallbackWork)
        {
            if (!saved.IsValid) return saved;
            // An empty list short-circuits here, before IsReachable would answer false for it.
            if (workAreas == null || workAreas.Count == 0) return saved;
            if (IsReachable(saved, workAreas)) return saved;
            if (!fallbackWork.IsValid) return saved;

            // Example: a saved 2000x1200 window with a 1920x1040 fallback at (0,0) becomes
            // 1920x1040 at (0,0); a 800x600 window is placed at (560,220).
            int width = Math.Min(saved.Width, fallbackWork.Width);
            int height = Math.Min(saved.Height, fallbackWork.Height);
            int left = fallbackWork.Left + (fallbackWork.Width - width) / 2;
            int top = fallbackWork.Top + (fallbackWork.Height - height) / 2;
            return new PixelRect(left, top, left + width, top + height);
        }
    }
}
