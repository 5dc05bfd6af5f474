// Stand-in for UnityEngine's AudioClip and AudioSource: clips are named data, playing only counts (no sound here).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private AudioClip() { }
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    public sealed class AudioSource : Behaviour
    {
        public readonly List<AudioClip> Played = new();
        public void PlayOneShot(AudioClip clip) { if (clip != null) Played.Add(clip); }
    }
}
