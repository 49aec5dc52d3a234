using System;
using System.Collections.Generic;
using UnityEngine;
using __Scripts.Systems;

namespace ScavlandGunnerDirector
{
    internal static class DirectorRules
    {
        internal static int Clamp(int value, int min, int max)
        {
            return Math.Max(min, Math.Min(max, value));
        }
        /// <summary>A value that is not a number, or infinite, gives the fallback.</summary>
        internal static float Clamp(float value, float min, float max, float fallback)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return fallback;
            return Math.Max(min, Math.Min(max, value));
        }
        /// <summary>The bonus is added to the native capacity only while War holds a Gunner outpost.</summary>
        internal static int Capacity(int original, bool war, bool gunner, int bonus)
        {
            return war && gunner ? original + bonus : original;
        }
        /// <summary>
        /// The native guard positions, limited by the native capacity, scaled by the share and
        /// rounded up, plus the extra guards; never above the outpost's current capacity.
        /// </summary>
        internal static int GuardTarget(int capacity, int positions, float share, int bonus, int current)
        {
            return Math.Min(current, (int)Math.Ceiling(Math.Min(positions, capacity) * share) + bonus);
        }
        /// <summary>
        /// Candidate i for an extra formation point: rings 2 m apart, eight candidates each, turned
        /// half a step on every other ring.
        /// </summary>
        internal static void FormationOffset(int index, out float x, out float y)
        {
            int ring = index / 8 + 1;
            float angle = (index % 8 + (ring % 2) * 0.5f) * (float)Math.PI / 4f;
            x = 2f * ring * Mathf.Cos(angle);
            y = 2f * ring * Mathf.Sin(angle);
        }
    }

    /// <summary>Occupied points, and whether a point keeps a distance from all of them.</summary>
    internal sealed class SpacingGrid
    {
        private readonly List<Vector2> points = new List<Vector2>();
        internal void Clear() { points.Clear(); }
        internal void Add(float x, float y, object owner) { points.Add(new Vector2(x, y)); }
        internal bool Free(float x, float y, float spacing)
        {
            foreach (Vector2 point in points)
                if ((point - new Vector2(x, y)).sqrMagnitude < spacing * spacing) return false;
            return true;
        }
    }

    /// <summary>
    /// Keeps a deadline running at a chosen pace. A deadline the clock did not write is native and
    /// runs at pace 1; the time left is rescaled whenever the pace changes.
    /// </summary>
    internal sealed class CampaignClock
    {
        private ulong written;
        private float pace = 1f;
        private bool holding;
        internal ulong Adjust(ulong deadline, ulong now, float rate)
        {
            if (!holding || deadline != written) pace = 1f;
            else if (pace == rate) return deadline;
            if (deadline > now)
                deadline = now + (ulong)Math.Round((deadline - now) * (double)pace / rate);
            written = deadline;
            pace = rate;
            holding = true;
            return deadline;
        }
    }

    /// <summary>The game's own exclusion around the player, inside which nothing new spawns.</summary>
    internal static class PlayerSpawnExclusion
    {
        internal static bool Contains(Vector2 position)
        {
            OverworldAIDirectorSystem world = AIDirectorSystem<OverworldAIDirectorSystem>.Instance;
            return world != null && world.IsInsidePlayerSpawnExclusion(position);
        }
    }

    internal static class DiagnosticGuard
    {
        internal static void Run(Action action, Action<Exception> failed)
        {
            try { action(); }
            catch (Exception error) { failed(error); }
        }
    }
}
