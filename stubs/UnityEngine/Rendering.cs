// Stand-in for the engine's rendering and animation types (Unity 6 API): cameras, materials,
// renderers, fonts and the animator. Written for this project, not the engine's code. Nothing is
// drawn; the console host prints what these hold.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Returns a new shader for any name, unlike Unity, which gives null when no shader of that
        /// name exists.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        internal static Material Default => defaultMaterial ??= new Material((Shader)null) { name = "Default-Material" };
        private static Material defaultMaterial;
        private readonly Dictionary<string, Color> colors = new();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; name = source.name; foreach (var pair in source.colors) colors[pair.Key] = pair.Value; }
        public Color color { get => GetColor("_BaseColor"); set => SetColor("_BaseColor", value); }
        public void SetColor(string property, Color value) => colors[property] = value;
        public Color GetColor(string property) => colors.TryGetValue(property, out var value) ? value : Color.white;
    }

    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material m_Material;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Material sharedMaterial { get => m_Material; set => m_Material = value; }
        /// <summary>
        /// Returns the shared material itself, unlike Unity, which gives this renderer its own copy
        /// on first read so that changes reach this object only.
        /// </summary>
        public Material material { get => m_Material; set => m_Material = value; }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class Font : Object { }

    public sealed class Camera : Behaviour
    {
        [SerializeField] private float m_FieldOfView = 60f;
        [SerializeField] private float m_NearClipPlane = 0.3f;
        [SerializeField] private float m_FarClipPlane = 1000f;
        public float fieldOfView { get => m_FieldOfView; set => m_FieldOfView = value; }
        public float nearClipPlane { get => m_NearClipPlane; set => m_NearClipPlane = value; }
        public float farClipPlane { get => m_FarClipPlane; set => m_FarClipPlane = value; }
        public float aspect => (float)Screen.width / Screen.height;
        /// <summary>
        /// Takes the first active and enabled camera and ignores tags, unlike Unity, which looks
        /// for an enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => Engine.Active<Camera>().FirstOrDefault(c => c.isActiveAndEnabled);
    }

    public enum HumanBodyBones { Hips, LeftHand = 17, RightHand = 18 }
    public enum AvatarIKGoal { LeftFoot, RightFoot, LeftHand, RightHand }

    /// <summary>An animator controller asset: its layers and parameters, read from a Resources file.</summary>
    public class RuntimeAnimatorController : Object
    {
        [SerializeField] internal string[] layers = { "Base Layer" };
        [SerializeField] internal string[] parameters = new string[0];
    }

    /// <summary>Keeps the controller's parameters, layer weights and IK goals; plays no motion.</summary>
    public sealed class Animator : Behaviour
    {
        private static readonly Dictionary<int, string> names = new();
        private readonly Dictionary<int, float> values = new();
        private readonly Dictionary<int, float> velocities = new();
        private readonly Dictionary<AvatarIKGoal, (Vector3 position, float weight)> goals = new();
        private float[] weights = new float[0];
        [SerializeField] private RuntimeAnimatorController m_Controller;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => m_Controller;
            set { m_Controller = value; weights = value == null ? new float[0] : value.layers.Select((_, i) => i == 0 ? 1f : 0f).ToArray(); }
        }
        public bool applyRootMotion { get; set; }
        /// <summary>The placeholder model has no humanoid avatar.</summary>
        public bool isHuman => false;
        public int layerCount => weights.Length;
        public static int StringToHash(string name)
        {
            int hash = name.Aggregate(17, (h, c) => unchecked(h * 31 + c));
            names[hash] = name;
            return hash;
        }
        public int GetLayerIndex(string layerName) => m_Controller == null ? -1 : Array.IndexOf(m_Controller.layers, layerName);
        public float GetLayerWeight(int layer) => layer >= 0 && layer < weights.Length ? weights[layer] : 0f;
        /// <summary>
        /// Layer 0 can be changed here, though Unity keeps the base layer's weight at 1.
        /// </summary>
        public void SetLayerWeight(int layer, float weight) { if (layer >= 0 && layer < weights.Length) weights[layer] = weight; }
        public Transform GetBoneTransform(HumanBodyBones bone) => null;

        /// <summary>
        /// Any id is accepted, and floats, bools and integers share one store, unlike Unity, which
        /// only sets parameters the controller declares and of the matching type.
        /// </summary>
        public void SetFloat(int id, float value) => values[id] = value;
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            velocities.TryGetValue(id, out var velocity);
            values[id] = dampTime <= 0 ? value : Mathf.SmoothDamp(GetFloat(id), value, ref velocity, dampTime, Mathf.Infinity, deltaTime);
            velocities[id] = velocity;
        }
        public float GetFloat(int id) => values.TryGetValue(id, out var value) ? value : 0f;
        public void SetBool(int id, bool value) => values[id] = value ? 1 : 0;
        public bool GetBool(int id) => GetFloat(id) != 0;
        public void SetInteger(int id, int value) => values[id] = value;
        public int GetInteger(int id) => (int)GetFloat(id);
        public void SetIKPositionWeight(AvatarIKGoal goal, float weight) => goals[goal] = (GetIKPosition(goal), weight);
        public void SetIKPosition(AvatarIKGoal goal, Vector3 position) => goals[goal] = (position, goals.TryGetValue(goal, out var g) ? g.weight : 0);
        public Vector3 GetIKPosition(AvatarIKGoal goal) => goals.TryGetValue(goal, out var g) ? g.position : Vector3.zero;

        /// <summary>The controller's parameters and their values, for the host's screen.</summary>
        internal IEnumerable<(string name, float value)> Parameters =>
            (m_Controller?.parameters ?? new string[0]).Select(p => (p, GetFloat(StringToHash(p))));
        internal IEnumerable<(string name, float weight)> Layers => (m_Controller?.layers ?? new string[0]).Select((l, i) => (l, weights[i]));
    }
}
