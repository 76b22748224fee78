/*
 * Keeps scan points as a singleton that survives scene loads and stores them in a fixed-size
 * particle array pushed to a ParticleSystem. Emission and shape are off and lifetimes are huge, so
 * only points handed over through SetParticles are visible, and they never expire. AddPoint fills
 * the array in order and, once full, overwrites slots at _head in rotation. RemovePointAt swaps
 * the last point into the removed slot. Every change sets _dirty, and LateUpdate uploads the array
 * at most once per frame. Capacity comes from LidarUpgradeManager.GetMaxPoints in Awake and in
 * RefreshCapacity.
 */
using UnityEngine;

namespace UltraSlop
{
    public class LidarPointCloud : MonoBehaviour
    {
        private ParticleSystem _ps;
        private ParticleSystemRenderer _psr;
        private ParticleSystem.Particle[] _particles;
/// <summary>
/// Default only. Awake replaces it before any array is sized.
/// </summary>
private int _capacity = 2000;

        private MeshFilter _meshFilter;
        private MeshRenderer _meshRenderer;
        private Mesh _mesh;
        private Vector3[] _meshVertices;
        private Color[] _meshColors;
        private int[] _meshIndices;

        /// <summary>
        /// Slots 0 to _count-1 hold valid points. _head is the next slot to overwrite once the
        /// array is full.
        /// </summary>
        private int _head;
        private int _count;
        /// <summary>
        /// Set on every change and cleared by LateUpdate after the upload, so many additions in one
        /// frame cost a single SetParticles.
        /// </summary>
        private bool _dirty;

        private Material _mat;

        public static LidarPointCloud Instance { get; private set; }

        /// <summary>
        /// AddComponent runs Awake, which also assigns Instance. DontDestroyOnLoad keeps the points
        /// across scene changes.
        /// </summary>
        public static void EnsureInstance()
        {
            if (Instance == null)
            {
                GameObject go = new GameObject("LidarPointCloud");
                Instance = go.AddComponent<LidarPointCloud>();
                GameObject.DontDestroyOnLoad(go);
            }
        }

        void Awake()
        {
            Instance = this;
            // Must be set before both the particle array and the mesh arrays are allocated, since
            // both are sized from it.
            _capacity = LidarUpgradeManager.GetMaxPoints();
            _particles = new ParticleSystem.Particle[_capacity];
            SetupParticleSystem();
            SetupMeshRenderer();
        }

        private void SetupParticleSystem()
        {
            _ps = gameObject.GetComponent<ParticleSystem>();
            if (_ps == null) _ps = gameObject.AddComponent<ParticleSystem>();
            _psr = gameObject.GetComponent<ParticleSystemRenderer>();
            if (_psr == null) _psr = gameObject.AddComponent<ParticleSystemRenderer>();

            var main = _ps.main;
            main.playOnAwake = true;
            main.loop = true;
            // SetParticles never shows more than maxParticles, so this value caps how many stored
            // points can appear.
            main.maxParticles = 100000;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // 100000 seconds is roughly 27.8 hours, long enough that points effectively never age
            // out. AddPoint writes the same lifetime into each particle.
            main.startLifetime = 100000f;
            main.startSize = 0.2f;

            var emission = _ps.emission;
            // With emission off, the system never spawns its own particles. Only the array set in
            // LateUpdate is shown.
            emission.enabled = false;

            var shape = _ps.shape;
            shape.enabled = false;

            Shader shader = Shader.Find("Particles/Standard Unlit")
                            ?? Shader.Find("Legacy Shaders/Particles/Additive")
                            ?? Shader.Find("Sprites/Default")
                            ?? Shader.Find("Unlit/Color");

            _mat = new Material(shader);
            // Depth test, depth write and cull are set through shader properties, so they only
            // apply where the found shader exposes them. With ZTest Always the points show through
            // geometry.
            _mat.renderQueue = 3500;
            _mat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            _mat.SetInt("_ZWrite", 0);
            _mat.SetInt("_Cull", 0);

            var tex = CreateCircleTexture();
            _mat.mainTexture = tex;

            _psr.material = _mat;
            _psr.renderMode = ParticleSystemRenderMode.Billboard;
            // View-aligned billboards, so each point always faces the camera as a round dot from
            // the circle texture.
            _psr.alignment = ParticleSystemRenderSpace.View;
            _ps.Play();
        }

