// Stands in for Unity's audio: clips hold real samples; sources and filters keep their state, as
// there is no sound device.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                            data = new float[lengthSamples * channels] };

        /// <summary>Interleaved samples, from the given sample frame on.</summary>
        public bool SetData(float[] values, int offsetSamples)
        {
            System.Array.Copy(values, 0, data, offsetSamples * channels,
                              System.Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
        public bool GetData(float[] values, int offsetSamples)
        {
            System.Array.Copy(data, offsetSamples * channels, values, 0,
                              System.Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        bool playing;
        float startedAt;
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float volume { get; set; } = 1;
        public float pitch { get; set; } = 1;
        /// <summary>Until Stop, or until a clip that doesn't loop has played through.</summary>
        public bool isPlaying => playing && (loop || clip == null || Time.time - startedAt < clip.length / pitch);
        public void Play() { playing = true; startedAt = Time.time; }
        public void Stop() => playing = false;
    }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000;
    }
}
