// Stands in for Unity's Resources and audio. Resources.Load finds a file by its path without extension in the
// Resources folder beside the game's assembly: a .png as a Texture2D of the size in its header, a .wav as an
// AudioClip of the length in its header. AudioSource plays on no device: its time runs with the PlayerLoop's
// frames at its pitch, a clip that doesn't loop stops at its end, and each clip started is told to the host.
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public static class Resources
    {
        internal static string folder;

        public static T Load<T>(string path) where T : Object
        {
            string directory = Path.Combine(folder, Path.GetDirectoryName(path));
            string file = Directory.Exists(directory) ? Directory.GetFiles(directory).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == Path.GetFileName(path)) : null;
            if (file == null) return null;
            byte[] bytes = File.ReadAllBytes(file);
            Object loaded = Path.GetExtension(file).ToLowerInvariant() switch
            {
                ".png" when typeof(T).IsAssignableFrom(typeof(Texture2D)) => new Texture2D(BigEndian(bytes, 16), BigEndian(bytes, 20), TextureFormat.RGBA32, false),
                ".wav" when typeof(T).IsAssignableFrom(typeof(AudioClip)) => new AudioClip(WavLength(bytes)),
                _ => null
            };
            if (loaded != null) loaded.name = Path.GetFileNameWithoutExtension(file);
            return loaded as T;
        }

        static int BigEndian(byte[] bytes, int at) { return bytes[at] << 24 | bytes[at + 1] << 16 | bytes[at + 2] << 8 | bytes[at + 3]; }

        static float WavLength(byte[] bytes)
        {
            int byteRate = 0;
            for (int at = 12; at + 8 <= bytes.Length; at += 8 + (BitConverter.ToInt32(bytes, at + 4) + 1 & ~1))
            {
                string chunk = Encoding.ASCII.GetString(bytes, at, 4);
                if (chunk == "fmt ") byteRate = BitConverter.ToInt32(bytes, at + 16);
                if (chunk == "data") return byteRate > 0 ? (float)BitConverter.ToInt32(bytes, at + 4) / byteRate : 0f;
            }
            return 0f;
        }
    }

    public sealed class AudioClip : Object
    {
        internal AudioClip(float length) { this.length = length; }
        public float length { get; }
    }

    /// <summary>
    /// Time here always moves forward at the absolute pitch, while Unity plays a clip backwards at
    /// a negative pitch.
    /// </summary>
    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop, playOnAwake, ignoreListenerPause;
        public float volume = 1f, pitch = 1f, time, spatialBlend, dopplerLevel;
        public bool isPlaying { get; private set; }

        public void Play()
        {
            if (clip == null) return;
            isPlaying = true;
            PlayerLoop.Sounds.Add(clip.name);
        }

        public void Stop() { isPlaying = false; time = 0f; }

        internal void Advance(float step)
        {
            if (!isPlaying) return;
            time += step * Math.Abs(pitch);
            if (time < clip.length) return;
            if (loop && clip.length > 0f) time %= clip.length;
            else Stop();
        }
    }
}