        private void SetupMeshRenderer()
        {
            _meshFilter = gameObject.GetComponent<MeshFilter>();
            if (_meshFilter == null) _meshFilter = gameObject.AddComponent<MeshFilter>();
            _meshRenderer = gameObject.GetComponent<MeshRenderer>();
            if (_meshRenderer == null) _meshRenderer = gameObject.AddComponent<MeshRenderer>();

            _mesh = new Mesh();
            _mesh.name = "LidarPointMesh";
            _mesh.MarkDynamic();
            _meshFilter.mesh = _mesh;
            // Shares the same material as the particles. The vertex, colour and index arrays are
            // preallocated at capacity, and the indices are fixed as 0..capacity-1.
            _meshRenderer.material = _mat;
            _meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _meshRenderer.receiveShadows = false;

            _meshVertices = new Vector3[_capacity];
            _meshColors = new Color[_capacity];
            _meshIndices = new int[_capacity];
            for (int i = 0; i < _capacity; i++) _meshIndices[i] = i;
        }

        /// <summary>
        /// A 32x32 disc of radius 15 centred at (16, 16). Alpha runs from 1 at the centre down to
        /// 0.6 at the rim, and everything outside is transparent. Example: d = 7.5 gives 1 − 0.5 ×
        /// 0.4 = 0.8.
        /// </summary>
        private Texture2D CreateCircleTexture()
        {
            int size = 32;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            float center = size / 2f;
            float radius = size / 2f - 1f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(center, center));
                    if (d <= radius)
                    {
                        float a = Mathf.Clamp01(1f - d / radius * 0.4f);
                        tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                    }
                    else
                    {
                        tex.SetPixel(x, y, Color.clear);
                    }
                }
            }
            tex.Apply();
                        return tex;
        }

        /// <summary>
        /// Keeps only slots 0..min(count, newCap)−1, so shrinking drops the highest indices. _head
        /// is placed right after the copied points. Example: count 2000 to capacity 500 leaves
        /// count 500 and head 0. Count 1500 to capacity 3000 leaves head 1500, which only matters
        /// once the array fills. The mesh arrays are rebuilt empty.
        /// </summary>
        public void RefreshCapacity()
        {
            int newCap = LidarUpgradeManager.GetMaxPoints();
            if (newCap == _capacity) return;

            ParticleSystem.Particle[] newParticles = new ParticleSystem.Particle[newCap];
            int copyCount = Mathf.Min(_count, newCap);
            for (int i = 0; i < copyCount; i++) newParticles[i] = _particles[i];

            _capacity = newCap;
            _particles = newParticles;
            _count = copyCount;
            _head = copyCount % newCap;

            _meshVertices = new Vector3[_capacity];
            _meshColors = new Color[_capacity];
            _meshIndices = new int[_capacity];
            for (int i = 0; i < _capacity; i++) _meshIndices[i] = i;

            _dirty = true;
        }

        public void AddPoint(Vector3 position, Color color)
        {
            if (_particles == null || _capacity <= 0) return;

            // Example with capacity 3: A, B and C fill slots 0–2 while head stays 0. D then
            // overwrites slot 0 and moves head to 1, and E overwrites slot 1.
            int writeIndex = _count < _capacity ? _count : _head;
            _particles[writeIndex] = new ParticleSystem.Particle
            {
                position = position,
                startColor = color,
                startSize = 0.2f,
                remainingLifetime = 100000f,
                startLifetime = 100000f
            };

            if (_count < _capacity)
            {
                _count++;
            }
            else
            {
                _head = (_head + 1) % _capacity;
            }
            _dirty = true;
        }

        /// <summary>
        /// Both arrays must hold at least count elements. Each point goes through AddPoint, so the
        /// ring overwrite applies one point at a time.
        /// </summary>
        public void AddPoints(Vector3[] positions, Color[] colors, int count)
        {
            for (int i = 0; i < count; i++)
            {
                AddPoint(positions[i], colors[i]);
            }
        }

        /// <summary>
        /// Walks slots from the highest index down and considers only points 0.6 m to range away
        /// whose direction lies within coneAngle of forward (30 gives cos 0.866). At most maxChecks
        /// such points are raycast. A point is removed if the ray hits nothing within dist + 0.6,
        /// or first hits more than 0.4 m beyond it. Example: a point at 10 m with a hit at 10.5 is
        /// removed, while a hit at 10.2 or at 4 keeps it.
        /// </summary>
        public void RemoveGhostPoints(Vector3 origin, Vector3 forward, float coneAngle, float range, int layerMask, int maxChecks = 60)
        {
            if (_count == 0) return;

            float cosHalf = Mathf.Cos(coneAngle * Mathf.Deg2Rad);
            int checkedLocal = 0;
            int removedLocal = 0;

            // Walking downward suits the swap removal: the point moved into slot i comes from the
            // last index, which has already been visited.
            for (int i = _count - 1; i >= 0 && checkedLocal < maxChecks; i--)
            {
                Vector3 diff = _particles[i].position - origin;
                float dist = diff.magnitude;
                if (dist < 0.6f || dist > range) continue;

                Vector3 dir = diff / dist;
                if (Vector3.Dot(forward, dir) < cosHalf) continue;

                checkedLocal++;

                if (Physics.Raycast(origin, dir, out RaycastHit hit, dist + 0.6f, layerMask, QueryTriggerInteraction.Ignore))
                {
                    if (hit.distance > dist + 0.4f)
                    {
                        RemovePointAt(i);
                        removedLocal++;
                    }
                }
                else
                {
                    RemovePointAt(i);
                    removedLocal++;
                }
            }
        }

        /// <summary>
        /// Removes in constant time by moving the last point into the gap, so point order is not
        /// kept. Out-of-range indices are ignored.
        /// </summary>
        public void RemovePointAt(int index)
        {
            if (index < 0 || index >= _count) return;
            int lastIdx = _count - 1;
            if (index != lastIdx)
            {
                _particles[index] = _particles[lastIdx];
            }
            _count--;
            // If the overwrite cursor pointed at the slot that just moved, it follows that point
            // to its new index.
            if (_head == lastIdx) _head = index;
            _dirty = true;
        }

        public void Clear()
        {
            // The old particle data stays in the array but is ignored because count is 0. The
            // particle system and mesh are emptied immediately, not at the next LateUpdate.
            _head = 0;
            _count = 0;
            _dirty = true;
            if (_ps != null) _ps.Clear();
            if (_mesh != null) _mesh.Clear();
        }

        public int Count => _count;

        private void LateUpdate()
        {
            if (_dirty)
            {
                _dirty = false;
                if (_ps != null)
                {
                    // Restarts the system if something stopped it, since SetParticles on a stopped
                    // system would not show the points.
                    if (!_ps.isPlaying) _ps.Play();
                    _ps.SetParticles(_particles, _count);
                }
            }
        }

        public void RenderPoints(Camera cam)
        {
            // No-op.
        }

        public void RenderPointsOverlay(Camera cam)
        {
            // No-op.
        }

        /// <summary>
        /// Frees the material and mesh this component created. Instance is cleared only if it still
        /// refers to this object.
        /// </summary>
        void OnDestroy()
        {
            if (_mat != null) Destroy(_mat);
            if (_mesh != null) Destroy(_mesh);
            if (Instance == this) Instance = null;
        }
    }
}
