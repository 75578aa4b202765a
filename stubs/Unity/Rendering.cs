// Stand-in for the Unity engine: materials, shaders, sprites, renderers, lights, particle systems and the animator.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Shader : Object
    {
        /// <summary>
        /// A writable field with a fixed default of 2000 here; in Unity Shader.renderQueue is
        /// read-only and is set by the shader itself.
        /// </summary>
        public int renderQueue = 2000;
    }

    public partial class Material : Object
    {
        private Shader shaderValue;
        /// <summary>
        /// Only color properties are stored, so floats, textures and other material properties have
        /// no storage in this stub and a Material copy carries only colors.
        /// </summary>
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public int renderQueue = 2000;
        internal Renderer owner;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name;
            shaderValue = source.shaderValue;
            renderQueue = source.renderQueue;
            colors = new Dictionary<string, Color>(source.colors);
        }

        // Assigning a shader resets the render queue to the shader's own.
        public Shader shader
        {
            get => shaderValue;
            set { shaderValue = value; if (value is not null) renderQueue = value.renderQueue; }
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : default;
    }

    public partial class Sprite : Object { }

    public partial class Renderer : Component
    {
        [SerializeField] private Material[] slots = new Material[0];

        public Material sharedMaterial
        {
            get => slots.Length > 0 ? slots[0] : null;
            set { slots = slots.Length > 0 ? (Material[])slots.Clone() : new Material[1]; slots[0] = value; }
        }

        // Reading gives this renderer its own copy of the material (once; later reads return that copy).
        public Material material { get => slots.Length > 0 ? Own(0) : null; set => sharedMaterial = value; }
        public Material[] materials => Enumerable.Range(0, slots.Length).Select(Own).ToArray();

        private Material Own(int i)
        {
            var m = slots[i];
            if (m is null || ReferenceEquals(m.owner, this)) return m;
            return slots[i] = new Material(m) { name = m.name + " (Instance)", owner = this };
        }
    }

    public partial class MeshRenderer : Renderer { }

    public partial class LineRenderer : Renderer
    {
        public float widthMultiplier = 1f;
        public Gradient colorGradient = new Gradient();
        public Color startColor = Color.white;
        public Color endColor = Color.white;
    }

    public partial class TrailRenderer : Renderer
    {
        public float startWidth = 1f;
        public float endWidth = 1f;
        public Gradient colorGradient = new Gradient();
        public Color startColor = Color.white;
        public Color endColor = Color.white;
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        public float minParticleSize;
        public float maxParticleSize = 0.5f;
    }

    public partial class Light : Behaviour
    {
        public Color color = Color.white;
        public float range = 10f;
        public float intensity = 1f;
        public float colorTemperature = 6570f;
        public bool useColorTemperature;
    }

    public partial class Animator : Behaviour
    {
        /// <summary>
        /// Any parameter name is accepted and an unknown one reads 0 here; Unity's Animator only
        /// knows parameters defined in its controller and logs a warning for any other name.
        /// </summary>
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public float GetFloat(string name) => floats.TryGetValue(name, out var v) ? v : 0f;
        public void SetFloat(string name, float value) => floats[name] = value;
    }

    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    public partial class ParticleSystem : Component
    {
        [SerializeField] private MinMaxGradient mainStartColor = new MinMaxGradient(Color.white);
        [SerializeField] private MinMaxCurve mainStartSize = new MinMaxCurve(1f);
        [SerializeField] private MinMaxCurve mainStartSpeed = new MinMaxCurve(5f);
        [SerializeField] private MinMaxCurve mainStartLifetime = new MinMaxCurve(5f);
        [SerializeField] private Vector3 mainEmitterVelocity;
        [SerializeField] private float mainDuration = 5f;
        [SerializeField] private int mainMaxParticles = 1000;
        [SerializeField] private bool trailsEnabled;
        [SerializeField] private MinMaxGradient trailsColorOverLifetime = new MinMaxGradient(Color.white);

        // Module handles: setting a member on a copy of the handle changes this particle system.
        public MainModule main => new MainModule(this);
        public TrailModule trails => new TrailModule(this);

        // The old direct property: the constant of main.startSize.
        public float startSize { get => mainStartSize.constant; set => mainStartSize = new MinMaxCurve(value); }

        public partial struct MainModule
        {
            private readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public MinMaxGradient startColor { get => ps.mainStartColor; set => ps.mainStartColor = value; }
            public MinMaxCurve startSize { get => ps.mainStartSize; set => ps.mainStartSize = value; }
            // For a constant curve the multiplier is the constant itself.
            public float startSizeMultiplier { get => ps.mainStartSize.constant; set => ps.mainStartSize.constant = value; }
            public MinMaxCurve startSpeed { get => ps.mainStartSpeed; set => ps.mainStartSpeed = value; }
            public MinMaxCurve startLifetime { get => ps.mainStartLifetime; set => ps.mainStartLifetime = value; }
            public Vector3 emitterVelocity { get => ps.mainEmitterVelocity; set => ps.mainEmitterVelocity = value; }
            public float duration { get => ps.mainDuration; set => ps.mainDuration = value; }
            public int maxParticles { get => ps.mainMaxParticles; set => ps.mainMaxParticles = value; }
        }

        public partial struct TrailModule
        {
            private readonly ParticleSystem ps;
            internal TrailModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.trailsEnabled; set => ps.trailsEnabled = value; }
            public MinMaxGradient colorOverLifetime { get => ps.trailsColorOverLifetime; set => ps.trailsColorOverLifetime = value; }
        }

        public partial struct MinMaxCurve
        {
            /// <summary>
            /// Only a constant is held; Unity's MinMaxCurve also carries curves, a min and max
            /// constant and a multiplier, so the other modes have no data in this stub.
            /// </summary>
            public ParticleSystemCurveMode mode;
            public float constant;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; this.constant = constant; }
        }

        public partial struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }
        }
    }
}
