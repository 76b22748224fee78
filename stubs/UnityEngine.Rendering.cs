// Stand-in for the Unity engine's rendering, audio, animation, particles, GUI, input and application
// parts (UnityEngine): plain data holders. Nothing is drawn or played.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        internal static readonly Dictionary<int, float> GlobalFloats = new Dictionary<int, float>();
        public static Shader Find(string name)
        {
            // Any name gives a shader, made on first request and reused after, unlike Unity, which
            // returns null for a shader it cannot find.
            if (!Loaded.TryGetValue(name, out Shader s)) Loaded[name] = s = new Shader { name = name };
            return s;
        }
        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }
        public static void SetGlobalFloat(string name, float value) => GlobalFloats[PropertyToID(name)] = value;
        public static void SetGlobalFloat(int id, float value) => GlobalFloats[id] = value;
        public static float GetGlobalFloat(string name) => GlobalFloats.TryGetValue(PropertyToID(name), out float v) ? v : 0f;
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> _props = new Dictionary<int, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public bool doubleSidedGI { get; set; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) { shader = source.shader; name = source.name; foreach (var p in source._props) _props[p.Key] = p.Value; foreach (string k in source._keywords) _keywords.Add(k); }
        private T Get<T>(int id, T fallback) => _props.TryGetValue(id, out object v) && v is T t ? t : fallback;
        /// <summary>
        /// Always true, whatever the shader, unlike Unity, which checks the shader's properties.
        /// </summary>
        public bool HasProperty(string name) => true;
        public bool HasProperty(int id) => true;
        public void SetColor(string name, Color c) => _props[Shader.PropertyToID(name)] = c;
        public void SetColor(int id, Color c) => _props[id] = c;
        public Color GetColor(string name) => Get(Shader.PropertyToID(name), Color.white);
        public Color GetColor(int id) => Get(id, Color.white);
        public void SetFloat(string name, float v) => _props[Shader.PropertyToID(name)] = v;
        public void SetFloat(int id, float v) => _props[id] = v;
        public float GetFloat(string name) => Get(Shader.PropertyToID(name), 0f);
        public float GetFloat(int id) => Get(id, 0f);
        public void SetInt(string name, int v) => SetFloat(name, v);
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetVector(string name, Vector4 v) => _props[Shader.PropertyToID(name)] = v;
        public Vector4 GetVector(string name) => Get(Shader.PropertyToID(name), default(Vector4));
        public void SetTexture(string name, Texture t) => _props[Shader.PropertyToID(name)] = t;
        public void SetTexture(int id, Texture t) => _props[id] = t;
        public Texture GetTexture(string name) => Get<Texture>(Shader.PropertyToID(name), null);
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => _keywords.Contains(k);
        public void CopyPropertiesFromMaterial(Material m) { foreach (var p in m._props) _props[p.Key] = p.Value; }
    }

    public class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> _props = new Dictionary<int, object>();
        public void SetColor(string name, Color c) => _props[Shader.PropertyToID(name)] = c;
        public void SetColor(int id, Color c) => _props[id] = c;
        public void SetFloat(string name, float v) => _props[Shader.PropertyToID(name)] = v;
        public void SetFloat(int id, float v) => _props[id] = v;
        public void Clear() => _props.Clear();
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color[] _pixels;
        public static Texture2D whiteTexture { get; } = Filled(Color.white);
        public static Texture2D blackTexture { get; } = Filled(Color.black);
        private static Texture2D Filled(Color c) { var t = new Texture2D(4, 4); t.SetPixels(Enumerable.Repeat(c, 16).ToArray()); return t; }
        public Texture2D(int width, int height) { this.width = width; this.height = height; _pixels = new Color[width * height]; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : this(width, height) { }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = c; }
        /// <summary>
        /// Picks the nearest texel with no blending, unlike Unity, which interpolates between
        /// neighbours.
        /// </summary>
        public Color GetPixelBilinear(float u, float v) => GetPixel(Mathf.RoundToInt(u * (width - 1)), Mathf.RoundToInt(v * (height - 1)));
        public Color GetPixel(int x, int y) => _pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixels(Color[] colors) => Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));
        public void SetPixels32(Color32[] colors) => SetPixels(colors.Select(c => (Color)c).ToArray());
        public Color[] GetPixels() => (Color[])_pixels.Clone();
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        /// <summary>
        /// Nothing is decoded: the size and pixels stay as they were and any non-empty array counts
        /// as success, unlike Unity, which decodes PNG or JPG data and resizes the texture.
        /// </summary>
        public bool LoadImage(byte[] data) => data != null && data.Length > 0;
        /// <summary>
        /// Always an empty array, not PNG data.
        /// </summary>
        public byte[] EncodeToPNG() => new byte[0];
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public void Release() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot);
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public int[] triangles { get; set; } = new int[0];
        public int vertexCount => vertices.Length;
        public Bounds bounds { get; set; }
        public Rendering.IndexFormat indexFormat { get; set; }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetColors(List<Color> c) => colors = c.ToArray();
        /// <summary>
        /// Replaces the whole index list and ignores the topology and submesh, unlike Unity, which
        /// sets only the given submesh.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => triangles = indices;
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh) => triangles = indices.ToArray();
        public int subMeshCount { get => _submeshes.Count; set { while (_submeshes.Count < value) _submeshes.Add(new int[0]); if (_submeshes.Count > value) _submeshes.RemoveRange(value, _submeshes.Count - value); } }
        private readonly List<int[]> _submeshes = new List<int[]> { new int[0] };
        public void SetTriangles(int[] tris, int submesh) { if (submesh >= subMeshCount) subMeshCount = submesh + 1; _submeshes[submesh] = tris; triangles = _submeshes.SelectMany(t => t).ToArray(); }
        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris.ToArray(), submesh);
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        /// <summary>
        /// Empty body: normals keep whatever was assigned, whereas Unity computes them from the
        /// triangles.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>
        /// Normals, UVs, submeshes and bounds survive, whereas Unity's Clear empties all vertex
        /// data.
        /// </summary>
        public void Clear() { vertices = new Vector3[0]; triangles = new int[0]; colors = new Color[0]; }
        public void MarkDynamic() { }
    }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Follows the enabled flag only, whereas Unity reports whether any camera renders it.
        /// </summary>
        public bool isVisible => enabled;
        public int sortingOrder { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public Material material
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            // The getter hands back the shared material itself, unlike Unity, which makes an
            // instance for this renderer on first access.
            set => _materials = value == null ? new Material[0] : new[] { value };
        }
        public Material sharedMaterial { get => material; set => material = value; }
        public Material[] materials { get => (Material[])_materials.Clone(); set => _materials = value ?? new Material[0]; }
        public Material[] sharedMaterials { get => materials; set => materials = value; }
        /// <summary>
        /// Built from position and scale, not from the mesh as in Unity.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);
        /// <summary>
        /// The block is neither stored nor, in the getter, filled in, unlike Unity.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock block) { }
        public void GetPropertyBlock(MaterialPropertyBlock block) { }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        /// <summary>
        /// Copies the shared mesh's vertices unchanged, with no skinning by the bones.
        /// </summary>
        public void BakeMesh(Mesh mesh) { mesh.vertices = sharedMesh?.vertices ?? new Vector3[0]; }
    }
    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public int sortingLayerID { get; set; }
    }
    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }
    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];
        public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, value); }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }
        public Gradient colorGradient { get; set; } = new Gradient();
        public void SetPosition(int i, Vector3 p) => _positions[i] = p;
        public Vector3 GetPosition(int i) => _positions[i];
        public void SetPositions(Vector3[] p) { positionCount = p.Length; Array.Copy(p, _positions, p.Length); }
    }
    public enum LineTextureMode { Stretch, Tile }
    public enum LineAlignment { View, TransformZ }
    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool emitting { get; set; } = true;
        public float minVertexDistance { get; set; } = 0.1f;
        public void Clear() { }
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public class Camera : Behaviour
    {
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera"));
        public static Camera current => main;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public void CopyFrom(Camera other) { fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane; cullingMask = other.cullingMask; depth = other.depth; clearFlags = other.clearFlags; backgroundColor = other.backgroundColor; transform.position = other.transform.position; transform.rotation = other.transform.rotation; }
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public float aspect => (float)Screen.width / Screen.height;
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 local = transform.InverseTransformPoint(p);
            float f = 0.5f * Screen.height / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = local.z == 0f ? 1e-5f : local.z;
            return new Vector3(Screen.width * 0.5f + local.x / z * f, Screen.height * 0.5f + local.y / z * f, local.z);
        }
        public Vector3 WorldToViewportPoint(Vector3 p) { Vector3 s = WorldToScreenPoint(p); return new Vector3(s.x / Screen.width, s.y / Screen.height, s.z); }
        public Ray ScreenPointToRay(Vector3 p) => ViewportPointToRay(new Vector3(p.x / Screen.width, p.y / Screen.height, 0));
        public Ray ViewportPointToRay(Vector3 p)
        {
            float h = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Ray(transform.position, transform.TransformDirection(new Vector3((p.x * 2 - 1) * h * aspect, (p.y * 2 - 1) * h, 1)));
        }
        /// <summary>
        /// The camera event is ignored: every buffer goes into one list, and GetCommandBuffers
        /// returns all of them for any event, whereas Unity keeps a list per event.
        /// </summary>
        public void AddCommandBuffer(Rendering.CameraEvent evt, Rendering.CommandBuffer buffer) => CommandBuffers.Add(buffer);
        public void RemoveCommandBuffer(Rendering.CameraEvent evt, Rendering.CommandBuffer buffer) => CommandBuffers.Remove(buffer);
        public Rendering.CommandBuffer[] GetCommandBuffers(Rendering.CameraEvent evt) => CommandBuffers.ToArray();
        internal readonly List<Rendering.CommandBuffer> CommandBuffers = new List<Rendering.CommandBuffer>();
    }

    public static class Screen
    {
        /// <summary>
        /// Settable fixed sizes here; in Unity they are read-only and follow the window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, LeftShift = 304, RightShift = 303, LeftControl = 306, LeftAlt = 308, Mouse0 = 323, Mouse1, Mouse2 }
    /// <summary>The old input manager. Tests press keys through Press; nothing is held otherwise.</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        /// <summary>
        /// True on every call while the key is held, not just on the frame it went down as in
        /// Unity; the Up queries are always false.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => Held.Contains(key);
        public static bool GetKeyUp(KeyCode key) => false;
        public static bool GetMouseButton(int button) => Held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => Held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => false;
        /// <summary>
        /// Always 0, as no axis is ever driven.
        /// </summary>
        public static float GetAxis(string axis) => 0f;
        public static float GetAxisRaw(string axis) => 0f;
        public static Vector3 mousePosition { get; set; }
    }

    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13 }
    public static class Application
    {
        public static string dataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "UltraSlopGame", "Game_Data");
        public static string persistentDataPath => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "UltraSlopGame", "persistent");
        public static bool isPlaying => true;
        public static bool isFocused => true;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static int targetFrameRate { get; set; } = -1;
        public static string version => "1.0";
        public static void Quit() { }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }
    public static class Debug
    {
        public static readonly List<(LogType, string)> Messages = new List<(LogType, string)>();
        /// <summary>
        /// Each message is also kept in Messages; the context object is dropped.
        /// </summary>
        private static void Write(LogType t, object m) { lock (Messages) Messages.Add((t, m?.ToString())); Console.WriteLine($"[{t}] {m}"); }
        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception e) => Write(LogType.Exception, e);
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float duration = 0f) { }
        public static void DrawRay(Vector3 a, Vector3 d, Color c, float duration = 0f) { }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => EngineLoop.AllObjects<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => EngineLoop.AllObjects<Object>().Where(type.IsInstanceOfType).ToArray();
        /// <summary>
        /// Finds a live object whose name equals the path rather than loading from a Resources
        /// folder, as Unity does.
        /// </summary>
        public static T Load<T>(string path) where T : Object => EngineLoop.AllObjects<T>().FirstOrDefault(o => o.name == path);
        public static T GetBuiltinResource<T>(string path) where T : Object => null;
        public static void UnloadUnusedAssets() { }
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static bool fog { get; set; }
        public static Color fogColor { get; set; }
    }

    public class AudioClip : Object
    {
        public float length { get; set; } = 1f;
        public int frequency { get; set; } = 44100;
        public int samples => (int)(length * frequency);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip { name = name, frequency = frequency, length = (float)lengthSamples / frequency };
        /// <summary>
        /// The samples are ignored and success is always reported.
        /// </summary>
        public bool SetData(float[] data, int offsetSamples) => true;
    }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float time { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public bool mute { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Stays true until Stop or Pause, since playback never runs out; PlayOneShot and
        /// PlayClipAtPoint do nothing.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void PlayDelayed(float delay) => Play();
        public void Stop() => isPlaying = false;
        public void Pause() => isPlaying = false;
        public void PlayOneShot(AudioClip c) { }
        public void PlayOneShot(AudioClip c, float volumeScale) { }
        public static void PlayClipAtPoint(AudioClip c, Vector3 position) { }
        public static void PlayClipAtPoint(AudioClip c, Vector3 position, float volume) { }
    }

    public class RuntimeAnimatorController : Object { }
    public class Avatar : Object { }
    public struct AnimatorStateInfo
    {
        public float normalizedTime { get; set; }
        public float length { get; set; }
        public int shortNameHash { get; set; }
        public int fullPathHash { get; set; }
        public bool IsName(string name) => Animator.StringToHash(name) == shortNameHash;
    }
    public class Animator : Behaviour
    {
        private readonly Dictionary<int, object> _params = new Dictionary<int, object>();
        private readonly HashSet<int> _triggers = new HashSet<int>();
        private AnimatorStateInfo _state;
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public int layerCount => 1;
        /// <summary>
        /// Uses the .NET string hash, so the numbers differ from Unity's StringToHash.
        /// </summary>
        public static int StringToHash(string name) => name == null ? 0 : name.GetHashCode();
        public void SetTrigger(string name) => _triggers.Add(StringToHash(name));
        public void SetTrigger(int id) => _triggers.Add(id);
        public void ResetTrigger(string name) => _triggers.Remove(StringToHash(name));
        public void ResetTrigger(int id) => _triggers.Remove(id);
        public bool IsTriggerSet(string name) => _triggers.Contains(StringToHash(name));
        public void SetBool(string name, bool v) => _params[StringToHash(name)] = v;
        public void SetBool(int id, bool v) => _params[id] = v;
        public bool GetBool(string name) => _params.TryGetValue(StringToHash(name), out object v) && v is bool b && b;
        public void SetFloat(string name, float v) => _params[StringToHash(name)] = v;
        public void SetFloat(int id, float v) => _params[id] = v;
        public float GetFloat(string name) => _params.TryGetValue(StringToHash(name), out object v) && v is float f ? f : 0f;
        public void SetInteger(string name, int v) => _params[StringToHash(name)] = v;
        public int GetInteger(string name) => _params.TryGetValue(StringToHash(name), out object v) && v is int i ? i : 0;
        /// <summary>
        /// There are no controller states: any name becomes current at once, with length 1 and the
        /// layer ignored.
        /// </summary>
        public void Play(string state, int layer = -1, float normalizedTime = 0f) => _state = new AnimatorStateInfo { shortNameHash = StringToHash(state), fullPathHash = StringToHash(state), normalizedTime = Math.Max(0f, normalizedTime), length = 1f };
        public void Play(int stateHash, int layer = -1, float normalizedTime = 0f) => _state = new AnimatorStateInfo { shortNameHash = stateHash, fullPathHash = stateHash, normalizedTime = Math.Max(0f, normalizedTime), length = 1f };
        /// <summary>
        /// Jumps straight to the state with no blend over the duration, unlike Unity.
        /// </summary>
        public void CrossFade(string state, float duration, int layer = -1, float normalizedTime = 0f) => Play(state, layer, normalizedTime);
        public void CrossFadeInFixedTime(string state, float duration, int layer = -1, float fixedTime = 0f) => Play(state, layer, 0f);
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => _state;
        /// <summary>
        /// Only called by hand; for example speed 1, length 1 and a 0.25 s step add 0.25 to
        /// normalizedTime.
        /// </summary>
        public void Update(float deltaTime) => _state.normalizedTime += deltaTime * speed / Math.Max(_state.length, 1e-3f);
        public void Rebind() => _params.Clear();
    }

    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constant { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public MinMaxCurve(float constant) { this.constant = constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constant = max; constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float v) => new MinMaxCurve(v);
        }
        public struct MinMaxGradient
        {
            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public MinMaxGradient(Color c) { color = colorMin = colorMax = c; }
            public MinMaxGradient(Color min, Color max) { color = max; colorMin = min; colorMax = max; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
        }
        public struct Burst
        {
            public float time; public MinMaxCurve count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
            public Burst(float time, float count) { this.time = time; this.count = count; }
        }
        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
        }
        public class MainModule
        {
            public float duration { get; set; } = 5f;
            public bool loop { get; set; } = true;
            public bool playOnAwake { get; set; } = true;
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public float startLifetimeMultiplier { get; set; } = 1f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public float startSpeedMultiplier { get; set; } = 1f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public float startSizeMultiplier { get; set; } = 1f;
            public MinMaxCurve startRotation { get; set; }
            public MinMaxGradient startColor { get; set; } = Color.white;
            public MinMaxCurve gravityModifier { get; set; }
            public float gravityModifierMultiplier { get; set; }
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public float simulationSpeed { get; set; } = 1f;
            public int maxParticles { get; set; } = 1000;
            public MinMaxCurve startDelay { get; set; }
            public ParticleSystemStopBehavior stopAction { get; set; }
        }
        public class EmissionModule
        {
            private Burst[] _bursts = new Burst[0];
            public bool enabled { get; set; } = true;
            public MinMaxCurve rateOverTime { get; set; } = 10f;
            public float rateOverTimeMultiplier { get; set; } = 1f;
            public MinMaxCurve rateOverDistance { get; set; }
            public int burstCount { get => _bursts.Length; set => Array.Resize(ref _bursts, value); }
            public void SetBursts(Burst[] bursts) => _bursts = (Burst[])bursts.Clone();
            public void SetBurst(int i, Burst b) => _bursts[i] = b;
        }
        public class ShapeModule
        {
            public bool enabled { get; set; } = true;
            public ParticleSystemShapeType shapeType { get; set; }
            public float radius { get; set; } = 1f;
            public float angle { get; set; } = 25f;
            public float arc { get; set; } = 360f;
            public Vector3 scale { get; set; } = Vector3.one;
            public Vector3 position { get; set; }
            public Vector3 rotation { get; set; }
        }
        public class ToggleModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; }
            public MinMaxCurve size { get; set; }
            public float sizeMultiplier { get; set; } = 1f;
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
            public float strength { get; set; }
            public float dampen { get; set; }
            public float bounce { get; set; }
            public float orbitalY { get; set; }
        }
        public class CollisionModule : ToggleModule
        {
            public ParticleSystemCollisionType type { get; set; }
            public LayerMask collidesWith { get; set; } = -1;
            public float lifetimeLoss { get; set; }
            public bool sendCollisionMessages { get; set; }
        }
        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public ToggleModule colorOverLifetime { get; } = new ToggleModule();
        public ToggleModule sizeOverLifetime { get; } = new ToggleModule();
        public ToggleModule velocityOverLifetime { get; } = new ToggleModule();
        public ToggleModule noise { get; } = new ToggleModule();
        public CollisionModule collision { get; } = new CollisionModule();
        public ToggleModule subEmitters { get; } = new ToggleModule();
        public ToggleModule lights { get; } = new ToggleModule();
        public ToggleModule trails { get; } = new ToggleModule();
        public bool isPlaying { get; private set; }
        public bool isStopped => !isPlaying;
        public bool isEmitting => isPlaying;
        public int particleCount { get; private set; }
        public void Play() => isPlaying = true;
        public void Play(bool withChildren) => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void Stop(bool withChildren) => isPlaying = false;
        public void Stop(bool withChildren, ParticleSystemStopBehavior behaviour) { isPlaying = false; if (behaviour == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0; }
        public void Pause() => isPlaying = false;
        public void Clear() => particleCount = 0;
        public void Clear(bool withChildren) => particleCount = 0;
        /// <summary>
        /// Only the count changes: no particle data exists, so GetParticles always returns 0 and
        /// copies nothing, and Simulate does nothing.
        /// </summary>
        public void Emit(int count) => particleCount = Math.Min(particleCount + count, main.maxParticles);
        public int GetParticles(Particle[] particles) => 0;
        public void SetParticles(Particle[] particles, int size) => particleCount = size;
        public void SetParticles(Particle[] particles) => particleCount = particles.Length;
        public void Simulate(float t) { }
    }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
    public enum ParticleSystemCollisionType { Planes, World }
    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
        public Material trailMaterial { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public ParticleSystemRenderSpace alignment { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// Copies only font size and alignment, unlike Unity, which copies the whole style.
        /// </summary>
        public GUIStyle(GUIStyle other) { fontSize = other?.fontSize ?? 0; alignment = other?.alignment ?? default; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }
    public class GUIStyleState { public Color textColor { get; set; } = Color.white; public Texture2D background { get; set; } }
    public class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
    }
    public class GUIContent
    {
        public string text { get; set; }
        public GUIContent(string text) { this.text = text; }
    }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, Repaint = 7, Layout = 8 }
    public class Event { public static Event current { get; } = new Event(); public EventType type { get; set; } = EventType.Repaint; }
    /// <summary>Immediate-mode GUI: calls are counted, not drawn.</summary>
    public static class GUI
    {
        public static int DrawCalls { get; private set; }
        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        public static GUISkin skin { get; set; } = new GUISkin();
        public static void DrawTexture(Rect r, Texture t) => DrawCalls++;
        public static void DrawTexture(Rect r, Texture t, ScaleMode m) => DrawCalls++;
        public static void DrawTexture(Rect r, Texture t, ScaleMode m, bool alphaBlend) => DrawCalls++;
        public static void Label(Rect r, string text) => DrawCalls++;
        public static void Label(Rect r, string text, GUIStyle style) => DrawCalls++;
        public static void Label(Rect r, GUIContent c, GUIStyle style) => DrawCalls++;
        public static void Box(Rect r, string text) => DrawCalls++;
        /// <summary>
        /// Never reports a click, unlike Unity's GUI.Button, which returns true when the button is
        /// clicked.
        /// </summary>
        public static bool Button(Rect r, string text) { DrawCalls++; return false; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys { get; set; }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public static AnimationCurve Linear(float ts, float vs, float te, float ve) => new AnimationCurve(new Keyframe(ts, vs), new Keyframe(te, ve));
        /// <summary>
        /// Gives the same straight line as Linear, unlike Unity's eased curve.
        /// </summary>
        public static AnimationCurve EaseInOut(float ts, float vs, float te, float ve) => Linear(ts, vs, te, ve);
        /// <summary>
        /// Interpolates linearly between neighbouring keys and ignores tangents, unlike Unity's
        /// curve evaluation.
        /// </summary>
        public float Evaluate(float t)
        {
            if (keys.Length == 0) return 0f;
            if (t <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (t <= keys[i].time) return Mathf.Lerp(keys[i - 1].value, keys[i].value, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, t));
            return keys[keys.Length - 1].value;
        }
    }
    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }
    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; private set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; private set; } = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] c, GradientAlphaKey[] a) { colorKeys = c; alphaKeys = a; }
    }
    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color c, float t) { color = c; time = t; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float a, float t) { alpha = a; time = t; } }

    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class HeaderAttribute : Attribute { public HeaderAttribute(string h) { } }
    [AttributeUsage(AttributeTargets.Field)] public class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public class RequireComponent : Attribute { public RequireComponent(Type t) { } }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum CullMode { Off, Front, Back }
    public enum IndexFormat { UInt16, UInt32 }
    public enum CameraEvent { BeforeDepthTexture, AfterDepthTexture, BeforeForwardOpaque = 4, AfterForwardOpaque = 5, BeforeImageEffectsOpaque, AfterImageEffectsOpaque, BeforeSkybox, AfterSkybox, BeforeForwardAlpha, AfterForwardAlpha, BeforeImageEffects, AfterImageEffects, AfterEverything }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    /// <summary>Recorded draw commands; the stand-in keeps only their count.</summary>
    public class CommandBuffer
    {
        public string name { get; set; }
        public int Count { get; private set; }
        public void Clear() => Count = 0;
        /// <summary>
        /// Only counts the call; nothing is recorded or drawn.
        /// </summary>
        public void DrawRenderer(Renderer r, Material m) => Count++;
        public void DrawRenderer(Renderer r, Material m, int submesh) => Count++;
        public void DrawRenderer(Renderer r, Material m, int submesh, int pass) => Count++;
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material m) => Count++;
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material m, int submesh, int pass) => Count++;
        public void Release() => Count = 0;
    }
}
