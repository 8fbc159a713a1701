using System.Collections.Generic;
using UnityEngine;

namespace EjectionSeats
{
    // Sets animation clips to loop, remembering each clip's original wrap mode per Animation
    // so it can be given back later.
    [DefaultExecutionOrder(-50)]
    public static class KerbalAnims
    {
        /// <summary>
        /// Destroyed Animation keys compare equal to null under Unity's ==, which is how Restore
        /// finds and removes them.
        /// </summary>
        static readonly Dictionary<Animation, Dictionary<string, WrapMode>> changed
            = new Dictionary<Animation, Dictionary<string, WrapMode>>();
        /// <summary>
        /// Names are never removed, even after Restore, so IsOurs stays true for a clip once it has
        /// been looped.
        /// </summary>
        static readonly HashSet<string> ours = new HashSet<string>();

        // Loop a clip, remembering the wrap mode it had first.
        public static void Loop(Animation anim, string clip)
        {
            if (anim == null || anim[clip] == null) return;
            ours.Add(clip);
            if (!changed.TryGetValue(anim, out var was)) changed[anim] = was = new Dictionary<string, WrapMode>();
            // Only the first wrap mode seen is kept, so looping a clip twice still restores its
            // original mode.
            if (!was.ContainsKey(clip)) was[clip] = anim[clip].wrapMode;
            anim[clip].wrapMode = WrapMode.Loop;
        }

        // Whether a clip has ever been looped through Loop.
        public static bool IsOurs(string clip) { return ours.Contains(clip); }

        // Give back the wrap modes we found, and drop entries for destroyed animations.
        public static void Restore(Animation anim)
        {
            if (anim == null) return;
            if (!changed.TryGetValue(anim, out var was)) return;
            foreach (var kv in was) if (anim[kv.Key] != null) anim[kv.Key].wrapMode = kv.Value;
            // Entries for destroyed animations are removed only when Restore runs for a live
            // Animation.
            changed.Remove(anim);
            var dead = new List<Animation>();
            foreach (var k in changed.Keys) if (k == null) dead.Add(k);
            foreach (var k in dead) changed.Remove(k);
        }
    }
}
