// Stand-in for Unity (UnityEngine): AnimationClip and AudioClip (plain assets; nothing is played).
namespace UnityEngine
{
    // Clips carry no curves; `length` (seconds) is set by whoever builds them.
    public sealed class AnimationClip : Object
    {
        public float length { get; set; } = 1f;
    }

    public sealed class AudioClip : Object
    {
        public float length { get; set; }
    }
}
