// Stand-in for Unity's particle and web request modules: a particle system keeps its settings and
// whether it plays; a web request reads a local file into an audio clip. Nothing is simulated or heard.
using System;
using System.IO;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local }
    public enum ParticleSystemShapeType { Sphere }
    public enum ParticleSystemRenderMode { Billboard }

    public sealed class ParticleSystem : Component
    {
        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public bool isPlaying { get; private set; }

        /// <summary>
        /// main.playOnAwake is never read in this stub; Unity starts a system with playOnAwake set
        /// as soon as it is enabled, without a Play call.
        /// </summary>
        public void Play() => isPlaying = true;

        // A particle system always comes with its renderer.
        private void Awake() => gameObject.AddComponent<ParticleSystemRenderer>();

        public sealed class MainModule
        {
            public bool loop, playOnAwake;
            public MinMaxCurve startLifetime, startSpeed, startSize;
            public MinMaxGradient startColor;
            public ParticleSystemSimulationSpace simulationSpace;
            public int maxParticles;
            public float gravityModifier;
        }

        public sealed class EmissionModule
        {
            public float rateOverTime;
        }

        public sealed class ShapeModule
        {
            public bool enabled;
            public ParticleSystemShapeType shapeType;
            public float radius, radiusThickness;
            public Vector3 position;
        }

        public sealed class VelocityOverLifetimeModule
        {
            public bool enabled;
            public ParticleSystemSimulationSpace space;
            public MinMaxCurve y;
        }

        public sealed class ColorOverLifetimeModule
        {
            public bool enabled;
            public MinMaxGradient color;
        }

        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
        }

        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float maxParticleSize;
    }

    public sealed class Gradient
    {
        public GradientColorKey[] colorKeys;
        public GradientAlphaKey[] alphaKeys;
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }
}

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequest : IDisposable
    {
        internal string Url;
        internal AudioClip Content;
        public bool isNetworkError, isHttpError;
        public string error;

        // Reads the file at once; the routine that yields this goes on straight away.
        public object SendWebRequest()
        {
            // Only the local path of the URI is used, and the audio type is ignored; Unity's
            // request fetches the URI and decodes the clip.
            string path = new Uri(Url).LocalPath;
            if (!File.Exists(path))
            {
                isNetworkError = true;
                error = "Cannot read " + path;
                return null;
            }
            Content = new AudioClip { name = Path.GetFileNameWithoutExtension(path) };
            return null;
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest { Url = uri };
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.Content;
    }
}
