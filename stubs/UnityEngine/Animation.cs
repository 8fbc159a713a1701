// Stand-in for Unity (UnityEngine): Animation/AnimationState (state bookkeeping, no curves) and audio data holders.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Animation : Behaviour, IEnumerable
    {
        List<AnimationState> states = new List<AnimationState>();

        public AnimationState this[string name] => states.Find(s => s.name == name);
        public void AddClip(AnimationClip clip, string newName)
        {
            var s = this[newName];
            if (s != null) s.clip = clip; else states.Add(new AnimationState { clip = clip, name = newName });
        }
        public AnimationClip GetClip(string name) => this[name]?.clip;
        public IEnumerator GetEnumerator() => states.ToArray().GetEnumerator();

        // No blending over time: the state is at once enabled with weight 1; with StopAll the others stop.
        public void CrossFade(string animation, float fadeLength, PlayMode mode)
        {
            var st = this[animation];
            if (st == null) { Debug.LogWarning("The animation state " + animation + " could not be played because it couldn't be found!"); return; }
            foreach (var s in states) if (s != st && mode == PlayMode.StopAll) { s.enabled = false; s.weight = 0f; }
            if (!st.enabled) st.time = 0f;
            st.enabled = true; st.weight = 1f;
        }
        public bool IsPlaying(string name) { var s = this[name]; return s != null && s.enabled; }
        // The clips carry no curves, so sampling leaves the transforms in their current (rest) pose.
        public void Sample() { }

        internal override void Cloned() => states = states.ConvertAll(s => (AnimationState)s.MemberwiseCopy());
    }

    public sealed class AnimationState
    {
        public AnimationClip clip { get; internal set; }
        public string name { get; internal set; }
        public bool enabled;
        public float time, weight, normalizedTime;
        public WrapMode wrapMode;
        internal object MemberwiseCopy() => MemberwiseClone();
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float dopplerLevel = 1f, maxDistance = 500f, minDistance = 1f, spatialBlend, volume = 1f;
        public bool loop, playOnAwake = true;
        public AudioRolloffMode rolloffMode;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Play only sets the flag and no sound plays. isPlaying stays true until Stop, even where
        /// Unity would clear it when a non-looping clip ends.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume = 1f;
    }
}
