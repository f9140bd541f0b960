// Stand-in for Spine (spine-csharp runtime): skeletons, their data, animation state and events.
using System.Collections.Generic;

namespace Spine
{
    public class SkeletonData
    {
    }

    public class Skeleton
    {
        public Skeleton(SkeletonData data)
        {
            Data = data;
        }

        public SkeletonData Data { get; }

        public float R { get; set; } = 1f;

        public float G { get; set; } = 1f;

        public float B { get; set; } = 1f;

        public float A { get; set; } = 1f;
    }

    public class Animation
    {
        internal Animation(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class TrackEntry
    {
        internal TrackEntry(Animation animation)
        {
            Animation = animation;
        }

        public Animation Animation { get; }
    }

    public class AnimationState
    {
        private readonly Dictionary<int, TrackEntry> tracks = new Dictionary<int, TrackEntry>();

        internal AnimationState()
        {
        }

        public TrackEntry SetAnimation(int trackIndex, string animationName, bool loop)
        {
            // Any name gives a new animation here and `loop` is ignored; Spine looks the name up
            // in the skeleton data and throws for an unknown one.
            TrackEntry entry = new TrackEntry(new Animation(animationName));
            tracks[trackIndex] = entry;
            return entry;
        }

        public TrackEntry GetCurrent(int trackIndex)
        {
            return tracks.TryGetValue(trackIndex, out TrackEntry entry) ? entry : null;
        }

        public bool Apply(Skeleton skeleton, bool force)
        {
            // Nothing is posed here, unlike Spine, which applies the tracks to the skeleton.
            return skeleton != null && tracks.Count > 0;
        }
    }

    public class EventData
    {
        public EventData(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class Event
    {
        public Event(float time, EventData data)
        {
            Time = time;
            Data = data;
        }

        public float Time { get; }

        public EventData Data { get; }
    }
}
