// Stand-in for UnityEngine's audio types (Unity is not on this machine): no sound device, so clips
// and sources are plain state; a source counts as playing for its clip's length of game time.
namespace UnityEngine
{
    public static class AudioSettings
    {
        public static int outputSampleRate = 48000;
    }

    public class AudioClip : Object
    {
        float[] data = new float[0];
        int samples, channels, frequency;
        internal float length => frequency > 0 ? (float)samples / frequency : 0;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] samples, int offsetSamples)
        {
            System.Array.Copy(samples, 0, data, offsetSamples * channels, System.Math.Min(samples.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool playOnAwake = true;
        public float panStereo;
        public float spatialBlend;
        public float volume = 1;
        float startedAt = -1;

        public bool isPlaying => startedAt >= 0 && clip != null && Time.unscaledTime - startedAt < clip.length;

        public void Play() { startedAt = Time.unscaledTime; }
    }
}
