// Stand-in for the Unity engine (outside code): rendering. A screen is a device: nothing is drawn;
// renderers, materials, shaders and cameras are plain data the scripts set and read.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Draws an object with its materials; here it only holds them.</summary>
    public class Renderer : Component
    {
        private Material[] ownMaterials;

        public bool enabled { get; set; } = true;

        /// <summary>
        /// The renderer's own material instances, made on first use (one Standard material) unless
        /// assigned. The array is a copy: assign it back to change the slots.
        /// </summary>
        public Material[] materials
        {
            get
            {
                ownMaterials ??= new[] { new Material(Shader.Find("Standard")) };
                return (Material[])ownMaterials.Clone();
            }
            set => ownMaterials = value != null ? (Material[])value.Clone() : Array.Empty<Material>();
        }
    }

    /// <summary>Renders the mesh of its mesh filter.</summary>
    public class MeshRenderer : Renderer { }

    /// <summary>Renders a deformable mesh it holds itself.</summary>
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>Holds the mesh a MeshRenderer on the same object draws.</summary>
    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>Mesh data; only how many sub-meshes it has.</summary>
    public class Mesh : Object
    {
        public int subMeshCount { get; set; } = 1;
    }

    /// <summary>A shader, known by name only.</summary>
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new();
        private static readonly Dictionary<string, int> propertyIds = new();

        private Shader(string name) => this.name = name;

        /// <summary>The one shader of that name, made on first request.</summary>
        public static Shader Find(string name)
        {
            if (!shaders.TryGetValue(name, out var shader))
            {
                shader = new Shader(name);
                shaders[name] = shader;
            }
            return shader;
        }

        /// <summary>A number for a property name, the same for as long as the process runs.</summary>
        public static int PropertyToID(string name)
        {
            if (!propertyIds.TryGetValue(name, out var id))
            {
                id = propertyIds.Count + 1;
                propertyIds[name] = id;
            }
            return id;
        }
    }

    /// <summary>A shader with its settings: keywords, render queue and colour properties.</summary>
    public class Material : Object
    {
        private readonly Dictionary<int, Color> colors = new();
        private string[] keywords = Array.Empty<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : string.Empty;
        }

        /// <summary>A copy of the material with its shader, keywords, render queue and colours.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            keywords = source.shaderKeywords;
            renderQueue = source.renderQueue;
            colors = new Dictionary<int, Color>(source.colors);
        }

        public Shader shader { get; set; }

        /// <summary>A copy of the enabled keywords; assigning replaces them.</summary>
        public string[] shaderKeywords
        {
            get => (string[])keywords.Clone();
            set => keywords = value != null ? (string[])value.Clone() : Array.Empty<string>();
        }

        public int renderQueue { get; set; } = 2000;

        public void SetColor(int nameID, Color value) => colors[nameID] = value;

        /// <summary>The colour set for the property, or all zeros when none was set.</summary>
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out var value) ? value : default;
    }

    /// <summary>An image asset a sprite renderer or UI image shows.</summary>
    public class Sprite : Object { }

    /// <summary>Draws a sprite; it holds the sprite, its tint and its size.</summary>
    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }

        public Color color { get; set; } = Color.white;

        public Vector2 size { get; set; } = new Vector2(1f, 1f);
    }

    /// <summary>
    /// A view into the scene: a perspective view of a 1920x1080 screen (nothing is drawn; the
    /// size only places screen points).
    /// </summary>
    public class Camera : Behaviour
    {
        private const float screenWidth = 1920f;
        private const float screenHeight = 1080f;

        /// <summary>The first enabled camera on an active object tagged "MainCamera", else null.</summary>
        public static Camera main
        {
            get
            {
                foreach (var camera in FindObjectsOfType<Camera>())
                {
                    if (camera.enabled && camera.CompareTag("MainCamera"))
                    {
                        return camera;
                    }
                }
                return null;
            }
        }

        /// <summary>The vertical view angle in degrees.</summary>
        public float fieldOfView { get; set; } = 60f;

        /// <summary>
        /// A ray from the camera through the screen point (pixels from the lower left); the
        /// screen's centre gives the camera's forward.
        /// </summary>
        public Ray ScreenPointToRay(Vector3 position)
        {
            var halfHeight = MathF.Tan(fieldOfView * 0.5f * MathF.PI / 180f);
            var halfWidth = halfHeight * screenWidth / screenHeight;
            var x = (position.x / screenWidth * 2f - 1f) * halfWidth;
            var y = (position.y / screenHeight * 2f - 1f) * halfHeight;
            return new Ray(transform.position, transform.rotation * new Vector3(x, y, 1f));
        }
    }

    /// <summary>Colours over time; only held as a setting.</summary>
    public class Gradient { }

    /// <summary>A particle effect; nothing is emitted.</summary>
    public class ParticleSystem : Component
    {
        /// <summary>A colour setting of a particle effect; only held as a setting.</summary>
        public struct MinMaxGradient { }
    }
}
