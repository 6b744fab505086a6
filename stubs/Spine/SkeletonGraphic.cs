// Stand-in for Spine's UI skeleton (headless): no rendering; the animation state keeps the
// animations queued on each track.
using System.Collections.Generic;
using UnityEngine;

namespace Spine
{
    public class TrackEntry
    {
        public string Animation { get; internal set; }
        public bool Loop { get; internal set; }
        public float Delay { get; internal set; }
    }

    public class AnimationState
    {
        private readonly Dictionary<int, List<TrackEntry>> tracks = new Dictionary<int, List<TrackEntry>>();

        /// <summary>
        /// Any name is queued and kept, but never played or dequeued; Spine instead throws
        /// ArgumentException when the skeleton has no animation of that name.
        /// </summary>
        public TrackEntry AddAnimation(int trackIndex, string animationName, bool loop, float delay)
        {
            var entry = new TrackEntry { Animation = animationName, Loop = loop, Delay = delay };
            if (!tracks.TryGetValue(trackIndex, out var queue))
            {
                tracks[trackIndex] = queue = new List<TrackEntry>();
            }
            queue.Add(entry);
            return entry;
        }
    }
}

namespace Spine.Unity
{
    public class SkeletonGraphic : MonoBehaviour
    {
        public Spine.AnimationState AnimationState { get; } = new Spine.AnimationState();
    }
}
