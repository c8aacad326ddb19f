// Stand-in for the Unity engine's audio, particle and rendering types (AudioModule,
// ParticleSystemModule, CoreModule). Nothing is heard or drawn: AudioSource.Play and
// ParticleSystem.Play print one line each, as a player would hear or see them.
using System;
using System.Globalization;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        private float[] _data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                _data = new float[lengthSamples * channels]
            };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(_data, offsetSamples * channels, data, 0, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Component
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;

        public void Play()
        {
            // Unity blends 2D and 3D sound by spatialBlend; here the value only picks the printed
            // label, and anything above 0.5 is reported as 3D at the object's world position.
            string where = spatialBlend > 0.5f ? "3D at " + transform.position : "2D";
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[Sound] {0} vol {1:0.00} pitch {2:0.00} {3}",
                clip != null ? clip.name : "(none)", volume, pitch, where));
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always returns a new shader carrying the given name; Unity returns null when no shader
        /// of that name exists.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public class Texture2D : Texture
    {
        private readonly Color[] _pixels;
        private readonly int _width;

        /// <summary>
        /// format and mipChain are ignored, and no width or height can be read back; only the pixel
        /// colours are stored, row by row.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            _width = width;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => _pixels[y * _width + x] = color;

        /// <summary>
        /// Empty here; in Unity this uploads the set pixels to the GPU.
        /// </summary>
        public void Apply()
        {
        }
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; }
        public Texture mainTexture { get; set; }
        public Color color { get; set; }
    }

    public class Renderer : Component
    {
        public Material material { get; set; }
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Box = 5
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; private set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; private set; } = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    /// <summary>
    /// Its renderer comes with it, as in Unity. The modules are views onto the system, so
    /// setting a module's value sets the system's.
    /// </summary>
    public class ParticleSystem : Component
    {
        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();

        internal override void OnAdded()
        {
            gameObject.AddComponent<ParticleSystemRenderer>();
        }

        public void Play()
        {
            int count = 0;
            foreach (Burst b in emission.Bursts) count += b.count;
            string what = count > 0
                ? count + " particles"
                : string.Format(CultureInfo.InvariantCulture, "{0:0.#} particles/s for {1:0.#} s", emission.rateOverTime.constantMax, main.duration);
            Console.WriteLine("[Particles] " + gameObject.name + " at " + transform.position + ": " + what);
        }

        public struct MinMaxCurve
        {
            public float constantMin;
            public float constantMax;

            public MinMaxCurve(float min, float max)
            {
                constantMin = min;
                constantMax = max;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant, constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;

            public MinMaxGradient(Color color)
            {
                this.color = color;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                color = Color.white;
                this.gradient = gradient;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct Burst
        {
            public float time;
            public short count;

            public Burst(float time, short count)
            {
                this.time = time;
                this.count = count;
            }
        }

        public class MainModule
        {
            public bool loop { get; set; } = true;
            public float duration { get; set; } = 5f;
            public MinMaxCurve startLifetime { get; set; }
            public MinMaxCurve startSpeed { get; set; }
            public MinMaxCurve startSize { get; set; }
            public MinMaxCurve startRotation { get; set; }
            public MinMaxGradient startColor { get; set; }
            public MinMaxCurve gravityModifier { get; set; }
            public int maxParticles { get; set; } = 1000;
        }

        public class EmissionModule
        {
            internal Burst[] Bursts = new Burst[0];

            public bool enabled { get; set; }
            public MinMaxCurve rateOverTime { get; set; } = 10f;

            public void SetBursts(Burst[] bursts) => Bursts = bursts;
        }

        public class ShapeModule
        {
            public ParticleSystemShapeType shapeType { get; set; }
            public float radius { get; set; } = 1f;
        }

        public class ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; }
        }
    }
}
