/*
 * Marks enemies with a timed highlight component and keeps every live one in a static list that
 * three static consumers read. The first is a shared command buffer that redraws the enemies'
 * meshes in a pulsing yellow overlay. The second is an auto-aim picker that returns the
 * unobstructed target closest to the screen centre. The third is an IMGUI pass that draws a faint
 * fill and corner brackets over each enemy's projected bounds. ApplyHighlight adds or refreshes
 * the component, each instance counts up in Update and destroys itself on expiry or death, and
 * OnDestroy takes it out of the list. ClearAll destroys all of them and empties the buffer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltraSlop
{
    public class LidarHighlight : MonoBehaviour
    {
        /// <summary>
        /// Lifetime in seconds. ApplyHighlight always overwrites it, so the 5 only applies when the
        /// component is added by some other route.
        /// </summary>
        private float _duration = 5f;

        /// <summary>
        /// Seconds since the highlight was added or last refreshed. Update compares it with
        /// _duration, and DrawOnGUI uses the difference to fade out the last 0.8 s.
        /// </summary>
        private float _elapsed;
        private EnemyIdentifier _eid;
        private Renderer[] _enemyRenderers;

        /// <summary>
        /// Shared by all instances. UpdateSharedCommandBuffer, GetBestAutoAimTarget and DrawOnGUI
        /// all skip null or dead entries, because a destroyed component can stay in the list until
        /// its OnDestroy runs or the buffer pass prunes it.
        /// </summary>
        private static readonly List<LidarHighlight> _activeHighlights = new List<LidarHighlight>();

        /// <summary>
        /// One buffer for all highlights. It is attached to at most one camera at a time, and
        /// _attachedCam records which camera so the buffer can be detached when the camera changes.
        /// </summary>
        private static CommandBuffer _sharedCB;
        private static Camera _attachedCam;
        private static Material _rainbowOutlineMat;

        /// <summary>
        /// A second call on an already highlighted enemy resets its timer and replaces its duration
        /// instead of adding another component. This keeps one list entry per enemy.
        /// </summary>
        public static void ApplyHighlight(EnemyIdentifier eid, float duration)
        {
            if (eid == null || eid.gameObject == null || eid.dead) return;

            // Searches the enemy object and its children, so a highlight sitting on a child also
            // counts as existing and is refreshed in place.
            LidarHighlight existing = eid.GetComponentInChildren<LidarHighlight>();
            if (existing != null)
            {
                existing._duration = duration;
                existing._elapsed = 0f;
                return;
            }

            // On an active object AddComponent runs Awake at once, before _eid is set. Awake
            // therefore falls back to GetComponent, and the assignment below then overwrites it
            // with eid.
            LidarHighlight h = eid.gameObject.AddComponent<LidarHighlight>();
            h._duration = duration;
            h._eid = eid;
            _activeHighlights.Add(h);
        }

        public static void ClearAll()
        {
            // Destroy is deferred to the end of the frame. Each OnDestroy then calls Remove on the
            // list that has already been cleared below, which finds nothing.
            for (int i = _activeHighlights.Count - 1; i >= 0; i--)
            {
                if (_activeHighlights[i] != null)
                    UnityEngine.Object.Destroy(_activeHighlights[i]);
            }
            _activeHighlights.Clear();
            // Clear visuals supaya highlight tidak persist setelah semua
            // elemen aktifnya di-destroy.
            if (_sharedCB != null) _sharedCB.Clear();
        }

        void Awake()
        {
            if (_eid == null) _eid = GetComponent<EnemyIdentifier>();
            // Renderers are cached once here. Meshes added to the enemy later are not picked up.
            CollectRenderers();
        }

        // Cache renderer enemy - hanya MeshRenderer/SkinnedMeshRenderer yang
        // bukan particle (particle yang spawn sebagai child enemy).
        void CollectRenderers()
        {
            // Passes true so that renderers on children that are inactive right now are cached
            // too. The per-frame passes then skip any that are still disabled or inactive.
            var all = GetComponentsInChildren<Renderer>(true);
            var list = new List<Renderer>();
            foreach (var r in all)
            {
                if (r == null) continue;
                if (!(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
                // Also drops mesh renderers that sit on an object carrying a ParticleSystem.
                if (r.GetComponent<ParticleSystem>() != null) continue;
                list.Add(r);
            }
            _enemyRenderers = list.ToArray();
        }

        void Update()
        {
            // Time.deltaTime is scaled, so while the time scale is zero the countdown is frozen.
            _elapsed += Time.deltaTime;

            if (_eid != null && _eid.dead)
            {
                // Destroying itself on death, and not only on timeout, removes the enemy from
                // aiming and drawing right away through OnDestroy.
                Destroy(this);
                return;
            }

            if (_elapsed >= _duration)
            {
                Destroy(this);
                return;
            }
        }

        void OnDestroy()
        {
            // Without this, destroyed components would pile up in the static list across expiries.
            _activeHighlights.Remove(this);
        }

        // Update shared CB sekali per frame untuk render semua active highlight.
        public static void UpdateSharedCommandBuffer()
        {
            // Prefers the game's camera controller camera and falls back to Camera.main. If
            // neither exists the buffer is left untouched.
            Camera cam = null;
            if (MonoSingleton<CameraController>.Instance != null && MonoSingleton<CameraController>.Instance.cam != null)
                cam = MonoSingleton<CameraController>.Instance.cam;
            if (cam == null) cam = Camera.main;
            if (cam == null) return;

            if (_sharedCB == null)
            {
                _sharedCB = new CommandBuffer();
                _sharedCB.name = "Lidar_SharedEnemyHighlights";
            }

            // Moves the buffer to the new camera. Otherwise the overlay would keep rendering on a
            // camera that is no longer in use, or on none.
            if (_attachedCam != cam)
            {
                if (_attachedCam != null && _sharedCB != null)
                    _attachedCam.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, _sharedCB);
                _attachedCam = cam;
                _attachedCam.AddCommandBuffer(CameraEvent.AfterForwardAlpha, _sharedCB);
            }

            // Clearing before the empty check matters: when the last highlight ends, the previous
            // frame's draws must disappear, not linger.
            _sharedCB.Clear();
            if (_activeHighlights.Count == 0) return;

            Material mat = GetOrCreateHighlightMaterial();
            if (mat == null) return;

            // Sin runs from -1 to 1, so alpha swings between 0.30 and 0.60. At 6 rad/s one cycle
            // takes about 1.05 s.
            float pulse = 0.45f + 0.15f * Mathf.Sin(Time.time * 6f);
            mat.color = new Color(1f, 0.88f, 0.12f, pulse);

            // Walks backward so that RemoveAt on a stale entry does not shift an unvisited element
            // into the current index.
            for (int key = _activeHighlights.Count - 1; key >= 0; key--)
            {
                LidarHighlight h = _activeHighlights[key];
                if (h == null || h._eid == null || h._eid.dead || h._enemyRenderers == null)
                {
                    _activeHighlights.RemoveAt(key);
                    continue;
                }
                foreach (Renderer rend in h._enemyRenderers)
                {
                    if (rend == null) continue;
                    if (!rend.enabled) continue;
                    if (!rend.gameObject.activeInHierarchy) continue;
                    _sharedCB.DrawRenderer(rend, mat);
                }
            }
        }

        /// <summary>
        /// Chooses among highlighted enemies the aim collider whose bounds centre lies closest to
        /// viewport (0.5, 0.5). The distance is in viewport units, so 0.1 is a tenth of the screen
        /// width or height. A candidate must be in front of the camera and have no environment
        /// collider between the camera and that centre. Returns null if none qualifies.
        /// </summary>
        public static Collider GetBestAutoAimTarget(Camera cam, float maxViewportRadius = 0.1f)
        {
            if (_activeHighlights.Count == 0 || cam == null) return null;

            Vector3 origin = cam.transform.position;
            int g1Mask = LayerMaskDefaults.Get(LMD.Environment);

            // Seeding bestDist with the radius lets one comparison both enforce the radius and
            // keep the nearest candidate.
            float bestDist = maxViewportRadius;
            Collider bestCollider = null;

            for (int i = 0; i < _activeHighlights.Count; i++)
            {
                LidarHighlight h = _activeHighlights[i];
                if (h == null || h._eid == null || h._eid.dead || !h._eid.gameObject.activeInHierarchy)
                    continue;

                Collider aim = null;
                // The weak point collider is preferred. Otherwise the first collider found on the
                // enemy or its children is used.
                if (h._eid.weakPoint != null)
                    aim = h._eid.weakPoint.GetComponent<Collider>();
                if (aim == null)
                    aim = h._eid.GetComponentInChildren<Collider>();

                if (aim == null || !aim.enabled)
                    continue;

                Vector3 worldCenter = aim.bounds.center;
                Vector3 vp = cam.WorldToViewportPoint(worldCenter);

                // vp.z is the distance along the camera's view. Anything at or below 0.05 is
                // behind the camera or nearly at it and would give meaningless x/y.
                if (vp.z <= 0.05f)
                    continue;

                float dx = vp.x - 0.5f;
                float dy = vp.y - 0.5f;
                // Example: vp = (0.56, 0.58) gives dx 0.06 and dy 0.08, so dist is 0.1. That is
                // accepted at the default radius, since only dist > bestDist is rejected.
                float dist = Mathf.Sqrt(dx * dx + dy * dy);

                if (dist > bestDist)
                    continue;

                // The linecast only runs for candidates that already beat the current best.
                // Trigger colliders do not block.
                if (Physics.Linecast(origin, worldCenter, g1Mask, QueryTriggerInteraction.Ignore))
                    continue;

                bestDist = dist;
                bestCollider = aim;
            }

            return bestCollider;
        }

        // ---------------------------------------------------------------
        // OnGUI: penanda bounding-box per target. Kita project semua
        // corner bounds renderer enemy ke screen lalu gambar bracket
        // sudut + fill tipis.
        // ---------------------------------------------------------------
        private static bool _loggedGuiOnce = false;

        /// <summary>
        /// A 1x1 white texture that GUI.color tints, so one texture serves both the fill and the
        /// brackets.
        /// </summary>
        private static Texture2D _whiteTex;
        private static Texture2D GetWhiteTex()
        {
            if (_whiteTex == null)
            {
                _whiteTex = new Texture2D(1, 1);
                _whiteTex.SetPixel(0, 0, Color.white);
                _whiteTex.Apply();
            }
            return _whiteTex;
        }

        private static Material GetOrCreateHighlightMaterial()
        {
            // The material is created once and cached statically. If no listed shader is found,
            // null is returned and no overlay is drawn until a later call succeeds.
            if (_rainbowOutlineMat != null) return _rainbowOutlineMat;

            Shader shader = Shader.Find("Hidden/Internal-Colored")
                ?? Shader.Find("Particles/Standard Unlit")
                ?? Shader.Find("Sprites/Default")
                ?? Shader.Find("Unlit/Color");

            if (shader == null) return null;

            _rainbowOutlineMat = new Material(shader);
            // Keeps the material out of the scene and out of saving, and stops it being unloaded
            // as an unused asset.
            _rainbowOutlineMat.hideFlags = HideFlags.HideAndDontSave | HideFlags.DontSaveInEditor | HideFlags.DontSaveInBuild;
            _rainbowOutlineMat.mainTexture = Texture2D.whiteTexture;
            _rainbowOutlineMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _rainbowOutlineMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _rainbowOutlineMat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Back);
            _rainbowOutlineMat.SetInt("_ZWrite", 0);
            // Blend, cull, depth-write and depth-test settings only take effect where the chosen
            // shader exposes those properties. With ZTest Always and ZWrite off, the enemy meshes
            // draw over walls.
            _rainbowOutlineMat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            _rainbowOutlineMat.SetColor("_Color", new Color(1f, 0.88f, 0.12f, 0.45f));
            _rainbowOutlineMat.color = new Color(1f, 0.88f, 0.12f, 0.45f);
            // Queue 4000 is Unity's Overlay queue, after transparent geometry.
            _rainbowOutlineMat.renderQueue = 4000;
            return _rainbowOutlineMat;
        }

        /// <summary>
        /// Must be called from an OnGUI callback, because it reads Event.current and uses GUI
        /// drawing.
        /// </summary>
        public static void DrawOnGUI()
        {
            if (_activeHighlights.Count == 0) return;
            // Gambar hanya saat Repaint - layout tak perlu.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;

            OptionsManager opts = MonoSingleton<OptionsManager>.Instance;
            // While the game is paused, no brackets are drawn over the pause menu.
            if (opts != null && opts.paused) return;

            CameraController cc = MonoSingleton<CameraController>.Instance;
            Camera cam = (cc != null && cc.cam != null) ? cc.cam : Camera.main;
            if (cam == null) return;

            // Logs the first active draw once per session, with camera and screen details.
            if (!_loggedGuiOnce)
            {
                _loggedGuiOnce = true;
                Plugin.Log?.LogInfo($"[UltraSlop] LidarHighlight.DrawOnGUI active: count={_activeHighlights.Count}, cam={cam.name}, screen={Screen.width}x{Screen.height}, lock={Cursor.lockState}");
            }

            Texture2D tex = GetWhiteTex();
            // The caller's GUI.color is saved and restored at the end, so the yellow tint does not
            // leak into later GUI drawing.
            Color tint = GUI.color;

            for (int i = 0; i < _activeHighlights.Count; i++)
            {
                LidarHighlight h = _activeHighlights[i];
                if (h == null || h._eid == null || h._eid.dead || !h._eid.gameObject.activeInHierarchy) continue;

                Bounds b = GetEnemyBounds(h);
                Rect r;
                if (!TryProjectBounds(cam, b, out r)) continue;

                float remaining = Mathf.Max(0f, h._duration - h._elapsed);
                // Example: 0.4 s left gives fade 0.5, so the fill alpha becomes 0.07 and the
                // bracket alpha 0.46. Above 0.8 s, fade stays at 1.
                float fade = remaining < 0.8f ? Mathf.Clamp01(remaining / 0.8f) : 1f;

                // Fill tipis
                GUI.color = new Color(1f, 0.88f, 0.12f, 0.14f * fade);
                GUI.DrawTexture(r, tex);

                // Corner L-bracket (warna kuning)
                GUI.color = new Color(1f, 0.92f, 0.15f, 0.92f * fade);
                // Example: a 100x40 rectangle gives 40 × 0.28 = 11.2 px. A 14x14 rectangle gives
                // 3.92, which is clamped up to 6.
                float cornerLen = Mathf.Clamp(Mathf.Min(r.width, r.height) * 0.28f, 6f, 18f);
                // Bracket line thickness in pixels. Each corner is two strips: one horizontal and
                // one vertical.
                float t = 2f;
                // TL
                GUI.DrawTexture(new Rect(r.x, r.y, cornerLen, t), tex);
                GUI.DrawTexture(new Rect(r.x, r.y, t, cornerLen), tex);
                // TR
                GUI.DrawTexture(new Rect(r.xMax - cornerLen, r.y, cornerLen, t), tex);
                GUI.DrawTexture(new Rect(r.xMax - t, r.y, t, cornerLen), tex);
                // BL
                GUI.DrawTexture(new Rect(r.x, r.yMax - t, cornerLen, t), tex);
                GUI.DrawTexture(new Rect(r.x, r.yMax - cornerLen, t, cornerLen), tex);
                // BR
                GUI.DrawTexture(new Rect(r.xMax - cornerLen, r.yMax - t, cornerLen, t), tex);
                GUI.DrawTexture(new Rect(r.xMax - t, r.yMax - cornerLen, t, cornerLen), tex);
            }

            GUI.color = tint;
        }

        /// <summary>
        /// Unions the world bounds of the cached renderers that are enabled and active. first marks
        /// that at least one was found. If none qualify, or the union is almost zero in size
        /// (squared size ≤ 0.01), it returns a fixed 1.2 × 2 × 1.2 box centred 1 m above the
        /// enemy's position.
        /// </summary>
        private static Bounds GetEnemyBounds(LidarHighlight h)
        {
            if (h._enemyRenderers != null)
            {
                bool first = false;
                Bounds total = default(Bounds);
                for (int i = 0; i < h._enemyRenderers.Length; i++)
                {
                    Renderer r = h._enemyRenderers[i];
                    if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                    if (!first) { total = r.bounds; first = true; }
                    else total.Encapsulate(r.bounds);
                }
                if (first && total.size.sqrMagnitude > 0.01f) return total;
            }
            // Fallback: bounds di world point 1m di atas origin EID
            return new Bounds(h._eid.transform.position + Vector3.up * 1f, new Vector3(1.2f, 2f, 1.2f));
        }

        /// <summary>
        /// Projects the eight box corners and takes their screen-space extent. Corners behind the
        /// camera are skipped, so a box that straddles the camera covers only its visible corners.
        /// Returns false when no corner is in front or the rectangle lies wholly off screen.
        /// </summary>
        private static bool TryProjectBounds(Camera cam, Bounds b, out Rect rect)
        {
            Vector3 c = b.center;
            Vector3 e = b.extents;
            Vector3[] corners = new Vector3[]
            {
                new Vector3(c.x - e.x, c.y - e.y, c.z - e.z),
                new Vector3(c.x + e.x, c.y - e.y, c.z - e.z),
                new Vector3(c.x - e.x, c.y + e.y, c.z - e.z),
                new Vector3(c.x + e.x, c.y + e.y, c.z - e.z),
                new Vector3(c.x - e.x, c.y - e.y, c.z + e.z),
                new Vector3(c.x + e.x, c.y - e.y, c.z + e.z),
                new Vector3(c.x - e.x, c.y + e.y, c.z + e.z),
                new Vector3(c.x + e.x, c.y + e.y, c.z + e.z)
            };

            float minX = float.MaxValue, minY = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue;
            bool any = false;
            for (int i = 0; i < 8; i++)
            {
                Vector3 vp = cam.WorldToViewportPoint(corners[i]);
                if (vp.z <= 0.05f) continue;             // di belakang kamera
                any = true;
                float px = vp.x * Screen.width;
                // Viewport y points up and GUI y points down, hence the flip. Example: vp.y 0.75
                // on a 1080-pixel screen gives py 270.
                float py = (1f - vp.y) * Screen.height;
                if (px < minX) minX = px;
                if (px > maxX) maxX = px;
                if (py < minY) minY = py;
                if (py > maxY) maxY = py;
            }
            if (!any) { rect = default(Rect); return false; }

            // Keeps very distant enemies at least 14 px in each direction so their brackets stay
            // visible.
            float width = Mathf.Max(14f, maxX - minX);
            float height = Mathf.Max(14f, maxY - minY);
            rect = new Rect(minX, minY, width, height);

            // Minimal intersect screen untuk kill OBB yang di luar, tetap
            // gambar partial supaya indikasi "musuh di sisi layar" tampak.
            return rect.xMax >= 0 && rect.x <= Screen.width && rect.yMax >= 0 && rect.y <= Screen.height;
        }
    }
}
