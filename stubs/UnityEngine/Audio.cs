// Stand-in for the Unity engine's audio (UnityEngine): nothing is heard. Clips keep their samples; an AudioSource
// keeps its settings and reports each one-shot it plays through AudioSource.Played, so a host can listen in.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }

    public sealed class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, this.data, offsetSamples, Math.Min(data.Length, this.data.Length - offsetSamples));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        // Host hook: raised for every one-shot played, with the source and the clip.
        public static event Action<AudioSource, AudioClip> Played;
        public bool playOnAwake { get; set; } = true;
        public float volume { get; set; } = 1;
        public float pitch { get; set; } = 1;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1;
        public float maxDistance { get; set; } = 500;
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1);
        // As in the engine, a missing clip or a disabled or inactive source plays nothing.
        public void PlayOneShot(AudioClip clip, float volumeScale) { if (clip && isActiveAndEnabled) Played?.Invoke(this, clip); }
    }
}
