// Plain stand-in for the rest of the Unity engine surface the plug-in and the game stand-in use
// (UnityEngine.dll): platform facts, rendering objects, lights, physics queries, particles.
// Not Unity's code; nothing here renders.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>Set by the host: true for a headless (-batchmode) process.</summary>
        public static bool isBatchMode { get; set; }
        /// <summary>
        /// A fixed string here, unlike Unity, which reports the version of the running engine.
        /// </summary>
        public static string unityVersion => "2022.3.62f1 (stand-in)";
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => Application.isBatchMode ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
        public static bool supportsInstancing => !Application.isBatchMode;
        /// <summary>
        /// Derived from the garbage collector's available memory here, unlike Unity, which reports
        /// the machine's physical memory in megabytes.
        /// </summary>
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static int processorCount => Environment.ProcessorCount;
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class QualitySettings
    {
        public static float lodBias { get; set; } = 1f;
        public static int GetQualityLevel() => 0;
    }

    /// <summary>
    /// A static class holding a fixed name table here, unlike Unity, where LayerMask is a struct
    /// and layer names come from the project's tag and layer settings.
    /// </summary>
    public static class LayerMask
    {
        /// <summary>The layer names of the project, by index; "" for an unnamed layer.</summary>
        public static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "ghost", "", "", "", "", "", "", "Default_small" };

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
    }

    public sealed class Camera : Behaviour
    {
        private float[] cullDistances = new float[32];

        /// <summary>The first enabled camera of an active object tagged by the host as main.</summary>
        public static Camera main { get; set; }
        public float[] layerCullDistances
        {
            get => (float[])cullDistances.Clone();
            set => cullDistances = (float[])value.Clone();
        }
    }

    public enum LightShadows { None, Hard, Soft }

    public sealed class Light : Behaviour
    {
        public float range = 10f;
        public LightShadows shadows;
        public float shadowStrength = 1f;
    }

    public sealed class Shader : Object
    {
        public Shader(string name, bool isSupported = true) { this.name = name; this.isSupported = isSupported; }
        public bool isSupported { get; }
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; name = shader == null ? "" : shader.name; }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public bool enableInstancing { get; set; }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
    }

    public sealed class Mesh : Object
    {
        private int[][] indices = new int[0][];
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int vertexCount => vertices.Length;
        public int subMeshCount => indices.Length;
        public uint GetIndexCount(int submesh) => (uint)indices[submesh].Length;
        public void SetIndices(int[] values, int submesh)
        {
            if (submesh >= indices.Length) Array.Resize(ref indices, submesh + 1);
            indices[submesh] = values;
        }
        protected override Object CloneObject()
        {
            var copy = (Mesh)base.CloneObject();
            copy.vertices = (Vector3[])vertices.Clone();
            copy.indices = (int[][])indices.Clone();
            return copy;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private MaterialPropertyBlock block = new MaterialPropertyBlock();
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.values.Clear();
            foreach (var kv in block.values) properties.values[kv.Key] = kv.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block = new MaterialPropertyBlock();
            foreach (var kv in properties.values) block.values[kv.Key] = kv.Value;
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class LineRenderer : Renderer { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
    }

    public static class Physics
    {
        /// <summary>Colliders of active objects on a layer in the mask whose position lies in the sphere.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask)
        {
            var hits = new List<Collider>();
            // Only each collider's transform position is tested here, unlike Unity, which tests
            // the collider's shape against the sphere.
            foreach (var c in Object.FindObjectsOfType<Collider>())
                if (c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && (c.transform.position - position).sqrMagnitude <= radius * radius)
                    hits.Add(c);
            return hits.ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask)
        {
            var hits = OverlapSphere(position, radius, layerMask);
            int count = Math.Min(hits.Length, results.Length);
            Array.Copy(hits, results, count);
            return count;
        }
    }

    public sealed class ParticleSystem : Component
    {
        private List<Particle> particles = new List<Particle>();

        public struct Particle
        {
            public Vector3 position;
            public Color startColor;
            public float startSize;
            public float remainingLifetime;
        }

        public int particleCount => particles.Count;

        public void Emit(int count)
        {
            // Particles get fixed defaults here and nothing simulates them afterward, unlike
            // Unity, where emitted particles take the system's start settings and age each frame.
            for (int i = 0; i < count; i++) particles.Add(new Particle { remainingLifetime = 1f, startSize = 1f });
        }

        /// <summary>Takes the first size particles; those with a negative lifetime are removed.</summary>
        public void SetParticles(Particle[] values, int size)
        {
            particles.Clear();
            for (int i = 0; i < size && i < values.Length; i++)
                if (values[i].remainingLifetime >= 0f) particles.Add(values[i]);
        }

        /// <summary>A copy has its own particles, starting from the original's.</summary>
        protected override Object CloneObject()
        {
            var copy = (ParticleSystem)base.CloneObject();
            copy.particles = new List<Particle>(particles);
            return copy;
        }
    }

    public sealed class Cloth : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class AudioSource : Behaviour
    {
        public bool loop { get; set; }
        /// <summary>
        /// Settable here, unlike Unity, where isPlaying is read-only and follows Play and Stop.
        /// </summary>
        public bool isPlaying { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
}
