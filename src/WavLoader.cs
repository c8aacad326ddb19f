using System;
using System.IO;
using MelonLoader;
using UnityEngine;

namespace MonsterParasite
{
    /// <summary>
    /// Makes the built-in cues in code and reads custom RIFF/WAVE files into clips.
    /// </summary>
    public static class WavLoader
    {
        /// <summary>
        /// Every built-in clip is mono at this rate.
        /// </summary>
        private const int BuiltinRate = 22050;

        private delegate float SampleAt(float t, Random noise);

        // Each built-in clip is a fixed formula of time, so the same cue sounds the same every
        // start; the noise is seeded for the same reason.
        private static AudioClip Synthesize(string name, float seconds, SampleAt sample)
        {
            int n = (int)(seconds * BuiltinRate);
            float[] data = new float[n];
            Random noise = new Random(n);
            for (int i = 0; i < n; i++)
            {
                data[i] = Mathf.Clamp(sample((float)i / BuiltinRate, noise), -1f, 1f);
            }
            AudioClip clip = AudioClip.Create(name, n, 1, BuiltinRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        private static float Sine(float hz, float t) => Mathf.Sin(2f * Mathf.PI * hz * t);

        /// <summary>
        /// A low drone that swells and rises: the warning before a bloom.
        /// </summary>
        public static AudioClip CreateBuiltinPreBloomClip()
        {
            return Synthesize("builtin_prebloom", 1.2f, (t, rng) =>
            {
                float hz = 55f + 60f * t;
                return 0.6f * (t / 1.2f) * (Sine(hz, t) + 0.4f * Sine(hz * 1.5f, t));
            });
        }

        /// <summary>
        /// A falling screech: a harsh sweep with noise on top, fading out.
        /// </summary>
        public static AudioClip CreateBuiltinBloomClip()
        {
            return Synthesize("builtin_bloom", 1.0f, (t, rng) =>
            {
                float hz = 900f - 600f * t;
                float saw = 2f * (hz * t - Mathf.FloorToInt(hz * t)) - 1f;
                return (1f - t) * (0.5f * saw + 0.35f * ((float)rng.NextDouble() * 2f - 1f));
            });
        }

        /// <summary>
        /// Lub-dub: two low thumps, the second softer.
        /// </summary>
        public static AudioClip CreateBuiltinHeartbeatClip()
        {
            return Synthesize("builtin_heartbeat", 0.6f, (t, rng) =>
            {
                float lub = t < 0.15f ? (float)Math.Exp(-t * 30f) * Sine(50f, t) : 0f;
                float dub = t >= 0.25f && t < 0.4f ? 0.7f * (float)Math.Exp(-(t - 0.25f) * 30f) * Sine(45f, t) : 0f;
                return 0.9f * (lub + dub);
            });
        }

        /// <summary>
        /// A wavering wail that rises and breaks: the Maneater baby's cry.
        /// </summary>
        public static AudioClip CreateBuiltinCryClip()
        {
            return Synthesize("builtin_cry", 1.2f, (t, rng) =>
            {
                float hz = 450f + 120f * Mathf.Sin(t * 2.6f) + 25f * Sine(7f, t);
                return 0.5f * Mathf.Sin(Mathf.PI * t / 1.2f) * (Sine(hz, t) + 0.3f * Sine(hz * 2f, t));
            });
        }

        /// <summary>
        /// Two short bursts of noise: a wet cough.
        /// </summary>
        public static AudioClip CreateBuiltinCoughClip()
        {
            return Synthesize("builtin_cough", 0.5f, (t, rng) =>
            {
                float burst = t < 0.18f ? (float)Math.Exp(-t * 18f) : (t >= 0.24f ? 0.6f * (float)Math.Exp(-(t - 0.24f) * 18f) : 0f);
                return burst * (0.7f * ((float)rng.NextDouble() * 2f - 1f) + 0.3f * Sine(140f, t));
            });
        }

        /// <summary>
        /// Reads a RIFF/WAVE file: PCM of 8, 16, 24 or 32 bits or 32-bit float, any channel
        /// count and rate, unknown chunks skipped. The clip is named after the file without its
        /// extension, since networked clips are matched by name. A file that can't be read gives
        /// null and a warning.
        /// </summary>
        public static AudioClip LoadWavFromFile(string path)
        {
            try
            {
                return Decode(File.ReadAllBytes(path), Path.GetFileNameWithoutExtension(path));
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[MonsterParasite] Could not load " + path + ": " + ex.Message);
                return null;
            }
        }

        private static AudioClip Decode(byte[] b, string name)
        {
            if (b.Length < 12 || Tag(b, 0) != "RIFF" || Tag(b, 8) != "WAVE")
            {
                throw new InvalidDataException("not a RIFF/WAVE file");
            }
            int format = 0, channels = 0, rate = 0, bits = 0;
            int pos = 12;
            while (pos + 8 <= b.Length)
            {
                string id = Tag(b, pos);
                int size = BitConverter.ToInt32(b, pos + 4);
                int body = pos + 8;
                if (size < 0 || body + size > b.Length)
                {
                    // A data chunk cut short (a stream that never wrote its size) keeps what is there.
                    if (id != "data") throw new InvalidDataException("chunk " + id + " runs past the end");
                    size = b.Length - body;
                }
                if (id == "fmt " && size >= 16)
                {
                    format = BitConverter.ToUInt16(b, body);
                    channels = BitConverter.ToUInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4);
                    bits = BitConverter.ToUInt16(b, body + 14);
                    // WAVE_FORMAT_EXTENSIBLE keeps the real format in its sub-format GUID.
                    if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(b, body + 24);
                }
                else if (id == "data")
                {
                    return ToClip(b, body, size, name, format, channels, rate, bits);
                }
                // Chunks are padded to an even length.
                pos = body + size + (size & 1);
            }
            throw new InvalidDataException("no data chunk");
        }

        private static AudioClip ToClip(byte[] b, int at, int size, string name, int format, int channels, int rate, int bits)
        {
            bool pcm = format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32);
            bool ieee = format == 3 && bits == 32;
            if (channels < 1 || rate < 1 || !(pcm || ieee))
            {
                throw new InvalidDataException("unsupported format " + format + " with " + bits + " bits, " + channels + " channels");
            }
            int width = bits / 8;
            int frames = size / (width * channels);
            if (frames < 1) throw new InvalidDataException("no samples");
            float[] data = new float[frames * channels];
            for (int i = 0; i < data.Length; i++)
            {
                int p = at + i * width;
                if (ieee) data[i] = BitConverter.ToSingle(b, p);
                else if (bits == 8) data[i] = (b[p] - 128) / 128f;
                else if (bits == 16) data[i] = BitConverter.ToInt16(b, p) / 32768f;
                else if (bits == 24) data[i] = ((b[p] | (b[p + 1] << 8) | (b[p + 2] << 16)) << 8 >> 8) / 8388608f;
                else data[i] = BitConverter.ToInt32(b, p) / 2147483648f;
            }
            AudioClip clip = AudioClip.Create(name, frames, channels, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        private static string Tag(byte[] b, int at) => System.Text.Encoding.ASCII.GetString(b, at, 4);
    }
}
