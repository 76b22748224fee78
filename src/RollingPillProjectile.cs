/*
 * A disc-shaped projectile that rolls along the ground, climbs steps, bounces off walls and
 * damages enemies it runs over. Spawn creates the object and sets its direction and stats. Awake
 * registers it in ActivePills and builds its mesh, trail and sounds, along with a cached texture
 * and material. Each unpaused frame, Update ages the pill, moves it one step using environment
 * raycasts, spins the model and checks for enemies. It is destroyed after 15 seconds or after more
 * than 20 wall bounces.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UltraSlop
{
    public class RollingPillProjectile : MonoBehaviour
    {
        /// <summary>
        /// Every live pill is in this list from Awake until OnDestroy, so other code can enumerate
        /// them without a scene search.
        /// </summary>
        public static readonly List<RollingPillProjectile> ActivePills = new List<RollingPillProjectile>();

        public float currentSpeed = 35f;
        public float damage = 2.375f;
        public float radius = 1.8f;
        public float thickness = 0.88f;
        /// <summary>
        /// Kept horizontal: Spawn flattens it and wall bounces zero its y, so slopes only tilt the
        /// projected movement direction computed each frame.
        /// </summary>
        public Vector3 rollDirection;

        private Transform visualPivot;
        private Transform meshTransform;
        private AudioSource audioSource;
        private AudioClip bounceClip;
        private AudioClip hitEnemyClip;
        private Mesh pillMesh;
        private Material trailMaterial;

        private float timeAlive = 0f;
        private const float MaxLifetime = 15f;
        private int bounceCount = 0;
        private const int MaxBounces = 20;

        /// <summary>
        /// Enemies hit since the last clear; together with hitCooldownTimer this limits each enemy
        /// to one hit per 0.25 second window.
        /// </summary>
        private readonly HashSet<EnemyIdentifier> hitCooldown = new HashSet<EnemyIdentifier>();
        private float hitCooldownTimer = 0f;

        /// <summary>
        /// Shared by all pills and built on first use, which is why OnDestroy frees only the
        /// per-instance mesh and trail material.
        /// </summary>
        private static Texture2D cachedPillTexture;
        private static Material cachedPillMaterial;

        public static void Spawn(Vector3 spawnPos, Vector3 forwardDir, float speed = 35f, float damage = 2.375f)
        {
            GameObject proj = new GameObject("RollingPill_Projectile");
            proj.transform.position = spawnPos;

            Vector3 flatForward = Vector3.ProjectOnPlane(forwardDir, Vector3.up).normalized;
            // A direction pointing straight up or down flattens to almost nothing, so world
            // forward is used instead.
            if (flatForward.sqrMagnitude < 0.01f) flatForward = Vector3.forward;

            proj.transform.forward = flatForward;

            // AddComponent runs Awake immediately, so the mesh and trail are built from the field
            // defaults before the assignments below. Radius set here affects only the movement and
            // hit checks, while speed and damage apply from the first Update.
            RollingPillProjectile comp = proj.AddComponent<RollingPillProjectile>();
            comp.rollDirection = flatForward;
            comp.currentSpeed = speed;
            comp.damage = damage;
            comp.radius = 1.8f;
            comp.thickness = 0.88f;
        }

        private void Awake()
        {
            ActivePills.Add(this);

            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.spatialBlend = 0.8f;
            audioSource.minDistance = 3f;
            audioSource.maxDistance = 45f;

            bounceClip = CleaningAudioHelper.GetOrCreateClip("click", 0.12f, 850f, false);
            hitEnemyClip = CleaningAudioHelper.GetOrCreateClip("splat", 0.15f, 400f, false);

            BuildPillVisual();
        }

        private void OnDestroy()
        {
            ActivePills.Remove(this);
            // The mesh and trail material are created per pill; the shared texture and pill
            // material stay alive for other pills.
            if (pillMesh != null) Destroy(pillMesh);
            if (trailMaterial != null) Destroy(trailMaterial);
        }

        // Parametric Pill Disc texture (disc face with seam, plus a cylindrical side strip)
        public static Texture2D CreatePillTexture()
        {
            if (cachedPillTexture != null) return cachedPillTexture;

            int size = 512;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;

            Color cCenter = new Color(0.25f, 0.80f, 0.95f, 1f);   // Bright crisp cyan center
            Color cHighlight = new Color(0.68f, 0.94f, 1f, 1f);   // Glossy top highlight
            Color cEdge = new Color(0.12f, 0.52f, 0.70f, 1f);     // Mid boundary outer edge
            Color cShadow = new Color(0.08f, 0.38f, 0.52f, 1f);   // Bottom shadow gradient
            Color cDeepShadow = new Color(0.04f, 0.28f, 0.42f, 1f); // Deep bottom boundary
            Color cWhitePanel = new Color(0.95f, 0.98f, 1f, 1f);  // Crisp inner impact panel seam

            // cx is 192 and cy is 256, so the disc of radius 175 spans columns 17 to 367 and
            // leaves the strip from column 390 free. The mesh UVs use 192/512 = 0.375 and 175/512
            // ≈ 0.3418 to land on this same circle.
            float cx = size * 0.5f - 64f;
            float cy = size * 0.5f;
            float disc_r = 175f;
            float rect_y = 512f - 122f; // 390f
            float rect_h = 510f - rect_y;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    Color pixelColor;

                    // Columns 390 to 511 hold the strip that the mesh's side wall samples. t runs
                    // from 0 at column 390 to 1 at column 510, so shade peaks at column 450, where
                    // the colour is pure cCenter, and falls to the 0.55 blend at both edges.
                    if (x >= rect_y) // Cylindrical shadow region
                    {
                        float t = (x - rect_y) / rect_h;
                        float shade = Mathf.Min(t, 1f - t) * 2f;
                        pixelColor = Color.Lerp(cEdge, cCenter, 0.55f + shade * 0.45f);
                    }
                    else // Elliptical Half-Pill Disc face region
                    {
                        float dx = x - cx;
                        float dy = y - cy;
                        float dist = Mathf.Sqrt(dx * dx + dy * dy);

                        // Pixels outside the disc take the edge colour, so bilinear sampling just
                        // past the rim blends into a matching tone.
                        if (dist > disc_r)
                        {
                            pixelColor = cEdge;
                        }
                        else
                        {
                            float normalizedDist = dist / disc_r;
                            pixelColor = Color.Lerp(cHighlight, cCenter, Mathf.SmoothStep(0f, 1f, normalizedDist));

                            // The outer 18% of the radius fades toward cShadow and reaches it
                            // fully at the rim.
                            if (normalizedDist > 0.82f)
                            {
                                float edgeBlend = (normalizedDist - 0.82f) / 0.18f;
                                pixelColor = Color.Lerp(pixelColor, cShadow, edgeBlend);
                            }

                            float absDx = Mathf.Abs(dx);
                            // A band 16 pixels wide through the disc centre, stopping at 88% of
                            // the radius, is darkened on its left half and lightened on its right.
                            // Each half fades back to the base colour 8 pixels from the centre
                            // line.
                            if (absDx < 8f && dist < disc_r * 0.88f)
                            {
                                float seamT = absDx / 8f;
                                if (dx < 0f)
                                    pixelColor = Color.Lerp(cDeepShadow, pixelColor, seamT);
                                else
                                    pixelColor = Color.Lerp(cWhitePanel, pixelColor, seamT);
                            }
                        }
                    }

                    tex.SetPixel(x, y, pixelColor);
                }
            }

            // Apply uploads the pixels set above; without it the SetPixel changes stay in the CPU
            // copy only.
            tex.Apply();
            cachedPillTexture = tex;
            return tex;
        }

        // PSX vertex-lit material
        public static Material GetPillMaterial(Shader fallbackShader = null)
        {
            // Once cached, later calls return the same material and ignore fallbackShader.
            if (cachedPillMaterial != null) return cachedPillMaterial;

            Shader psxShader = Shader.Find("psx/vertexlit/vertexlit-nocull");
            // Shader order: the no-cull PSX shader, then the culled PSX variant, then the caller's
            // shader, then Standard.
            if (psxShader == null)
            {
                Shader psxFallback = Shader.Find("psx/vertexlit/vertexlit");
                psxShader = psxFallback ?? fallbackShader ?? Shader.Find("Standard");
            }

            Texture2D tex = CreatePillTexture();

            cachedPillMaterial = new Material(psxShader);
            cachedPillMaterial.name = "M_RollingPill";
            cachedPillMaterial.mainTexture = tex;
            cachedPillMaterial.color = Color.white;

            cachedPillMaterial.SetTexture("_MainTex", tex);
            cachedPillMaterial.SetColor("_Color", Color.white);
            // Shaders without a _Cull property ignore these calls; the mesh's two-sided triangles
            // keep faces visible either way.
            cachedPillMaterial.SetInt("_Cull", 0); // Double-sided rendering
            cachedPillMaterial.SetFloat("_Cull", 0f);
            cachedPillMaterial.doubleSidedGI = true;

            return cachedPillMaterial;
        }

        private void BuildPillVisual()
        {
            GameObject pivot = new GameObject("RollPivot");
            // The spin goes on this child pivot, so the root's rotation is free to follow the
            // ground and roll direction each frame.
            pivot.transform.SetParent(transform, false);
            visualPivot = pivot.transform;

            GameObject modelObj = new GameObject("PillModel");
            modelObj.transform.SetParent(visualPivot, false);
            meshTransform = modelObj.transform;

            MeshFilter mf = modelObj.AddComponent<MeshFilter>();
            pillMesh = CreatePillMesh(radius, thickness);
            mf.sharedMesh = pillMesh;

            MeshRenderer mr = modelObj.AddComponent<MeshRenderer>();
            mr.sharedMaterial = GetPillMaterial();

            // The trail sits on the root, so it follows the pill's position and not the spinning
            // model.
            TrailRenderer trail = gameObject.AddComponent<TrailRenderer>();
            trail.time = 0.45f;
            trail.startWidth = radius * 1.3f;
            trail.endWidth = 0.05f;
            trail.startColor = new Color(0.2f, 0.85f, 1f, 0.55f);
            trail.endColor = new Color(0.1f, 0.5f, 1f, 0f);
            // Shader.Find returns null for a missing shader, so ?? falls back to Standard.
            trailMaterial = new Material(Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Standard"));
            trail.material = trailMaterial;
        }

        // Structured parametric cylindrical Half-Pill mesh generator
        public static Mesh CreatePillMesh(float r, float h)
        {
            // The disc's axle is local x: the faces sit near x = ±h/2 and every ring lies in the
            // y-z plane, which matches the pivot spinning about its right axis.
            int segments = 32;
            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> tris = new List<int>();

            // Each quad and triangle is emitted in both windings, so every face shows from both
            // sides whatever culling the shader does; the index count is twice that of a one-sided
            // mesh.
            void AddQuad(int v1, int v2, int v3, int v4)
            {
                tris.Add(v1); tris.Add(v2); tris.Add(v3);
                tris.Add(v1); tris.Add(v3); tris.Add(v4);
                tris.Add(v1); tris.Add(v3); tris.Add(v2);
                tris.Add(v1); tris.Add(v4); tris.Add(v3);
            }

            void AddTri(int v1, int v2, int v3)
            {
                tris.Add(v1); tris.Add(v2); tris.Add(v3);
                tris.Add(v1); tris.Add(v3); tris.Add(v2);
            }

            float halfH = h * 0.5f;
            // Bevel depth, capped by both radius and thickness. For r 1.8 and h 0.88: innerR =
            // min(0.27, 0.22) = 0.22, flatR = 1.58 and halfH = 0.44.
            float innerR = Mathf.Min(r * 0.15f, h * 0.25f);
            float flatR = r - innerR;

            // These are texture coordinates in pixels over 512. u_center and faceUScale are
            // 192/512 and 175/512, which place the faces on the painted disc. The cylinder values
            // 405/512 and 500/512 fall inside the strip that starts at column 390.
            float u_center = 0.375f;
            float v_center = 0.5f;
            float faceUScale = 0.34179688f;
            float cylinderBackU = 0.7910156f;
            float cylinderU = 0.9765625f;

            int idxFrontCenter = verts.Count;
            // The centre vertex stands out 0.35 innerR past the flat face, about 0.077 at default
            // size, which gives the face a slight dome.
            verts.Add(new Vector3(halfH + innerR * 0.35f, 0f, 0f));
            uv.Add(new Vector2(u_center, v_center));

            int idxFrontFlat = verts.Count;
            for (int i = 0; i < segments; i++)
            {
                float angle = ((float)i / segments) * Mathf.PI * 2f;
                float cy = Mathf.Cos(angle) * flatR;
                float cz = Mathf.Sin(angle) * flatR;
                verts.Add(new Vector3(halfH, cy, cz));
                // UVs are scaled by r, not flatR, so the outer ring maps to the disc rim and this
                // flat ring to about 1.58/1.8 ≈ 88% of it at default size. That is the radius
                // where the painted seam stops.
                uv.Add(new Vector2(u_center + (cz / r) * faceUScale, v_center + (cy / r) * faceUScale));
            }

            for (int i = 0; i < segments; i++)
            {
                int next = (i + 1) % segments;
                AddTri(idxFrontCenter, idxFrontFlat + i, idxFrontFlat + next);
            }

            // This ring is set back by innerR toward the middle, so the quads joining it to the
            // flat ring form the bevel.
            int idxFrontOuter = verts.Count;
            for (int i = 0; i < segments; i++)
            {
                float angle = ((float)i / segments) * Mathf.PI * 2f;
                float cy = Mathf.Cos(angle) * r;
                float cz = Mathf.Sin(angle) * r;
                verts.Add(new Vector3(halfH - innerR, cy, cz));
                uv.Add(new Vector2(u_center + (cz / r) * faceUScale, v_center + (cy / r) * faceUScale));
            }

            for (int i = 0; i < segments; i++)
            {
                int next = (i + 1) % segments;
                AddQuad(idxFrontFlat + i, idxFrontOuter + i, idxFrontOuter + next, idxFrontFlat + next);
            }

            int idxCylinder = verts.Count;
            // Runs to segments inclusive: the first and last pairs share a position but carry v 0
            // and v 1. The seam therefore gets its own vertices, and the last quad does not sample
            // the strip backwards.
            for (int i = 0; i <= segments; i++)
            {
                float angle = ((float)i / segments) * Mathf.PI * 2f;
                float cy = Mathf.Cos(angle) * r;
                float cz = Mathf.Sin(angle) * r;
                float v = (float)i / segments;

                verts.Add(new Vector3(halfH - innerR, cy, cz));
                uv.Add(new Vector2(cylinderU, v));

                verts.Add(new Vector3(-halfH + innerR, cy, cz));
                uv.Add(new Vector2(cylinderBackU, v));
            }

            for (int i = 0; i < segments; i++)
            {
                // Vertices were added in front/back pairs, so even offsets are on the front ring
                // and odd offsets on the back ring.
                int idxTop = idxCylinder + i * 2;
                int idxBottom = idxTop + 1;
                int idxNextTop = idxCylinder + (i + 1) * 2;
                int idxNextBottom = idxNextTop + 1;

                AddQuad(idxTop, idxBottom, idxNextBottom, idxNextTop);
            }

            int idxBackOuter = verts.Count;
            for (int i = 0; i < segments; i++)
            {
                float angle = ((float)i / segments) * Mathf.PI * 2f;
                float cy = Mathf.Cos(angle) * r;
                float cz = Mathf.Sin(angle) * r;
                verts.Add(new Vector3(-halfH + innerR, cy, cz));
                // u is mirrored on the back face so the painted disc is not reversed when seen
                // from that side.
                uv.Add(new Vector2(u_center - (cz / r) * faceUScale, v_center + (cy / r) * faceUScale));
            }

            int idxBackFlat = verts.Count;
            for (int i = 0; i < segments; i++)
            {
                float angle = ((float)i / segments) * Mathf.PI * 2f;
                float cy = Mathf.Cos(angle) * flatR;
                float cz = Mathf.Sin(angle) * flatR;
                verts.Add(new Vector3(-halfH, cy, cz));
                uv.Add(new Vector2(u_center - (cz / r) * faceUScale, v_center + (cy / r) * faceUScale));
            }

            for (int i = 0; i < segments; i++)
            {
                int next = (i + 1) % segments;
                AddQuad(idxBackOuter + i, idxBackFlat + i, idxBackFlat + next, idxBackOuter + next);
            }

            int idxBackCenter = verts.Count;
            verts.Add(new Vector3(-halfH - innerR * 0.35f, 0f, 0f));
            uv.Add(new Vector2(u_center, v_center));

            for (int i = 0; i < segments; i++)
            {
                int next = (i + 1) % segments;
                AddTri(idxBackCenter, idxBackFlat + next, idxBackFlat + i);
            }

            // At 32 segments the mesh has 196 vertices and 512 triangles, half of them
            // reverse-wound copies.
            Mesh mesh = new Mesh();
            mesh.name = "PillDiscMesh";
            mesh.vertices = verts.ToArray();
            mesh.uv = uv.ToArray();
            mesh.triangles = tris.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            return mesh;
        }

        private void Update()
        {
            // While the game is paused or frozen nothing advances, including lifetime and the hit
            // cooldown.
            if (MonoSingleton<OptionsManager>.Instance != null)
            {
                if (MonoSingleton<OptionsManager>.Instance.paused || MonoSingleton<OptionsManager>.Instance.frozen)
                    return;
            }

            float dt = Time.deltaTime;
            timeAlive += dt;

            // Because the check is bounceCount > MaxBounces, 20 bounces are allowed and the pill
            // is removed on the frame after the 21st.
            if (timeAlive > MaxLifetime || bounceCount > MaxBounces)
            {
                Destroy(gameObject);
                return;
            }

            hitCooldownTimer += dt;
            // All entries are cleared at once, so an enemy hit late in one window can be hit again
            // early in the next.
            if (hitCooldownTimer > 0.25f)
            {
                hitCooldown.Clear();
                hitCooldownTimer = 0f;
            }

            SimulateRoll(dt);

            if (visualPivot != null)
            {
                // Angular speed for rolling without slipping is v / r in radians per second: 35 /
                // 1.8 ≈ 19.4, or about 1114 degrees per second.
                float rollAngle = currentSpeed / radius * Mathf.Rad2Deg;
                visualPivot.Rotate(Vector3.right, rollAngle * dt, Space.Self);
            }

            CheckEnemyCollisions();
        }

        private void SimulateRoll(float dt)
        {
            float stepDist = currentSpeed * dt;
            // Every cast here uses environment layers only; enemies are found separately in
            // CheckEnemyCollisions.
            int mask = (int)LayerMaskDefaults.Get(LMD.Environment);

            Vector3 currentPos = transform.position;
            Vector3 groundNormal = Vector3.up;

            // At default size, a sphere of radius 1.35 sweeps down 4.3 units from 1 unit above the
            // centre. The centre then eases toward one radius above the hit point at 35 units per
            // second instead of snapping there.
            if (Physics.SphereCast(currentPos + Vector3.up * 1.0f, radius * 0.75f, Vector3.down, out RaycastHit groundHit, radius + 2.5f, mask))
            {
                groundNormal = groundHit.normal;
                float targetY = groundHit.point.y + radius;
                currentPos.y = Mathf.MoveTowards(currentPos.y, targetY, 35f * dt);
            }
            else
            {
                // With no ground in range, the pill sinks at a steady 15 units per second rather
                // than accelerating.
                currentPos += Vector3.down * 15f * dt;
            }

            // Projecting onto the ground plane makes motion follow the slope; if the projection
            // collapses, the flat direction is kept.
            Vector3 projDir = Vector3.ProjectOnPlane(rollDirection, groundNormal).normalized;
            if (projDir.sqrMagnitude < 0.01f) projDir = rollDirection;

            transform.rotation = Quaternion.LookRotation(projDir, groundNormal);

            // Two probe rays look ahead. The lower one starts 1.5 units below the centre along the
            // ground normal, near the contact point, and the upper one starts 1.2 above that. A
            // hit on the lower ray alone means a step low enough to climb, hits on both mean a
            // wall, and no hits mean open ground.
            Vector3 lowerCenter = currentPos - groundNormal * (radius - 0.3f);
            Vector3 upperCenter = lowerCenter + groundNormal * 1.2f;

            bool lowerBlocked = Physics.Raycast(lowerCenter, projDir, out RaycastHit lowerHit, stepDist + 1.2f, mask);
            bool upperBlocked = Physics.Raycast(upperCenter, projDir, out RaycastHit upperHit, stepDist + 1.2f, mask);

            if (lowerBlocked && !upperBlocked)
            {
                // Casts down 3 units from 2 units above a point 0.6 radius past the obstacle face,
                // to find the step top and ease up onto it. If nothing is found, the pill still
                // moves forward this frame.
                if (Physics.Raycast(lowerHit.point + projDir * (radius * 0.6f) + groundNormal * 2.0f, -groundNormal, out RaycastHit stepHit, 3f, mask))
                {
                    float stepTargetY = stepHit.point.y + radius;
                    currentPos.y = Mathf.MoveTowards(currentPos.y, stepTargetY, 35f * dt);
                }

                currentPos += projDir * stepDist;
            }
            else if (lowerBlocked && upperBlocked)
            {
                Vector3 wallNormal = lowerHit.normal;

                // For example, moving along (0,0,1) into a wall with normal (0,0,-1) reflects to
                // (0,0,-1). y is zeroed to keep rollDirection horizontal, and if a sloped normal
                // leaves too little horizontal part, the direction is simply reversed.
                Vector3 reflected = Vector3.Reflect(rollDirection, wallNormal);
                reflected.y = 0f;

                if (reflected.sqrMagnitude > 0.05f)
                {
                    rollDirection = reflected.normalized;
                }
                else
                {
                    rollDirection = -rollDirection;
                }

                bounceCount++;
                PlayBounceSound();

                // Pushes the pill 0.4 units off the wall so next frame's rays do not start
                // blocked; no forward step is taken on a bounce frame.
                currentPos += wallNormal * 0.4f;
            }
            else
            {
                currentPos += projDir * stepDist;
            }

            transform.position = currentPos;
        }

        private void CheckEnemyCollisions()
        {
            // Overlaps every layer with radius 2.4 at default size, 0.6 wider than the disc;
            // trigger colliders are skipped, so only solid colliders count.
            Collider[] cols = Physics.OverlapSphere(transform.position, radius + 0.6f);
            foreach (Collider c in cols)
            {
                if (c == null) continue;
                if (c.isTrigger) continue;

                // An enemy with several colliders in range takes one hit per window, because the
                // first collider adds it to hitCooldown.
                EnemyIdentifier eid = c.GetComponentInParent<EnemyIdentifier>() ?? c.GetComponent<EnemyIdentifier>();
                if (eid != null && !eid.dead && !hitCooldown.Contains(eid))
                {
                    hitCooldown.Add(eid);

                    // Knockback along the roll direction with some upward lift; damage is the
                    // pill's own value, and the pill object is passed as the source.
                    Vector3 hitVelocity = rollDirection * 28f + Vector3.up * 8f;
                    GameObject hitObj = (c.gameObject != null) ? c.gameObject : eid.gameObject;
                    eid.DeliverDamage(hitObj, hitVelocity, transform.position, damage, false, 0f, gameObject, false, false);

                    PlayHitSound();

                    if (MonoSingleton<StyleHUD>.Instance != null)
                    {
                        // Every hit, not only kills, adds 150 style points credited to that enemy.
                        MonoSingleton<StyleHUD>.Instance.AddPoints(150, "<color=cyan>GIANT RUN OVER</color>", null, eid, -1, "", "");
                    }
                }
            }
        }

        private void PlayBounceSound()
        {
            if (audioSource != null && bounceClip != null)
            {
                // Pitch is randomized on the shared source before each one-shot, so repeated
                // bounces do not sound identical.
                audioSource.pitch = Random.Range(0.85f, 1.25f);
                audioSource.PlayOneShot(bounceClip, 0.8f);
            }
        }

        private void PlayHitSound()
        {
            if (audioSource != null && hitEnemyClip != null)
            {
                audioSource.pitch = Random.Range(0.9f, 1.15f);
                audioSource.PlayOneShot(hitEnemyClip, 0.9f);
            }
        }
    }
}
