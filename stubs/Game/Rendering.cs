// Stand-in for the Unity engine: renderers, materials, shaders, lights, physics parts and the platform.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material? assigned;
        private bool ownCopy;

        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material? sharedMaterial => assigned;

        // Reading material gives this renderer its own copy of a shared one, as Unity does.
        public Material? material
        {
            get
            {
                if (assigned != null && !ownCopy)
                {
                    assigned = new Material(assigned);
                    ownCopy = true;
                }
                return assigned;
            }
            set
            {
                assigned = value;
                ownCopy = false;
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] positions = Array.Empty<Vector3>();

        public bool useWorldSpace { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, value);
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }

    public enum LineAlignment { View, TransformZ }

    /// <summary>
    /// Unity's Collider is abstract, with a subclass for each shape; here it is concrete and stands
    /// for all of them.
    /// </summary>
    public sealed class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
    }

    public sealed class Light : Component
    {
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
    }

    public enum LightShadows { None, Hard, Soft }

    public sealed class Shader : Object
    {
        // The built-in shaders a Unity player has; others are not found.
        private static readonly Dictionary<string, Shader> builtIn = new[]
        {
            "Standard", "Unlit/Color", "Unlit/Transparent", "Sprites/Default", "Particles/Standard Unlit",
            "Legacy Shaders/Particles/Additive", "Legacy Shaders/Particles/Alpha Blended", "Legacy Shaders/Transparent/Diffuse"
        }.ToDictionary(name => name, name => new Shader { name = name });

        public static Shader? Find(string name) => builtIn.TryGetValue(name, out Shader? shader) ? shader : null;
    }

    public sealed class Material : Object
    {
        private readonly Shader shader;
        private readonly Dictionary<string, object> properties;
        private readonly HashSet<string> keywords;

        public Material(Shader shader)
        {
            this.shader = shader;
            properties = new Dictionary<string, object>();
            keywords = new HashSet<string>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            color = source.color;
            renderQueue = source.renderQueue;
            properties = new Dictionary<string, object>(source.properties);
            keywords = new HashSet<string>(source.keywords);
        }

        public Color color { get; set; } = Color.white;
        public int renderQueue { get; set; } = 2000;

        /// <summary>
        /// These values are kept apart from color, so SetColor("_Color", ...) leaves color
        /// unchanged, while in Unity color and the _Color property are one value.
        /// </summary>
        public void SetColor(string name, Color value) => properties[name] = value;
        public void SetFloat(string name, float value) => properties[name] = value;
        public void SetInt(string name, int value) => properties[name] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    /// <summary>
    /// Unity's isMobilePlatform is read-only; here it can be set.
    /// </summary>
    public static class Application
    {
        // The host sets the platform before the game starts.
        public static bool isMobilePlatform { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Unity also has TwoSided and ShadowsOnly modes, which this stub lacks.
    /// </summary>
    public enum ShadowCastingMode { Off, On }
}
