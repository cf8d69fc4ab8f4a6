// Stands in for the Unity engine's renderer side: shaders, materials, textures and the command log that the renderer would run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine.Rendering;

namespace UnityEngine {
    public enum RenderTextureFormat { ARGB32, ARGBHalf, RGHalf, RHalf }
    public enum RenderTextureReadWrite { Default, Linear }
    public enum FilterMode { Point, Bilinear }

    static class Properties {
        public static T Get<T>(Dictionary<int, object> values, int id) => values.TryGetValue(id, out object value) ? (T)value : default;
    }

    public class Shader : Object {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal static readonly List<string> idNames = new List<string>();
        static readonly Dictionary<int, object> globals = new Dictionary<int, object>();
        static readonly HashSet<string> globalKeywords = new HashSet<string>();
        static Dictionary<string, Shader> projectShaders;

        public static int PropertyToID(string name) {
            if (!ids.TryGetValue(name, out int id)) {
                id = idNames.Count;
                ids[name] = id;
                idNames.Add(name);
            }
            return id;
        }

        // Finds the project's .shader files that the build copies beside the program, by their Shader "name" line.
        public static Shader Find(string name) {
            if (projectShaders == null) {
                projectShaders = new Dictionary<string, Shader>();
                foreach (string file in Directory.EnumerateFiles(AppContext.BaseDirectory, "*.shader", SearchOption.AllDirectories)) {
                    Match match = Regex.Match(File.ReadAllText(file), "Shader\\s+\"([^\"]+)\"");
                    if (match.Success) projectShaders[match.Groups[1].Value] = new Shader { name = match.Groups[1].Value };
                }
            }
            return projectShaders.TryGetValue(name, out Shader shader) ? shader : null;
        }

        public static void SetGlobalVector(int nameID, Vector4 value) => globals[nameID] = value;
        public static void SetGlobalTexture(int nameID, Texture value) => globals[nameID] = value;
        public static void SetGlobalFloat(int nameID, float value) => globals[nameID] = value;
        public static Vector4 GetGlobalVector(int nameID) => Properties.Get<Vector4>(globals, nameID);
        public static Texture GetGlobalTexture(int nameID) => Properties.Get<Texture>(globals, nameID);
        public static float GetGlobalFloat(int nameID) => Properties.Get<float>(globals, nameID);
        public static void EnableKeyword(string keyword) => globalKeywords.Add(keyword);
        public static void DisableKeyword(string keyword) => globalKeywords.Remove(keyword);
        public static bool IsKeywordEnabled(string keyword) => globalKeywords.Contains(keyword);
    }

    public class Material : Object {
        public Shader shader;
        readonly Dictionary<int, object> properties = new Dictionary<int, object>();
        readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) {
            this.shader = shader;
        }

        public Material(Material source) {
            shader = source.shader;
            properties = new Dictionary<int, object>(source.properties);
            keywords = new HashSet<string>(source.keywords);
        }

