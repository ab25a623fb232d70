// Stand-in for the Unity engine: audio clips made from samples and the sources that play them.
using System;

namespace UnityEngine;

public sealed class AudioClip : Object
{
    private float[] data = Array.Empty<float>();
    private int channels;

    public int samples { get; private set; }
    public int frequency { get; private set; }

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        => new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

    // Samples past the end of the clip are not written.
    public bool SetData(float[] data, int offsetSamples)
    {
        Array.Copy(data, 0, this.data, offsetSamples * channels, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
        return true;
    }
}

public sealed class AudioSource : Component
{
    public float spatialBlend { get; set; }
    public bool loop { get; set; }
    public bool playOnAwake { get; set; } = true;
    public int priority { get; set; } = 128;
    public AudioClip? clip { get; set; }
    public float volume { get; set; } = 1f;
    public bool isPlaying { get; private set; }

    public void Play() => isPlaying = clip != null;
}