        /// <summary>
        /// This is true only once a value has been set on this material. In Unity, it is true for
        /// every property that the shader declares, whether set or not.
        /// </summary>
        public bool HasProperty(int nameID) => properties.ContainsKey(nameID);
        public void SetTexture(int nameID, Texture value) => properties[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => properties[nameID] = value;
        public void SetFloat(int nameID, float value) => properties[nameID] = value;
        public void SetInt(int nameID, int value) => properties[nameID] = value;
        public void SetMatrix(int nameID, Matrix4x4 value) => properties[nameID] = value;
        public Texture GetTexture(int nameID) => Properties.Get<Texture>(properties, nameID);
        public Vector4 GetVector(int nameID) => Properties.Get<Vector4>(properties, nameID);
        public float GetFloat(int nameID) => Properties.Get<float>(properties, nameID);
        public int GetInt(int nameID) => Properties.Get<int>(properties, nameID);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public class Texture : Object {
        public int width, height;
    }

    public class Texture2D : Texture {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public struct RenderTextureDescriptor {
        public int width, height, msaaSamples, depthBufferBits;
        public RenderTextureFormat colorFormat;
        public bool sRGB;
    }

    public class RenderTexture : Texture {
        public int depth, antiAliasing = 1;
        public RenderTextureFormat format;
        public FilterMode filterMode;
        public TextureDimension dimension = TextureDimension.Tex2D;
        bool created;

        /// <summary>
        /// The readWrite argument is ignored here, whereas Unity uses it to choose between linear
        /// and sRGB conversion.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.ARGB32, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        public RenderTexture(RenderTextureDescriptor desc) : this(desc.width, desc.height, desc.depthBufferBits, desc.colorFormat) {
            antiAliasing = desc.msaaSamples;
        }

        /// <summary>
        /// The sRGB flag is neither filled in here nor read by the descriptor constructor, unlike
        /// Unity's descriptor.
        /// </summary>
        public RenderTextureDescriptor descriptor => new RenderTextureDescriptor {
            width = width, height = height, colorFormat = format, depthBufferBits = depth, msaaSamples = antiAliasing
        };

        /// <summary>
        /// Only sets a flag and always succeeds. Unity allocates the texture on the GPU and returns
        /// false when it cannot.
        /// </summary>
        public bool Create() => created = true;
        public void Release() => created = false;
        public bool IsCreated() => created;
    }

    public static class Resources {
        // Loads a texture from one of the Resources folders that the build copies beside the program.
        public static T Load<T>(string path) where T : Object {
            foreach (string folder in Directory.EnumerateDirectories(AppContext.BaseDirectory, "Resources", SearchOption.AllDirectories)) {
                string file = Path.Combine(folder, path + ".png");
                if (!File.Exists(file)) continue;
                byte[] png = File.ReadAllBytes(file);
                // Reads the big-endian width and height from the PNG header chunk; no pixel data
                // is decoded.
                int width = png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19];
                int height = png[20] << 24 | png[21] << 16 | png[22] << 8 | png[23];
                return new Texture2D(width, height) { name = Path.GetFileName(path) } as T;
            }
            return null;
        }
    }

    public static class Graphics {
        // What the effect asked of the renderer, a line a call, in order.
        public static readonly List<string> log = new List<string>();

        public static void ExecuteCommandBuffer(CommandBuffer buffer) => log.AddRange(buffer.commands);

        /// <summary>
        /// Only records the call and leaves dest untouched, whereas Unity draws into it.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) => log.Add(BlitLine(source, dest, mat, pass));

        internal static string BlitLine(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass) =>
            $"Blit {source} -> {dest} {mat.shader?.name} pass {pass}";
    }
}

namespace UnityEngine.Rendering {
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum BlendMode { One = 1, OneMinusSrcAlpha = 10 }
    public enum TextureDimension { Tex2D = 2, Cube = 4 }

    public struct RenderTargetIdentifier {
        string description;
        /// <summary>
        /// Keeps only the registered property name as text for printing, whereas Unity's identifier
        /// refers to the actual render target.
        /// </summary>
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier { description = Shader.idNames[nameID] };
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier {
            description = tex == null ? "none" : tex.name ?? $"{tex.GetType().Name} {tex.width}x{tex.height}"
        };
        public override string ToString() => description;
    }

    // Records each call as one readable line; Graphics.ExecuteCommandBuffer hands them to the log.
    public class CommandBuffer {
        public string name;
        internal readonly List<string> commands = new List<string>();

        public void Clear() => commands.Clear();
        public void GetTemporaryRT(int nameID, RenderTextureDescriptor desc, FilterMode filter = FilterMode.Point) =>
            commands.Add($"GetTemporaryRT {(RenderTargetIdentifier)nameID} {desc.width}x{desc.height} {desc.colorFormat} {filter}");
        public void ReleaseTemporaryRT(int nameID) => commands.Add($"ReleaseTemporaryRT {(RenderTargetIdentifier)nameID}");
        public void SetRenderTarget(RenderTargetIdentifier rt) => commands.Add($"SetRenderTarget {rt}");
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) =>
            commands.Add($"ClearRenderTarget depth {clearDepth} color {clearColor}");
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass) =>
            commands.Add(Graphics.BlitLine(source, dest, mat, pass));
        public void CopyTexture(RenderTargetIdentifier src, RenderTargetIdentifier dst) => commands.Add($"CopyTexture {src} -> {dst}");
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1) =>
            commands.Add($"DrawRenderer {renderer.gameObject.name} submesh {submeshIndex} {material.shader?.name} pass {shaderPass}");
        public void EnableShaderKeyword(string keyword) => commands.Add($"EnableShaderKeyword {keyword}");
        public void DisableShaderKeyword(string keyword) => commands.Add($"DisableShaderKeyword {keyword}");
    }
}
