/*
 * Builds four first-person items (joint, vodka bottle, mushroom and pill) under a GunControl, and
 * generates their meshes and textures in code. Each GetOrInstantiate method first returns an
 * object that already carries the matching controller. Otherwise it clones a weapon chosen by
 * FindCleanVanillaTemplate, strips and hides what it showed, resets and deactivates it, and then
 * builds the new visual and attaches the controller, a WeaponIdentifier and a WeaponIcon
 * descriptor. The bottle, stalk and cap meshes and the bottle and mushroom textures are kept in
 * static fields after first creation and shared, while materials are new on each build.
 * ApplyViewmodelTransforms pushes config values into every live controller and reports the current
 * item's numbers on the HUD.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace UltraSlop
{
    /// <summary>
    /// Stateless apart from the static caches below. Every method runs on whatever thread calls it
    /// and touches Unity objects directly, so callers must stay on Unity's main thread like any
    /// other scene code.
    /// </summary>
    public static class HippieWeaponFactory
    {
        /// <summary>
        /// Filled lazily by GetVodkaBottleAtlasTexture. Every bottle material made by
        /// CreateVodkaBottleModel and GetVodkaMaterials points at this one texture, so editing its
        /// pixels changes all bottles at once.
        /// </summary>
        private static Texture2D cachedVodkaAtlas;
        /// <summary>
        /// Set by the first CreateUnifiedVodkaBottleMesh call and handed out as a sharedMesh. A
        /// later call returns this object even if a different segments value is passed.
        /// </summary>
        private static Mesh cachedVodkaMesh;
        /// <summary>
        /// Set by the first CreateMushroomCapMesh call. Later calls ignore their segments and rings
        /// arguments and return this mesh.
        /// </summary>
        private static Mesh cachedMushroomCapMesh;
        /// <summary>
        /// Set by the first CreateMushroomStalkMesh call and reused by every mushroom model after
        /// that, whatever segments value is passed later.
        /// </summary>
        private static Mesh cachedMushroomStalkMesh;
        /// <summary>
        /// Lazily created by GetMushroomCapTexture and shared by every cap material.
        /// </summary>
        private static Texture2D cachedMushroomCapTex;
        /// <summary>
        /// Lazily created by GetMushroomStalkTexture and shared by every stalk material.
        /// </summary>
        private static Texture2D cachedMushroomStalkTex;

        /// <summary>
        /// Returns the single joint item under gc, building it on first use. The result comes back
        /// inactive, and a null gc gives null. When no usable template exists, the item is a bare
        /// GameObject, so it has only the components added here.
        /// </summary>
        public static GameObject GetOrInstantiateJoint(GunControl gc)
        {
            if (gc == null) return null;

            // Проверяем, не создан ли уже контроллер
            JointWeaponController[] existing = gc.GetComponentsInChildren<JointWeaponController>(true);
            // GetComponentsInChildren with true also finds inactive objects, so a joint built
            // earlier and currently hidden is found and reused instead of being duplicated. The
            // first non-null match wins.
            foreach (var kvp in existing)
            {
                if (kvp != null && kvp.gameObject != null)
                {
                    return kvp.gameObject;
                }
            }

            // A null template is a normal case (empty GunControl or only modded items). The else
            // branch then builds an empty object instead of a clone.
            GameObject template = FindCleanVanillaTemplate(gc);
            GameObject newWeaponObj;
            Shader weaponShader = null;

            if (template != null)
            {
                // The shader is taken from the first renderer in the template, inactive ones
                // included. SetupJointVisual only uses it as the third fallback after the two psx
                // shaders.
                Renderer tr = template.GetComponentInChildren<Renderer>(true);
                if (tr != null && tr.sharedMaterial != null) weaponShader = tr.sharedMaterial.shader;

                // The clone's transform is overwritten a few lines below, so where Instantiate
                // places it does not matter.
                newWeaponObj = UnityEngine.Object.Instantiate(template, gc.transform);
                // Enumerating a Transform visits only direct children. So only top-level parts
                // whose lowercase name starts with one of these prefixes are removed. Destroy is
                // deferred to the end of the frame, so these children still exist, and are still
                // hidden, during the rest of this method.
                foreach (Transform child in newWeaponObj.transform)
                {
                    if (child == null) continue;
                    string cn = child.name.ToLower();
                    if (cn.StartsWith("joint_") || cn.StartsWith("pill_") || cn.StartsWith("cleaner_"))
                        UnityEngine.Object.Destroy(child.gameObject);
                }
                // Only components on the clone's root are checked, and they are disabled rather
                // than removed, so their data stays on the object.
                foreach (MonoBehaviour mb in newWeaponObj.GetComponents<MonoBehaviour>())
                {
                    if (mb is Revolver || mb is Shotgun || mb is Nailgun || mb is Railcannon || mb is RocketLauncher)
                        mb.enabled = false;
                }
                // Hiding has to happen before SetupJointVisual adds its renderers, light and
                // particle systems. If these loops ran afterwards they would switch off the new
                // joint as well.
                foreach (Renderer r in newWeaponObj.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                foreach (Light l in newWeaponObj.GetComponentsInChildren<Light>(true)) l.enabled = false;
                // Stop alone would leave a looping system able to restart when the object is
                // reactivated. Deactivating its GameObject keeps it dormant.
                foreach (ParticleSystem p in newWeaponObj.GetComponentsInChildren<ParticleSystem>(true)) { p.Stop(); p.gameObject.SetActive(false); }
                // Canvas, CanvasRenderer and Graphic objects are deactivated as well as disabled,
                // so no UI from the source weapon shows up on the new item.
                foreach (Canvas c in newWeaponObj.GetComponentsInChildren<Canvas>(true)) { c.enabled = false; c.gameObject.SetActive(false); }
                foreach (CanvasRenderer cr in newWeaponObj.GetComponentsInChildren<CanvasRenderer>(true)) cr.gameObject.SetActive(false);
                foreach (Graphic g in newWeaponObj.GetComponentsInChildren<Graphic>(true)) { g.enabled = false; g.gameObject.SetActive(false); }
            }
            else
            {
                // Without a template the item has no components from an existing weapon.
                // Everything it needs comes from SetupJointVisual and the WeaponIdentifier and
                // WeaponIcon additions below.
                newWeaponObj = new GameObject("Joint Weapon");
                newWeaponObj.transform.SetParent(gc.transform, false);
            }

            // A clone otherwise carries the template's name with Unity's "(Clone)" suffix. The
            // fixed name keeps both branches identical from here on.
            newWeaponObj.name = "Joint Weapon";
            // Zeroed so the joint's own placement comes only from Joint_Root's config-driven
            // transform inside SetupJointVisual.
            newWeaponObj.transform.localPosition = Vector3.zero;
            newWeaponObj.transform.localRotation = Quaternion.identity;
            newWeaponObj.transform.localScale = Vector3.one;

            // Layer 0 is Unity's Default layer. The whole cloned hierarchy is moved there before
            // the visual is added, and SetupJointVisual repeats this for the new subtree.
            SetLayerRecursively(newWeaponObj, 0);
            // Deactivating before SetupJointVisual means JointWeaponController and the playOnAwake
            // smoke do not wake up yet. The controller's fields are filled in before it first
            // runs, which happens when the caller activates the object.
            newWeaponObj.SetActive(false);

            SetupJointVisual(newWeaponObj, weaponShader);

            // Reuses a WeaponIdentifier copied from the template, or adds one to a bare object,
            // then sets its delay to zero.
            WeaponIdentifier wid = newWeaponObj.GetComponent<WeaponIdentifier>() ?? newWeaponObj.AddComponent<WeaponIdentifier>();
            wid.delay = 0f;

            WeaponIcon wicon = newWeaponObj.GetComponent<WeaponIcon>() ?? newWeaponObj.AddComponent<WeaponIcon>();
            // If creating the descriptor or either icon throws, the exception is swallowed. The
            // item is still returned, but its WeaponIcon may have no descriptor.
            try
            {
                // A new ScriptableObject is created on every build. Building a second joint after
                // destroying the first gives a second descriptor, not a shared one.
                WeaponDescriptor descriptor = ScriptableObject.CreateInstance<WeaponDescriptor>();
                descriptor.weaponName = "Joint";
                descriptor.icon = JointIconHelper.GetJointIcon();
                descriptor.glowIcon = JointIconHelper.GetJointGlowIcon();
                descriptor.variationColor = WeaponVariant.GreenVariant; 
                wicon.weaponDescriptor = descriptor;
            }
            catch { }

            return newWeaponObj;
        }

        /// <summary>
        /// Builds the joint from primitive meshes under Joint_Root, adds a glowing tip with a light
        /// and idle smoke, adds a separate exhale emitter on the weapon root, and wires all of them
        /// into a new JointWeaponController.
        /// </summary>
        private static void SetupJointVisual(GameObject weaponObj, Shader shader)
        {
            // Tries the no-cull psx vertex-lit shader first, then the culled one, then the
            // template's shader, and finally Standard. Only the first non-null result is used for
            // all four part materials.
            Shader fpsShader = Shader.Find("psx/vertexlit/vertexlit-nocull") ?? Shader.Find("psx/vertexlit/vertexlit") ?? shader ?? Shader.Find("Standard");

            // Joint_Root carries the whole config-driven transform. The part offsets below are in
            // its local units and scale with it.
            GameObject jointRoot = new GameObject("Joint_Root");
            jointRoot.transform.SetParent(weaponObj.transform, false);
            
            // Each value falls back to its default when the config entry does not exist. With all
            // defaults the root sits at (0.292, -0.200, 0.291), rotated (70, -50.4, -106.1) and
            // scaled 1.23.
            float posX = PluginConfig.JointPosX != null ? PluginConfig.JointPosX.value : 0.292f;
            float posY = PluginConfig.JointPosY != null ? PluginConfig.JointPosY.value : -0.200f;
            float posZ = PluginConfig.JointPosZ != null ? PluginConfig.JointPosZ.value : 0.291f;
            float rotX = PluginConfig.JointRotX != null ? PluginConfig.JointRotX.value : 70.0f;
            float rotY = PluginConfig.JointRotY != null ? PluginConfig.JointRotY.value : -50.4f;
            float rotZ = PluginConfig.JointRotZ != null ? PluginConfig.JointRotZ.value : -106.1f;
            float scale = PluginConfig.JointScale != null ? PluginConfig.JointScale.value : 1.23f;

            jointRoot.transform.localPosition = new Vector3(posX, posY, posZ);
            jointRoot.transform.localRotation = Quaternion.Euler(rotX, rotY, rotZ);
            // The scale is uniform, so the cylinder proportions below stay as written.
            jointRoot.transform.localScale = Vector3.one * scale;

            // Colour-only materials. Each part gets its own instance, and none of them is cached.
            Material mFilter = new Material(fpsShader) { color = new Color(0.72f, 0.52f, 0.32f) };
            Material mPaper = new Material(fpsShader) { color = new Color(0.94f, 0.92f, 0.86f) };
            Material mAsh = new Material(fpsShader) { color = new Color(0.18f, 0.18f, 0.18f) };
            Material mCherry = new Material(fpsShader) { color = new Color(1.0f, 0.38f, 0.05f) };

            // The HDR emission colour has channels above 1 and is written only when the chosen
            // shader exposes _EmissionColor. The psx shaders may not, and then the cherry relies
            // on its base colour and the point light.
            if (mCherry.HasProperty("_EmissionColor"))
            {
                mCherry.SetColor("_EmissionColor", new Color(2.5f, 0.7f, 0.1f));
                mCherry.EnableKeyword("_EMISSION");
            }

            // Every part uses MakeAlwaysOnTop, which turns off culling. That matches the
            // double-sided meshes, so both faces of each part can draw.
            MakeAlwaysOnTop(mFilter);
            MakeAlwaysOnTop(mPaper);
            MakeAlwaysOnTop(mAsh);
            MakeAlwaysOnTop(mCherry);

            // Parts are stacked along local Y. The filter is 0.045 tall and centred at 0.015, so
            // it spans -0.0075 to 0.0375. Its radius of 0.014 sits inside the paper's 0.015 where
            // the two overlap.
            GameObject filter = new GameObject("Joint_Filter");
            filter.transform.SetParent(jointRoot.transform, false);
            filter.transform.localPosition = new Vector3(0f, 0.015f, 0f);
            filter.AddComponent<MeshFilter>().sharedMesh = CreateDoubleSidedCylinderMesh(0.014f, 0.045f);
            filter.AddComponent<MeshRenderer>().sharedMaterial = mFilter;

            // The paper is centred at 0.075 and 0.11 tall, so it spans 0.02 to 0.13 and meets the
            // ash exactly at 0.13.
            GameObject paper = new GameObject("Joint_Paper");
            paper.transform.SetParent(jointRoot.transform, false);
            paper.transform.localPosition = new Vector3(0f, 0.075f, 0f);
            paper.AddComponent<MeshFilter>().sharedMesh = CreateDoubleSidedCylinderMesh(0.015f, 0.11f);
            paper.AddComponent<MeshRenderer>().sharedMaterial = mPaper;

            // The ash spans 0.13 to 0.146. Its radius of 0.0145 is slightly under the paper's,
            // which gives a small step at the burnt end.
            GameObject ashTip = new GameObject("Joint_Ash");
            ashTip.transform.SetParent(jointRoot.transform, false);
            ashTip.transform.localPosition = new Vector3(0f, 0.138f, 0f);
            ashTip.AddComponent<MeshFilter>().sharedMesh = CreateDoubleSidedCylinderMesh(0.0145f, 0.016f);
            ashTip.AddComponent<MeshRenderer>().sharedMaterial = mAsh;

            // The cherry sphere of radius 0.014 is centred at 0.148, so it spans 0.134 to 0.162.
            // It covers the top of the ash band and caps the joint.
            GameObject cherry = new GameObject("Joint_Cherry");
            cherry.transform.SetParent(jointRoot.transform, false);
            cherry.transform.localPosition = new Vector3(0f, 0.148f, 0f);
            cherry.AddComponent<MeshFilter>().sharedMesh = CreateDoubleSidedSphereMesh(0.014f, 10, 14);
            cherry.AddComponent<MeshRenderer>().sharedMaterial = mCherry;

            // A weak short-range point light on the cherry. The controller receives it as
            // cherryLight and can change it while the item is in use.
            Light cherryLight = cherry.AddComponent<Light>();
            cherryLight.type = LightType.Point;
            cherryLight.color = new Color(1.0f, 0.45f, 0.12f);
            cherryLight.range = 1.2f;
            cherryLight.intensity = 0.65f;

            // The idle smoke is a child of the cherry, so it follows the tip through any config
            // change to Joint_Root.
            GameObject smokeGo = new GameObject("TipSmoke");
            smokeGo.transform.SetParent(cherry.transform, false);
            smokeGo.transform.localPosition = Vector3.zero;
            ParticleSystem ps = smokeGo.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.playOnAwake = true;
            main.loop = true;
            main.startLifetime = 1.0f;
            main.startSpeed = 0.2f;
            main.startSize = 0.035f;
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.85f, 0.9f, 0.82f, 0.35f));
            // World simulation space leaves emitted puffs behind as the view moves, so the smoke
            // trails instead of sticking to the tip.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 40;

            var em = ps.emission;
            // At 6 per second with a 1-second lifetime, about six particles are alive at once,
            // well under the cap of 40.
            em.rateOverTime = 6f;

            var shape = ps.shape;
            // Spawning in a sphere of radius 0.008 keeps emission within the 0.014-radius cherry.
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.008f;

            // The renderer is created together with AddComponent<ParticleSystem>. The null check
            // only guards material assignment, and this material is also drawn on top of the
            // scene.
            ParticleSystemRenderer psr = smokeGo.GetComponent<ParticleSystemRenderer>();
            if (psr != null)
            {
                Material psMat = new Material(Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Standard"));
                MakeAlwaysOnTop(psMat);
                psr.material = psMat;
            }

            // Parented to the weapon root rather than Joint_Root, so the exhale position, 0.35
            // forward and 0.05 up, does not move with the joint's config transform or scale.
            GameObject smokeExhale = new GameObject("ExhaleCloud");
            smokeExhale.transform.SetParent(weaponObj.transform, false);
            smokeExhale.transform.localPosition = new Vector3(0f, 0.05f, 0.35f);
            ParticleSystem psExhale = smokeExhale.AddComponent<ParticleSystem>();
            var mainEx = psExhale.main;
            // This system never starts by itself: it is not set to play on awake and it does not
            // loop.
            mainEx.playOnAwake = false;
            mainEx.loop = false;
            mainEx.startLifetime = 1.5f;
            mainEx.startSpeed = 4.5f;
            mainEx.startSize = 0.45f;
            mainEx.startColor = new ParticleSystem.MinMaxGradient(new Color(0.75f, 0.95f, 0.72f, 0.5f));
            mainEx.simulationSpace = ParticleSystemSimulationSpace.World;
            mainEx.maxParticles = 60;

            var emEx = psExhale.emission;
            // With the emission module disabled, neither the rate nor the stored burst of 20
            // particles emits anything. Particles appear only if the module is switched on again
            // or ParticleSystem.Emit is called on this system.
            emEx.enabled = false;
            emEx.SetBursts(new ParticleSystem.Burst[] { new ParticleSystem.Burst(0f, 20) });

            var shapeEx = psExhale.shape;
            // A 20-degree cone with a 0.06 base radius. Combined with startSpeed 4.5, this spreads
            // the puff forward from its spawn point.
            shapeEx.shapeType = ParticleSystemShapeType.Cone;
            shapeEx.angle = 20f;
            shapeEx.radius = 0.06f;

            ParticleSystemRenderer psrEx = smokeExhale.GetComponent<ParticleSystemRenderer>();
            if (psrEx != null)
            {
                Material psExMat = new Material(Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Standard"));
                MakeAlwaysOnTop(psExMat);
                psrEx.material = psExMat;
            }

            // The controller is added last, after every reference it receives exists, and while
            // the weapon object is still inactive.
            JointWeaponController jwCtrl = weaponObj.AddComponent<JointWeaponController>();
            jwCtrl.jointVisual = jointRoot;
            jwCtrl.cherryLight = cherryLight;
            jwCtrl.tipSmoke = ps;
            jwCtrl.exhaleCloud = psExhale;

            // Repeated for Joint_Root because the new subtree was created after the earlier
            // SetLayerRecursively on the weapon object.
            SetLayerRecursively(jointRoot, 0);
        }

        /// <summary>
        /// Same flow as GetOrInstantiateJoint: reuse an existing VodkaWeaponController's object, or
        /// clone or create, hide, reset, deactivate, build the bottle and attach the descriptor.
        /// The two differences are the extra vodka_ prefix in the child strip and the red variant
        /// colour.
        /// </summary>
        public static GameObject GetOrInstantiateVodka(GunControl gc)
        {
            if (gc == null) return null;

            // Searching with inactive objects included keeps a single bottle per GunControl across
            // repeated calls.
            VodkaWeaponController[] existing = gc.GetComponentsInChildren<VodkaWeaponController>(true);
            foreach (var kvp in existing)
            {
                if (kvp != null && kvp.gameObject != null)
                {
                    return kvp.gameObject;
                }
            }

            // The template never carries a VodkaWeaponController, because IsCleanVanillaWeapon
            // rejects such objects. The template can still hold leftover child parts, which the
            // prefix strip below removes.
            GameObject template = FindCleanVanillaTemplate(gc);
            GameObject newWeaponObj;
            Shader weaponShader = null;

            if (template != null)
            {
                // The template's shader is passed through to CreateVodkaBottleModel, where a
                // non-null shader replaces the psx fallback chain entirely.
                Renderer tr = template.GetComponentInChildren<Renderer>(true);
                if (tr != null && tr.sharedMaterial != null) weaponShader = tr.sharedMaterial.shader;

                newWeaponObj = UnityEngine.Object.Instantiate(template, gc.transform);
                foreach (Transform child in newWeaponObj.transform)
                {
                    if (child == null) continue;
                    string cn = child.name.ToLower();
                    // Compared with the joint path, vodka_ is added to the prefixes. Top-level
                    // children named like a previous bottle root are therefore removed.
                    if (cn.StartsWith("joint_") || cn.StartsWith("pill_") || cn.StartsWith("cleaner_") || cn.StartsWith("vodka_"))
                        UnityEngine.Object.Destroy(child.gameObject);
                }
                foreach (MonoBehaviour mb in newWeaponObj.GetComponents<MonoBehaviour>())
                {
                    if (mb is Revolver || mb is Shotgun || mb is Nailgun || mb is Railcannon || mb is RocketLauncher)
                        mb.enabled = false;
                }
                // Everything already in the clone is hidden before SetupVodkaVisual adds the
                // bottle, so only the new renderer stays enabled.
                foreach (Renderer r in newWeaponObj.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                foreach (Light l in newWeaponObj.GetComponentsInChildren<Light>(true)) l.enabled = false;
                foreach (ParticleSystem p in newWeaponObj.GetComponentsInChildren<ParticleSystem>(true)) { p.Stop(); p.gameObject.SetActive(false); }
                foreach (Canvas c in newWeaponObj.GetComponentsInChildren<Canvas>(true)) { c.enabled = false; c.gameObject.SetActive(false); }
                foreach (CanvasRenderer cr in newWeaponObj.GetComponentsInChildren<CanvasRenderer>(true)) cr.gameObject.SetActive(false);
                foreach (Graphic g in newWeaponObj.GetComponentsInChildren<Graphic>(true)) { g.enabled = false; g.gameObject.SetActive(false); }
            }
            else
            {
                newWeaponObj = new GameObject("Vodka Weapon");
                newWeaponObj.transform.SetParent(gc.transform, false);
            }

            // Renamed so that both the clone and the bare branch end up with the same name.
            newWeaponObj.name = "Vodka Weapon";
            newWeaponObj.transform.localPosition = Vector3.zero;
            newWeaponObj.transform.localRotation = Quaternion.identity;
            newWeaponObj.transform.localScale = Vector3.one;

            SetLayerRecursively(newWeaponObj, 0);
            // Inactive before the visual is built, so VodkaWeaponController gets its bottleVisual
            // before it first runs.
            newWeaponObj.SetActive(false);

            SetupVodkaVisual(newWeaponObj, weaponShader);

            WeaponIdentifier wid = newWeaponObj.GetComponent<WeaponIdentifier>() ?? newWeaponObj.AddComponent<WeaponIdentifier>();
            wid.delay = 0f;

            WeaponIcon wicon = newWeaponObj.GetComponent<WeaponIcon>() ?? newWeaponObj.AddComponent<WeaponIcon>();
            // Failures in the icon helpers are swallowed, and the bottle is returned without a
            // descriptor in that case.
            try
            {
                WeaponDescriptor descriptor = ScriptableObject.CreateInstance<WeaponDescriptor>();
                descriptor.weaponName = "Водка";
                descriptor.icon = VodkaIconHelper.GetVodkaIcon();
                descriptor.glowIcon = VodkaIconHelper.GetVodkaGlowIcon();
                descriptor.variationColor = WeaponVariant.RedVariant; 
                wicon.weaponDescriptor = descriptor;
            }
            catch { }

            return newWeaponObj;
        }

        /// <summary>
        /// Places the bottle at a fixed offset and rotation instead of reading config. It builds
        /// the model with the always-on-top material and hands the root to a new
        /// VodkaWeaponController.
        /// </summary>
        private static void SetupVodkaVisual(GameObject weaponObj, Shader shader)
        {
            GameObject vodkaRoot = new GameObject("Vodka_Root");
            vodkaRoot.transform.SetParent(weaponObj.transform, false);
            vodkaRoot.transform.localPosition = new Vector3(0.28f, -0.22f, 0.40f);
            vodkaRoot.transform.localRotation = Quaternion.Euler(15f, -15f, 10f);
            // Uniform 1.15 scale. The 0.272-tall mesh therefore shows about 0.313 units tall on
            // screen.
            vodkaRoot.transform.localScale = Vector3.one * 1.15f;

            // Passing true selects MakeWeaponAlwaysOnTop, which keeps back-face culling, unlike
            // the joint and pill materials.
            CreateVodkaBottleModel(vodkaRoot.transform, true, shader);

            VodkaWeaponController vwCtrl = weaponObj.AddComponent<VodkaWeaponController>();
            vwCtrl.bottleVisual = vodkaRoot;

            SetLayerRecursively(vodkaRoot, 0);
        }

        // --- VODKA BOTTLE PROCEDURAL REPLICA ---

        public static Texture2D GetVodkaBottleAtlasTexture()
        {
            // Creates the 128x256 atlas once and returns the same Texture2D afterwards. If the
            // cached texture has been destroyed, Unity's null check fails and a new one is built.
            if (cachedVodkaAtlas == null)
            {
                cachedVodkaAtlas = CreateVodkaBottleAtlasTexture();
            }
            return cachedVodkaAtlas;
        }

        /// <summary>
        /// Builds one GameObject holding the shared bottle mesh and a fresh atlas material. It can
        /// be called without a parent (for projectiles or pickups, say). The always-on-top change
        /// is opt-in, so world-space copies keep normal depth testing.
        /// </summary>
        public static GameObject CreateVodkaBottleModel(Transform parent, bool alwaysOnTop = false, Shader customShader = null)
        {
            GameObject root = new GameObject("VodkaBottleModel");
            if (parent != null) root.transform.SetParent(parent, false);

            // A caller-supplied shader bypasses the fallback chain completely, including the psx
            // shaders.
            Shader s = customShader;
            if (customShader == null)
            {
                s = Shader.Find("psx/vertexlit/vertexlit-nocull") ?? Shader.Find("psx/vertexlit/vertexlit") ?? Shader.Find("Standard");
            }

            MeshFilter mf = root.AddComponent<MeshFilter>();
            // The mesh is shared: every bottle made here points at the same cached Mesh.
            mf.sharedMesh = CreateUnifiedVodkaBottleMesh();

            MeshRenderer mr = root.AddComponent<MeshRenderer>();
            // The material is new per call, so per-bottle colour or render-state changes do not
            // leak between bottles, while the texture stays shared.
            Material mat = new Material(s);
            mat.name = "M_VodkaBottleAtlas";
            mat.mainTexture = GetVodkaBottleAtlasTexture();
            mat.color = Color.white;
            // Writes _MainTex and _Color directly as well as mainTexture and color. Shaders whose
            // main texture or colour property is not the default one still receive the atlas and
            // white tint.
            mat.SetTexture("_MainTex", mat.mainTexture);
            mat.SetColor("_Color", Color.white);

            if (alwaysOnTop)
            {
                MakeWeaponAlwaysOnTop(mat);
            }

            mr.sharedMaterial = mat;
            return root;
        }

        /// <summary>
        /// Draws in the overlay queue with depth testing off but back faces culled. It suits the
        /// closed bottle and mushroom meshes, where the inside must not show through.
        /// </summary>
        public static void MakeWeaponAlwaysOnTop(Material mat)
        {
            if (mat == null) return;
            mat.renderQueue = 4000; // Наивысший приоритет рендеринга поверх всего
            // Both the float and the int form of _ZTest and _Cull are written, and they have an
            // effect only where the shader declares such properties.
            mat.SetFloat("_ZTest", (float)CompareFunction.Always);
            mat.SetInt("_ZTest", (int)CompareFunction.Always);
            mat.SetInt("_Cull", (int)CullMode.Back);
            // 2 is the numeric value of CullMode.Back, so the float and int writes agree.
            mat.SetFloat("_Cull", 2f);
            mat.doubleSidedGI = false;
        }

        /// <summary>
        /// Lathes a 13-ring profile into one closed mesh with a bottom fan, side bands and a top
        /// fan, and caches it. With segments = 24 it has 1 + 13 × 25 + 1 = 327 vertices and 24 + 12
        /// × 48 + 24 = 624 triangles.
        /// </summary>
        public static Mesh CreateUnifiedVodkaBottleMesh(int segments = 24)
        {
            // Returns the cached mesh before the segments argument is used, so only the first
            // call's value matters.
            if (cachedVodkaMesh != null) return cachedVodkaMesh;

            Mesh mesh = new Mesh();
            mesh.name = "UnifiedVodkaBottleMesh";
            System.Collections.Generic.List<Vector3> v = new System.Collections.Generic.List<Vector3>();
            System.Collections.Generic.List<Vector2> uv = new System.Collections.Generic.List<Vector2>();
            System.Collections.Generic.List<int> t = new System.Collections.Generic.List<int>();

            // Профиль геометрии бутылки
            float[] heights = new float[] { 0.0f, 0.010f, 0.035f, 0.075f, 0.110f, 0.145f, 0.165f, 0.185f, 0.205f, 0.230f, 0.248f, 0.250f, 0.272f };
            // Each index is one ring: heights[i] is its Y, radii[i] its radius, and vMaps[i] its
            // texture row. The body is 0.040 wide and narrows to a 0.0145 neck with a slightly
            // wider 0.0155 lip.
            float[] radii = new float[] { 0.036f, 0.040f, 0.040f, 0.040f, 0.040f, 0.040f, 0.036f, 0.026f, 0.0145f, 0.0145f, 0.0145f, 0.0155f, 0.0155f };
            // The v values multiplied by 256 give atlas rows. Ring 2 (v 0.137) lands on row 35,
            // where the label starts. Ring 5 (v 0.547) lands on row 140, where it ends. Ring 10 (v
            // 0.887) lands on row 227, where the gold cap ring begins.
            float[] vMaps = new float[] { 0.020f, 0.110f, 0.137f, 0.293f, 0.430f, 0.547f, 0.625f, 0.700f, 0.780f, 0.860f, 0.887f, 0.902f, 0.984f };

            // The three arrays must stay the same length, because numRings is taken from radii
            // alone and heights and vMaps are indexed with it.
            int numRings = radii.Length;
            int[] ringStarts = new int[numRings];

            // Вершины боковин
            int botCenterIdx = v.Count;
            // The bottom centre sits at v 0.005, about row 1. That is inside the darkened base
            // rows 0–3 of the atlas.
            v.Add(new Vector3(0f, 0f, 0f));
            uv.Add(new Vector2(0.5f, 0.005f));

            for (int i = 0; i < numRings; i++)
            {
                ringStarts[i] = v.Count;
                float r = radii[i];
                float h = heights[i];
                float vMap = vMaps[i];

                // j runs to segments inclusive, so each ring has a duplicated seam vertex. The
                // first copy gets u = 0 and the last u = 1, and the texture wraps once without a
                // backward jump.
                for (int j = 0; j <= segments; j++)
                {
                    float uMap = (float)j / segments;
                    // The quarter-turn offset puts u = 0 on local +Z. The label centre at u 0.5
                    // then lands at angle 3π/2, which is local -Z.
                    float angle = uMap * Mathf.PI * 2.0f + (Mathf.PI * 0.5f);
                    float x = Mathf.Cos(angle) * r;
                    float z = Mathf.Sin(angle) * r;

                    v.Add(new Vector3(x, h, z));
                    uv.Add(new Vector2(uMap, vMap));
                }
            }

            int topCenterIdx = v.Count;
            // The top centre repeats the last ring's height (0.272) with v 0.995, so the cap is
            // flat and sampled from the atlas's top rows.
            v.Add(new Vector3(0f, heights[numRings - 1], 0f));
            uv.Add(new Vector2(0.5f, 0.995f));

            // Триангуляция
            int firstRing = ringStarts[0];
            // A fan from the bottom centre to ring 0. Because of the seam duplicate, j + 1 is at
            // most segments and never wraps.
            for (int j = 0; j < segments; j++)
            {
                int i1 = firstRing + j;
                int i2 = firstRing + j + 1;
                t.Add(botCenterIdx);
                t.Add(i1);
                t.Add(i2);
            }

            // Each band between adjacent rings becomes two triangles per segment. For ring starts
            // 1 and 26 with segments = 24, the first quad is (1, 26, 2) and (2, 26, 27).
            for (int i = 0; i < numRings - 1; i++)
            {
                int r1 = ringStarts[i];
                int r2 = ringStarts[i + 1];
                for (int j = 0; j < segments; j++)
                {
                    int i1 = r1 + j;
                    int i2 = r1 + j + 1;
                    int i3 = r2 + j;
                    int i4 = r2 + j + 1;

                    t.Add(i1);
                    t.Add(i3);
                    t.Add(i2);

                    t.Add(i2);
                    t.Add(i3);
                    t.Add(i4);
                }
            }

            // Same fan as at the bottom but with the two ring indices swapped, so it faces the
            // opposite way from the bottom fan: one faces down, the other up.
            int lastRing = ringStarts[numRings - 1];
            for (int j = 0; j < segments; j++)
            {
                int i1 = lastRing + j;
                int i2 = lastRing + j + 1;
                t.Add(topCenterIdx);
                t.Add(i2);
                t.Add(i1);
            }

            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(t, 0);
            // Normals are averaged per vertex, so the two seam copies shade slightly differently
            // where they meet.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            // The mesh is cached only after it is fully built. A throw midway leaves the cache
            // empty for the next call to retry.
            cachedVodkaMesh = mesh;
            return cachedVodkaMesh;
        }

        /// <summary>
        /// Paints the bottle atlas by row bands that match the vMaps rings: rows 0–34 base, 35–140
        /// label band, 141–226 shoulder and neck glass, 227–251 cap and 252–255 cap top. Inside the
        /// label band, nested rectangles and glyph rules decide the colour of each pixel.
        /// </summary>
        public static Texture2D CreateVodkaBottleAtlasTexture()
        {
            int w = 128;
            int h = 256;
            // Mipmaps are off (the false argument), so the texture has only its 128x256 base
            // level.
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            // Repeat wrapping lets the u = 1 seam vertices sample column 0 again without clamping
            // artefacts.
            tex.wrapMode = TextureWrapMode.Repeat;

            // Row-major buffer: pixel (x, y) is stored at y × 128 + x.
            Color[] pixels = new Color[w * h];

            // Палитра
            Color baseGlass = new Color(0.82f, 0.94f, 0.88f, 0.92f);
            Color highlight = new Color(0.97f, 1f, 0.98f, 0.98f);
            Color glassShadow = new Color(0.68f, 0.86f, 0.78f, 0.86f);
            Color jar = new Color(0.97f, 0.96f, 0.92f, 1f);
            Color jarShadow = new Color(0.88f, 0.86f, 0.8f, 1f);
            Color labelRed = new Color(0.84f, 0.11f, 0.11f, 1f);
            Color labelGold = new Color(0.88f, 0.72f, 0.22f, 1f);
            Color labelGoldLight = new Color(0.98f, 0.85f, 0.3f, 1f);
            Color starBlue = new Color(0.1f, 0.18f, 0.42f, 1f);
            Color innerGlass = new Color(0.12f, 0.12f, 0.12f, 1f);
            Color innerText = Color.white;
            Color capRed = new Color(0.82f, 0.1f, 0.1f, 1f);
            Color capShadow = new Color(0.55f, 0.06f, 0.06f, 1f);

            // Every pixel gets a colour in exactly one branch of the if chain below, so no element
            // of pixels is left at its default.
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    Color c;
                    // u runs from 0 to 127/128. At x = 48, u = 0.375, almost on the main highlight
                    // peak.
                    float u = (float)x / w;
                    // A narrow Gaussian streak centred at u 0.38. The factor 14 means it falls to
                    // about e^-1 at u 0.38 ± 0.071, roughly ±9 columns.
                    float shine = Mathf.Exp(-Mathf.Pow((u - 0.38f) * 14f, 2f));
                    // A weaker and narrower second streak at u 0.68, peaking at 0.55. Clamping the
                    // sum keeps glint in 0..1 where the two streaks overlap.
                    float shineSecondary = Mathf.Exp(-Mathf.Pow((u - 0.68f) * 18f, 2f)) * 0.55f;
                    float glint = Mathf.Clamp01(shine + shineSecondary);
                    // The glass colour is 70% of the way from glassShadow to baseGlass, then
                    // lerped toward highlight by glint. At u 0.38 it reaches pure highlight.
                    Color glass = Color.Lerp(glassShadow, baseGlass, 0.7f);
                    glass = Color.Lerp(glass, highlight, glint);

                    // Rows 0–34 cover the base, from v 0.020 (row 5) at ring 0 to ring 2 at row
                    // 35.
                    if (y < 35)
                    {
                        // Дно бутылки
                        c = glass;
                        // Two bands are darkened: rows 0–3, where the bottom centre samples, and
                        // rows 32–34, just under the label edge.
                        if (y <= 3) c = Color.Lerp(c, glassShadow, 0.6f);
                        if (y >= 32 && y <= 34) c = Color.Lerp(c, glassShadow, 0.4f);
                    }
                    else if (y <= 140)
                    {
                        if (x >= 22 && x <= 106)
                        {
                            c = jar;
                            // The edge columns come first, so they stay jarShadow even in rows
                            // where later rules would paint a border.
                            if (x == 22 || x == 106)
                            {
                                c = jarShadow;
                            }
                            else if (y <= 38 || y >= 137 || x == 23 || x == 105)
                            {
                                // The red outer border is rows 35–38 and 137–140 plus columns 23
                                // and 105. It is tested before gold, so corners where both apply
                                // come out red.
                                c = labelRed;
                            }
                            else if (y <= 41 || y >= 134 || x == 24 || x == 25 || x == 103 || x == 104)
                            {
                                // The gold inner border is rows 39–41 and 134–136 plus columns 24,
                                // 25, 103 and 104, one layer inside the red.
                                c = labelGold;
                            }
                            else if (y >= 112 && y <= 130 && x >= 54 && x <= 74)
                            {
                                // The emblem region is rows 112–130, columns 54–74, measured as
                                // the distance from column 64 and the row offset from 112. Pixels
                                // that match no sub-rule keep the jar colour.
                                int dist = Mathf.Abs(x - 64);
                                int dy = y - 112;
                                if (dy >= 4 && dy <= 14 && dist <= 9 && dist >= 2)
                                {
                                    // In the band dy 4–14 with distance 2–9 from column 64, rows
                                    // alternate light and dark gold. For example, y = 116 (dy 4)
                                    // is light and y = 117 is dark.
                                    if (dy % 2 == 0) c = labelGoldLight;
                                    else c = labelGold;
                                }
                                else if (dy <= 10 && dist <= 3)
                                {
                                    c = labelGoldLight;
                                }
                                else if (dy >= 14 && dy <= 17 && (dist == 0 || dist == 3))
                                {
                                    c = labelGoldLight;
                                }
                            }
                            else if (y >= 68 && y <= 106 && x >= 28 && x <= 100)
                            {
                                // The panel is rows 68–106 and columns 28–100. It gets a one-pixel
                                // light-gold frame, then a one-pixel gold frame, with red inside.
                                bool isBorder = (y == 68 || y == 106 || x == 28 || x == 100);
                                if (isBorder)
                                {
                                    c = labelGoldLight;
                                }
                                else
                                {
                                    bool isInnerBorder = (y == 69 || y == 105 || x == 29 || x == 99);
                                    if (isInnerBorder)
                                    {
                                        c = labelGold;
                                    }
                                    else
                                    {
                                        c = labelRed;

                                        // Five glyph blocks, each 19 rows tall (78–96), sit at
                                        // columns 35–43, 47–55, 59–69, 73–81 and 85–93. Each block
                                        // paints innerText pixels by its own stroke rules over the
                                        // red panel.
                                        if (x >= 35 && x <= 43 && y >= 78 && y <= 96)
                                        {
                                            if (x <= 37 || y <= 80 || (y >= 86 && y <= 88) || y >= 94 || (x >= 41 && ((y >= 80 && y <= 86) || (y >= 88 && y <= 94))))
                                                c = innerText;
                                        }
                                        else if (x >= 47 && x <= 55 && y >= 78 && y <= 96)
                                        {
                                            bool onLeftRight = (x <= 49 || x >= 53) && (y >= 81 && y <= 93);
                                            bool onTopBottom = (y <= 80 || y >= 94) && (x >= 49 && x <= 53);
                                            bool onCorners = (x == 48 || x == 54) && (y == 80 || y == 94);
                                            if (onLeftRight || onTopBottom || onCorners) c = innerText;
                                        }
                                        else if (x >= 59 && x <= 69 && y >= 78 && y <= 96)
                                        {
                                            bool onVert = (x == 61 || x == 62 || x == 66 || x == 67) && (y >= 85 && y <= 94);
                                            bool onTopBar = (y >= 83 && y <= 85);
                                            bool onBottomBar = (y >= 94 && x >= 62 && x <= 66);
                                            bool topStroke = (y >= 78 && y <= 84 && (x <= 60 || x >= 68));
                                            if (onVert || onTopBar || onBottomBar || topStroke) c = innerText;
                                        }
                                        else if (x >= 73 && x <= 81 && y >= 78 && y <= 96)
                                        {
                                            bool onVert = (x <= 75 && y >= 78 && y <= 96);
                                            if (onVert) c = innerText;
                                            else
                                            {
                                                // Slanted stroke: the column shifts 0.75 per row
                                                // away from row 87. At y = 87 the stroke is at
                                                // columns 75–76, and at y = 95 (distance 8) it is at
                                                // columns 81–82.
                                                int dist = Mathf.Abs(y - 87);
                                                int pc = 75 + Mathf.RoundToInt(dist * 0.75f);
                                                if (x == pc || x == pc + 1) c = innerText;
                                            }
                                        }
                                        else if (x >= 85 && x <= 93 && y >= 78 && y <= 96)
                                        {
                                            bool onRightBar = (x >= 88 && x <= 90 && y >= 94);
                                            bool onHorizBar = (y >= 85 && y <= 87 && x >= 86 && x <= 92);
                                            if (onRightBar || onHorizBar)
                                            {
                                                c = innerText;
                                            }
                                            else
                                            {
                                                // t runs from 0 at row 78 to 1 at row 96. The two
                                                // strokes converge from columns 85 and 93 toward
                                                // 88.5 and 89.5. At t = 0.5 they sit at round(86.75)
                                                // = 87 and round(91.25) = 91, two pixels wide each.
                                                float t = (y - 78) / 18f;
                                                int pc1 = Mathf.RoundToInt(Mathf.Lerp(85f, 88.5f, t));
                                                int pc2 = Mathf.RoundToInt(Mathf.Lerp(93f, 89.5f, t));
                                                if (x == pc1 || x == pc1 + 1 || x == pc2 || x == pc2 - 1) c = innerText;
                                            }
                                        }
                                    }
                                }
                            }
                            else if (y >= 48 && y <= 58 && x >= 50 && x <= 82)
                            {
                                // A row of small blue glyphs, rows 48–58 and columns 50–82, under
                                // the panel. Each column range has its own rule, and unmatched
                                // pixels stay jar.
                                if (x >= 50 && x <= 54)
                                {
                                    if (x == 53 || y == 51 || (x == 50 && y >= 51)) c = starBlue;
                                }
                                else if (x >= 56 && x <= 60)
                                {
                                    if (x == 56 || x == 60 || y == 48 || y == 58) c = starBlue;
                                }
                                else if (x >= 62 && x <= 67)
                                {
                                    // Diagonal stroke: one column per two rows. Row 48 hits column
                                    // 62, and row 58 hits 62 + 5 = 67.
                                    int expected = 62 + (y - 48) / 2;
                                    if (x == expected) c = starBlue;
                                    else if ((x == 63 && y == 56) || (x == 66 && y == 50)) c = starBlue;
                                }
                                else if (x >= 70 && x <= 73)
                                {
                                    if (x == 70 || x == 73 || y == 48 || y == 55) c = starBlue;
                                }
                                else if (x >= 75 && x <= 78)
                                {
                                    if (x == 75 || y == 48 || y == 52 || y == 55 || (x == 78 && y >= 48 && y <= 52)) c = starBlue;
                                }
                                else if (x >= 80 && x <= 81 && y >= 48 && y <= 50)
                                {
                                    c = starBlue;
                                }
                            }
                            else if (y >= 78 && y <= 96 && ((x >= 25 && x <= 27) || (x >= 101 && x <= 103)))
                            {
                                // Columns 25 and 103 were already taken by the gold border branch.
                                // This branch therefore only adds light-gold strips at columns
                                // 26–27 and 101–102, beside the panel rows 78–96.
                                c = labelGoldLight;
                            }
                        }
                        else
                        {
                            c = glass;
                            // Mathf.Min(x, w - x) ≤ 9 selects columns 0–9 and 119–127, the strip
                            // around the u = 0 seam opposite the label. Rows 55–110 there get a
                            // shaded back panel.
                            if (Mathf.Min(x, w - x) <= 9 && y >= 55 && y <= 110)
                            {
                                c = jarShadow;
                                // Even columns in rows 65–90 of that back strip are darkened,
                                // which gives it a striped look.
                                if (y >= 65 && y <= 90 && x % 2 == 0) c = innerGlass;
                            }
                        }
                    }
                    else if (y <= 186)
                    {
                        c = glass;
                        // Row 141 is the first glass row above the label band and is darkened
                        // halfway toward glassShadow.
                        if (y == 141) c = Color.Lerp(c, glassShadow, 0.5f);
                    }
                    else if (y <= 226)
                    {
                        // Rows 187–226 are plain glass. The separate branch gives the same colour
                        // as rows 142–186.
                        c = glass;
                    }
                    else if (y <= 251)
                    {
                        if (y <= 231)
                        {
                            // The gold ring covers rows 227–231, with a lighter stripe where u is
                            // strictly between 0.35 and 0.45 (columns 45–57).
                            c = (u > 0.35f && u < 0.45f) ? labelGoldLight : labelGold;
                        }
                        else
                        {
                            // Rows 232–251 are the cap's sides. Every third column is darker to
                            // suggest ribs, and pixels near the glint peaks are lightened 40%
                            // toward white.
                            c = (x % 3 == 0) ? capShadow : capRed;
                            if (glint > 0.5f) c = Color.Lerp(c, innerText, 0.4f);
                        }
                    }
                    else
                    {
                        c = capRed;
                        // The top rows 252–255 are red with a light-gold stripe 4 columns either
                        // side of centre (60–68), which the top fan samples at v 0.995.
                        if (Mathf.Abs(x - 64) <= 4) c = labelGoldLight;
                    }

                    pixels[y * w + x] = c;
                }
            }

            // SetPixels alone only changes the CPU copy. Apply uploads it to the GPU, and a
            // texture used without it would render with its initial contents.
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Kept as a second entry point and returns the same cached mesh as
        /// CreateUnifiedVodkaBottleMesh.
        /// </summary>
        public static Mesh CreateVodkaBottleMesh()
        {
            return CreateUnifiedVodkaBottleMesh();
        }

        /// <summary>
        /// Builds a single-element material array using the psx fallback chain and the shared
        /// atlas. It never calls MakeWeaponAlwaysOnTop, so these materials depth-test normally.
        /// </summary>
        public static Material[] GetVodkaMaterials()
        {
            Shader s = Shader.Find("psx/vertexlit/vertexlit-nocull") ?? Shader.Find("psx/vertexlit/vertexlit") ?? Shader.Find("Standard");
            Material mBottle = new Material(s);
            mBottle.name = "M_VodkaBottleAtlas";
            mBottle.mainTexture = GetVodkaBottleAtlasTexture();
            mBottle.color = UnityEngine.Color.white;
            mBottle.SetTexture("_MainTex", mBottle.mainTexture);
            mBottle.SetColor("_Color", UnityEngine.Color.white);

            return new Material[] { mBottle };
        }

        // --- MUSHROOM PROCEDURAL REPLICA ---

        public static GameObject GetOrInstantiateMushroom(GunControl gc)
        {
            if (gc == null) return null;

            MushroomWeaponController[] existing = gc.GetComponentsInChildren<MushroomWeaponController>(true);
            foreach (var kvp in existing)
            {
                if (kvp != null && kvp.gameObject != null)
                {
                    return kvp.gameObject;
                }
            }

            GameObject template = FindCleanVanillaTemplate(gc);
            GameObject newWeaponObj;
            Shader weaponShader = null;

            if (template != null)
            {
                Renderer tr = template.GetComponentInChildren<Renderer>(true);
                if (tr != null && tr.sharedMaterial != null) weaponShader = tr.sharedMaterial.shader;

                // The false argument is harmless because the local transform is reset below
                // anyway.
                newWeaponObj = UnityEngine.Object.Instantiate(template, gc.transform, false);
                foreach (Transform child in newWeaponObj.transform)
                {
                    if (child == null) continue;
                    string cn = child.name.ToLower();
                    // The widest prefix list of the four builders, with mushroom_ added, so
                    // leftovers from every other item are stripped from the clone's top level.
                    if (cn.StartsWith("joint_") || cn.StartsWith("pill_") || cn.StartsWith("cleaner_") || cn.StartsWith("vodka_") || cn.StartsWith("mushroom_"))
                        UnityEngine.Object.Destroy(child.gameObject);
                }
                foreach (MonoBehaviour mb in newWeaponObj.GetComponents<MonoBehaviour>())
                {
                    // Disabling and then destroying means the script stops immediately, even
                    // though Destroy completes only at the end of the frame.
                    if (mb is Revolver || mb is Shotgun || mb is Nailgun || mb is Railcannon || mb is RocketLauncher)
                    {
                        mb.enabled = false;
                        UnityEngine.Object.Destroy(mb);
                    }
                }
                // Animators are disabled so any animation on the source weapon cannot drive or
                // re-enable the hidden parts under the new root.
                foreach (var anim in newWeaponObj.GetComponentsInChildren<Animator>(true)) anim.enabled = false;
                // This loop deactivates the GameObject of every renderer, not just the renderer.
                // Other components on those objects stop too.
                foreach (var r in newWeaponObj.GetComponentsInChildren<Renderer>(true)) { r.enabled = false; r.gameObject.SetActive(false); }
                foreach (var l in newWeaponObj.GetComponentsInChildren<Light>(true)) l.enabled = false;
                foreach (var ps in newWeaponObj.GetComponentsInChildren<ParticleSystem>(true)) { ps.Stop(); ps.gameObject.SetActive(false); }
                foreach (var canvas in newWeaponObj.GetComponentsInChildren<Canvas>(true)) { canvas.enabled = false; canvas.gameObject.SetActive(false); }
                foreach (var cr in newWeaponObj.GetComponentsInChildren<CanvasRenderer>(true)) { cr.gameObject.SetActive(false); }
                foreach (var g in newWeaponObj.GetComponentsInChildren<UnityEngine.UI.Graphic>(true)) { g.enabled = false; g.gameObject.SetActive(false); }
            }
            else
            {
                // In the bare branch only SetupMushroomVisual, WeaponIdentifier and WeaponIcon add
                // components.
                newWeaponObj = new GameObject("Mushroom Weapon");
                newWeaponObj.transform.SetParent(gc.transform, false);
            }

            newWeaponObj.name = "Mushroom Weapon";
            newWeaponObj.transform.localPosition = Vector3.zero;
            newWeaponObj.transform.localRotation = Quaternion.identity;
            newWeaponObj.transform.localScale = Vector3.one;

            SetLayerRecursively(newWeaponObj, 0);
            // Inactive before the visual is built, so MushroomWeaponController receives
            // mushroomVisual before it first runs.
            newWeaponObj.SetActive(false);

            SetupMushroomVisual(newWeaponObj, weaponShader);

            WeaponIdentifier wid = newWeaponObj.GetComponent<WeaponIdentifier>() ?? newWeaponObj.AddComponent<WeaponIdentifier>();
            wid.delay = 0f;

            WeaponIcon wicon = newWeaponObj.GetComponent<WeaponIcon>() ?? newWeaponObj.AddComponent<WeaponIcon>();
            // Errors while building the descriptor or its icons are swallowed, and the mushroom is
            // still returned.
            try
            {
                WeaponDescriptor descriptor = ScriptableObject.CreateInstance<WeaponDescriptor>();
                descriptor.weaponName = "Грибочек";
                descriptor.icon = MushroomIconHelper.GetMushroomIcon();
                descriptor.glowIcon = MushroomIconHelper.GetMushroomGlowIcon();
                descriptor.variationColor = WeaponVariant.GreenVariant; 
                wicon.weaponDescriptor = descriptor;
            }
            catch { }

            return newWeaponObj;
        }

        /// <summary>
        /// Fixed placement, slightly lower and further forward than the bottle, then builds the
        /// model with always-on-top materials and links the root to a new MushroomWeaponController.
        /// </summary>
        private static void SetupMushroomVisual(GameObject weaponObj, Shader shader)
        {
            GameObject mushroomRoot = new GameObject("Mushroom_Root");
            mushroomRoot.transform.SetParent(weaponObj.transform, false);
            mushroomRoot.transform.localPosition = new Vector3(0.28f, -0.24f, 0.42f);
            mushroomRoot.transform.localRotation = Quaternion.Euler(18f, -15f, 12f);
            mushroomRoot.transform.localScale = Vector3.one * 1.15f;

            CreateMushroomModel(mushroomRoot.transform, true, shader);

            MushroomWeaponController mwCtrl = weaponObj.AddComponent<MushroomWeaponController>();
            mwCtrl.mushroomVisual = mushroomRoot;

            SetLayerRecursively(mushroomRoot, 0);
        }

        /// <summary>
        /// Builds a two-part model (stalk and cap), each with its own material instance but shared
        /// cached meshes and textures. The parent is optional and always-on-top is opt-in, as in
        /// CreateVodkaBottleModel.
        /// </summary>
        public static GameObject CreateMushroomModel(Transform parent, bool alwaysOnTop = false, Shader customShader = null)
        {
            GameObject root = new GameObject("AmanitaMushroom");
            if (parent != null) root.transform.SetParent(parent, false);

            // A custom shader wins, and otherwise the psx shaders and then Standard are tried in
            // order.
            Shader s = customShader ?? Shader.Find("psx/vertexlit/vertexlit-nocull") ?? Shader.Find("psx/vertexlit/vertexlit") ?? Shader.Find("Standard");

            // Ножка
            GameObject stalk = new GameObject("Stalk");
            stalk.transform.SetParent(root.transform, false);
            MeshFilter mfStalk = stalk.AddComponent<MeshFilter>();
            // The stalk sits at the model's origin and uses the cached stalk mesh, which rises
            // from y 0 to 0.095.
            mfStalk.sharedMesh = CreateMushroomStalkMesh();
            MeshRenderer mrStalk = stalk.AddComponent<MeshRenderer>();
            Material matStalk = new Material(s);
            matStalk.name = "M_MushroomStalk";
            matStalk.mainTexture = GetMushroomStalkTexture();
            matStalk.color = UnityEngine.Color.white;
            matStalk.SetTexture("_MainTex", matStalk.mainTexture);
            matStalk.SetColor("_Color", UnityEngine.Color.white);
            // MakeWeaponAlwaysOnTop keeps back-face culling, so the inside of the closed stalk
            // does not draw through the front.
            if (alwaysOnTop) MakeWeaponAlwaysOnTop(matStalk);
            mrStalk.sharedMaterial = matStalk;

            // Шляпка
            GameObject cap = new GameObject("Cap");
            cap.transform.SetParent(root.transform, false);
            // The cap's local origin is its rim plane. At y 0.088 the rim sits just under the
            // stalk top at 0.095, and the neck ring at cap-local 0.012 ends up at 0.1, inside the
            // dome.
            cap.transform.localPosition = new Vector3(0f, 0.088f, 0f);
            MeshFilter mfCap = cap.AddComponent<MeshFilter>();
            mfCap.sharedMesh = CreateMushroomCapMesh();
            MeshRenderer mrCap = cap.AddComponent<MeshRenderer>();
            Material matCap = new Material(s);
            matCap.name = "M_MushroomCap";
            matCap.mainTexture = GetMushroomCapTexture();
            matCap.color = UnityEngine.Color.white;
            matCap.SetTexture("_MainTex", matCap.mainTexture);
            matCap.SetColor("_Color", UnityEngine.Color.white);
            if (alwaysOnTop) MakeWeaponAlwaysOnTop(matCap);
            mrCap.sharedMaterial = matCap;

            return root;
        }

        /// <summary>
        /// Builds the 128x128 cap texture once and returns the cached instance afterwards.
        /// </summary>
        public static Texture2D GetMushroomCapTexture()
        {
            if (cachedMushroomCapTex == null)
                cachedMushroomCapTex = CreateMushroomCapTexture();
            return cachedMushroomCapTex;
        }

        /// <summary>
        /// Builds the 64x64 stalk texture once, with the same lazy caching as the cap texture.
        /// </summary>
        public static Texture2D GetMushroomStalkTexture()
        {
            if (cachedMushroomStalkTex == null)
                cachedMushroomStalkTex = CreateMushroomStalkTexture();
            return cachedMushroomStalkTex;
        }

        /// <summary>
        /// Lathed stalk with the same layout as the bottle: a bottom fan, bands and a top fan. With
        /// segments = 16 it has 1 + 7 × 17 + 1 = 121 vertices, and only the first call's segments
        /// value counts.
        /// </summary>
        public static Mesh CreateMushroomStalkMesh(int segments = 16)
        {
            if (cachedMushroomStalkMesh != null) return cachedMushroomStalkMesh;

            Mesh mesh = new Mesh();
            mesh.name = "MushroomStalkMesh";
            System.Collections.Generic.List<Vector3> v = new System.Collections.Generic.List<Vector3>();
            System.Collections.Generic.List<Vector2> uv = new System.Collections.Generic.List<Vector2>();
            System.Collections.Generic.List<int> t = new System.Collections.Generic.List<int>();

            // The stalk rises to 0.095. The profile narrows from 0.022 at the foot to 0.015,
            // bulges to 0.024 at height 0.075 and settles at 0.016 at the top.
            float[] heights = { 0.000f, 0.015f, 0.045f, 0.070f, 0.075f, 0.080f, 0.095f };
            float[] radii = { 0.022f, 0.018f, 0.015f, 0.015f, 0.024f, 0.016f, 0.016f };
            // v runs 0 to 1 up the stalk. The bulge rings at v 0.70–0.80 map to rows 44.8–51.2 of
            // the 64-row texture, inside the white band at rows 44–53.
            float[] vMaps = { 0.000f, 0.150f, 0.450f, 0.700f, 0.750f, 0.800f, 1.000f };

            int numRings = radii.Length;
            int[] ringStarts = new int[numRings];

            // Нижний центр
            int botCenter = v.Count;
            v.Add(Vector3.zero);
            uv.Add(new Vector2(0.5f, 0.05f));

            for (int i = 0; i < numRings; i++)
            {
                ringStarts[i] = v.Count;
                float r = radii[i];
                float h = heights[i];
                float vMap = vMaps[i];

                for (int j = 0; j <= segments; j++)
                {
                    float uMap = (float)j / segments;
                    // Unlike the bottle there is no quarter-turn offset, so the u = 0 seam sits on
                    // local +X.
                    float angle = uMap * Mathf.PI * 2.0f;
                    v.Add(new Vector3(Mathf.Cos(angle) * r, h, Mathf.Sin(angle) * r));
                    uv.Add(new Vector2(uMap, vMap));
                }
            }

            // Верхний центр
            int topCenter = v.Count;
            v.Add(new Vector3(0f, heights[numRings - 1], 0f));
            uv.Add(new Vector2(0.5f, 0.95f));

            // Триангуляция
            int firstRing = ringStarts[0];
            // Bottom fan with the same winding as the bottle's bottom fan.
            for (int j = 0; j < segments; j++)
            {
                t.Add(botCenter);
                t.Add(firstRing + j);
                t.Add(firstRing + j + 1);
            }

            // Same two-triangles-per-segment band pattern as the bottle, with the lower ring's
            // indices first.
            for (int i = 0; i < numRings - 1; i++)
            {
                int r1 = ringStarts[i];
                int r2 = ringStarts[i + 1];
                for (int j = 0; j < segments; j++)
                {
                    int i1 = r1 + j, i2 = r1 + j + 1;
                    int i3 = r2 + j, i4 = r2 + j + 1;
                    t.Add(i1);
                    t.Add(i3);
                    t.Add(i2);
                    t.Add(i2);
                    t.Add(i3);
                    t.Add(i4);
                }
            }

            int lastRing = ringStarts[numRings - 1];
            // The top fan's winding is reversed relative to the bottom fan, as in the bottle mesh.
            for (int j = 0; j < segments; j++)
            {
                t.Add(topCenter);
                t.Add(lastRing + j + 1);
                t.Add(lastRing + j);
            }

            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            cachedMushroomStalkMesh = mesh;
            return cachedMushroomStalkMesh;
        }

        /// <summary>
        /// A hemisphere dome from a pole down to a rim of radius 0.065 at y 0, plus a skirt from
        /// the rim in to a 0.016 neck ring at y 0.012. The defaults give 11 × 21 + 21 = 252
        /// vertices, and later calls return the first mesh whatever arguments they pass.
        /// </summary>
        public static Mesh CreateMushroomCapMesh(int segments = 20, int rings = 10)
        {
            if (cachedMushroomCapMesh != null) return cachedMushroomCapMesh;

            Mesh mesh = new Mesh();
            mesh.name = "MushroomCapMesh";
            System.Collections.Generic.List<Vector3> v = new System.Collections.Generic.List<Vector3>();
            System.Collections.Generic.List<Vector2> uv = new System.Collections.Generic.List<Vector2>();
            System.Collections.Generic.List<int> t = new System.Collections.Generic.List<int>();

            // Both values are 0.065, so the dome is a true hemisphere: height and rim radius are
            // equal.
            float firstRingRadius = 0.065f;
            float maxRadius = 0.065f;

            int[] ringStarts = new int[rings + 1];

            for (int i = 0; i <= rings; i++)
            {
                ringStarts[i] = v.Count;
                // phi goes from 0 at i = 0 (the pole) to π/2 at i = rings (the rim). Ring 0
                // therefore has radius 0 and all its vertices coincide at (0, 0.065, 0).
                float vP = (float)i / rings;
                float phi = vP * Mathf.PI * 0.5f;
                float cy = Mathf.Cos(phi) * firstRingRadius;
                float cr = Mathf.Sin(phi) * maxRadius;
                // v runs from 1.0 at the pole to 0.35 at the rim. Row 0.35 × 128 = 44.8 is just
                // above the cream band, which ends at row 40, so the whole dome samples the red
                // part.
                float vMapVal = 1.0f - vP * 0.65f; 

                for (int j = 0; j <= segments; j++)
                {
                    float uP = (float)j / segments;
                    float theta = uP * Mathf.PI * 2.0f;
                    float cx = Mathf.Cos(theta) * cr;
                    float cz = Mathf.Sin(theta) * cr;
                    v.Add(new Vector3(cx, cy, cz));
                    uv.Add(new Vector2(uP, vMapVal));
                }
            }

            // Rings run downward here, so i1, i2, i3 is used instead of i1, i3, i2. Compared in
            // (angle, height) coordinates, these triangles keep the same orientation as the
            // stalk's bands.
            for (int i = 0; i < rings; i++)
            {
                int r1 = ringStarts[i];
                int r2 = ringStarts[i + 1];
                for (int j = 0; j < segments; j++)
                {
                    int i1 = r1 + j, i2 = r1 + j + 1;
                    int i3 = r2 + j, i4 = r2 + j + 1;
                    t.Add(i1);
                    t.Add(i2);
                    t.Add(i3);
                    t.Add(i2);
                    t.Add(i4);
                    t.Add(i3);
                }
            }

            // The skirt joins the rim ring (the last dome ring) to a new neck ring. It forms the
            // underside between the rim at v 0.35 and the neck at v 0.12, which the texture paints
            // cream.
            int neckTopStart = ringStarts[rings];
            int neckBotStart = v.Count;
            float neckR = 0.016f;
            float neckH = 0.012f;

            for (int j = 0; j <= segments; j++)
            {
                float uP = (float)j / segments;
                float theta = uP * Mathf.PI * 2.0f;
                float cx = Mathf.Cos(theta) * neckR;
                float cz = Mathf.Sin(theta) * neckR;
                v.Add(new Vector3(cx, neckH, cz));
                // v 0.12 is row 15.4, inside the cream underside rows 0–40, so the underside
                // shades toward cream from the rim inward.
                uv.Add(new Vector2(uP, 0.12f));
            }

            for (int j = 0; j < segments; j++)
            {
                int i1 = neckTopStart + j, i2 = neckTopStart + j + 1;
                int i3 = neckBotStart + j, i4 = neckBotStart + j + 1;
                t.Add(i1);
                t.Add(i3);
                t.Add(i2);
                t.Add(i2);
                t.Add(i3);
                t.Add(i4);
            }

            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            cachedMushroomCapMesh = mesh;
            return cachedMushroomCapMesh;
        }

        /// <summary>
        /// Paints the cap: rows 0–40 cream for the underside, then a red gradient from row 41 up
        /// with white spots that wrap around the u seam. Each spot is stored as (x, y, radius) in
        /// pixels.
        /// </summary>
        public static Texture2D CreateMushroomCapTexture()
        {
            int w = 128;
            Texture2D tex = new Texture2D(w, w, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Repeat;
            Color[] pixels = new Color[w * w];

            Color capRed = new Color(0.92f, 0.12f, 0.12f, 1f);
            Color capShadow = new Color(0.65f, 0.08f, 0.08f, 1f);
            Color spongeCream = new Color(0.88f, 0.86f, 0.78f, 1f);
            Color spotWhite = Color.white;

            // Пятнышки
            Vector3[] spots = new Vector3[]
            {
                new Vector3(64f, 116f, 7.5f), new Vector3(30f, 102f, 6.5f), new Vector3(98f, 102f, 6.5f),
                new Vector3(64f, 82f, 7.0f), new Vector3(22f, 76f, 6.0f), new Vector3(106f, 76f, 6.0f),
                new Vector3(45f, 58f, 5.8f), new Vector3(83f, 58f, 5.8f), new Vector3(10f, 56f, 5.0f),
                new Vector3(118f, 56f, 5.0f), new Vector3(64f, 50f, 5.2f), new Vector3(32f, 44f, 4.8f),
                new Vector3(96f, 44f, 4.8f)
            };

            for (int y = 0; y < w; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    Color c;

                    // The underside is cream with every third column tinted 20% toward capShadow.
                    if (y <= 40)
                    {
                        c = spongeCream;
                        if (x % 3 == 0) c = Color.Lerp(spongeCream, capShadow, 0.2f);
                    }
                    else
                    {
                        // vP goes from 0 at row 41 to 86/87 at row 127. SmoothStep of vP × 1.2
                        // reaches full capRed once vP × 1.2 ≥ 1, that is from about row 114
                        // upward.
                        float vP = (y - 41) / 87f;
                        c = Color.Lerp(capShadow, capRed, Mathf.SmoothStep(0f, 1f, vP * 1.2f));

                        for (int i = 0; i < spots.Length; i++)
                        {
                            // The horizontal distance wraps around the texture width. For a spot
                            // at x 10 and a pixel at x 125, dx = 115 exceeds 64 and becomes 13, so
                            // spots near the seam continue across it.
                            float dx = Mathf.Abs(x - spots[i].x);
                            if (dx > w * 0.5f) dx = w - dx;
                            float dy = y - spots[i].y;
                            float dist = Mathf.Sqrt(dx * dx + dy * dy);
                            float r = spots[i].z;
                            if (dist <= r)
                            {
                                // Soft edge: alpha = (r - dist) × 1.5, clamped. The spot is fully
                                // white from the centre out to r - 0.67 and fades to nothing at r.
                                float alpha = Mathf.Clamp01((r - dist) * 1.5f);
                                c = Color.Lerp(c, spotWhite, alpha);
                                break; // Не перекрывать пятна
                            }
                        }
                    }

                    pixels[y * w + x] = c;
                }
            }

            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// A 64x64 stalk texture: light base, darker stripe every fourth column, and a white band
        /// across rows 44–53.
        /// </summary>
        public static Texture2D CreateMushroomStalkTexture()
        {
            int w = 64;
            Texture2D tex = new Texture2D(w, w, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Repeat;
            Color[] pixels = new Color[w * w];

            Color highlight = new Color(0.96f, 0.95f, 0.9f, 1f);
            Color shadow = new Color(0.86f, 0.84f, 0.78f, 1f);
            Color pseudoring = Color.white;

            for (int y = 0; y < w; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    Color c = highlight;

                    // Columns 0, 4, 8 … 60 are shaded, 16 stripes that wrap evenly around the
                    // stalk's u seam.
                    if (x % 4 == 0)
                    {
                        c = shadow;
                    }

                    // Псевдо кольцо (белая полоска)
                    if (y >= 44 && y <= 53)
                    {
                        // The band is written after the stripes, so it covers them: rows 44–53 are
                        // plain white across every column.
                        c = pseudoring;
                    }

                    pixels[y * w + x] = c;
                }
            }

            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Same flow as the joint builder for the pill item. It returns an existing
        /// PillWeaponController's object or builds a new inactive one with a blue-variant
        /// descriptor.
        /// </summary>
        public static GameObject GetOrInstantiatePill(GunControl gc)
        {
            if (gc == null) return null;

            // Проверяем, не создан ли уже контроллер
            PillWeaponController[] existing = gc.GetComponentsInChildren<PillWeaponController>(true);
            foreach (var kvp in existing)
            {
                if (kvp != null && kvp.gameObject != null)
                {
                    return kvp.gameObject;
                }
            }

            // The same template lookup as the other builders. A null result leads to a bare Pill
            // Weapon object.
            GameObject template = FindCleanVanillaTemplate(gc);
            GameObject newWeaponObj;
            Shader weaponShader = null;

            if (template != null)
            {
                Renderer tr = template.GetComponentInChildren<Renderer>(true);
                if (tr != null && tr.sharedMaterial != null) weaponShader = tr.sharedMaterial.shader;

                newWeaponObj = UnityEngine.Object.Instantiate(template, gc.transform);
                foreach (Transform child in newWeaponObj.transform)
                {
                    if (child == null) continue;
                    string cn = child.name.ToLower();
                    // This list matches the joint builder's three prefixes. Top-level children
                    // beginning with vodka_ or mushroom_ are hidden below but not destroyed.
                    if (cn.StartsWith("joint_") || cn.StartsWith("pill_") || cn.StartsWith("cleaner_"))
                        UnityEngine.Object.Destroy(child.gameObject);
                }
                foreach (MonoBehaviour mb in newWeaponObj.GetComponents<MonoBehaviour>())
                {
                    if (mb is Revolver || mb is Shotgun || mb is Nailgun || mb is Railcannon || mb is RocketLauncher)
                        mb.enabled = false;
                }
                // Everything from the template is hidden before the pill's renderer is added, so
                // only the new tablet stays visible.
                foreach (Renderer r in newWeaponObj.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                foreach (Light l in newWeaponObj.GetComponentsInChildren<Light>(true)) l.enabled = false;
                foreach (ParticleSystem p in newWeaponObj.GetComponentsInChildren<ParticleSystem>(true)) { p.Stop(); p.gameObject.SetActive(false); }
                foreach (Canvas c in newWeaponObj.GetComponentsInChildren<Canvas>(true)) { c.enabled = false; c.gameObject.SetActive(false); }
                foreach (CanvasRenderer cr in newWeaponObj.GetComponentsInChildren<CanvasRenderer>(true)) cr.gameObject.SetActive(false);
                foreach (Graphic g in newWeaponObj.GetComponentsInChildren<Graphic>(true)) { g.enabled = false; g.gameObject.SetActive(false); }
            }
            else
            {
                newWeaponObj = new GameObject("Pill Weapon");
                newWeaponObj.transform.SetParent(gc.transform, false);
            }

            newWeaponObj.name = "Pill Weapon";
            newWeaponObj.transform.localPosition = Vector3.zero;
            newWeaponObj.transform.localRotation = Quaternion.identity;
            newWeaponObj.transform.localScale = Vector3.one;

            SetLayerRecursively(newWeaponObj, 0);
            // The object is deactivated before setup, so PillWeaponController gets pillVisual
            // before it first runs.
            newWeaponObj.SetActive(false);

            SetupPillVisual(newWeaponObj, weaponShader);

            WeaponIdentifier wid = newWeaponObj.GetComponent<WeaponIdentifier>() ?? newWeaponObj.AddComponent<WeaponIdentifier>();
            wid.delay = 0f;

            WeaponIcon wicon = newWeaponObj.GetComponent<WeaponIcon>() ?? newWeaponObj.AddComponent<WeaponIcon>();
            // Failures in the icon helpers are swallowed, leaving the pill without a descriptor
            // but still returned.
            try
            {
                WeaponDescriptor descriptor = ScriptableObject.CreateInstance<WeaponDescriptor>();
                descriptor.weaponName = "Колёса";
                descriptor.icon = CleanerWeaponIconHelper.GetPillIcon();
                descriptor.glowIcon = CleanerWeaponIconHelper.GetPillGlowIcon();
                descriptor.variationColor = WeaponVariant.BlueVariant;
                wicon.weaponDescriptor = descriptor;
            }
            catch { }

            return newWeaponObj;
        }

        /// <summary>
        /// Places Pill_Root from config (or defaults) and adds a tablet model built by
        /// RollingPillProjectile's helpers. It gives the tablet an always-on-top copy of the pill
        /// material and links the root to a new PillWeaponController.
        /// </summary>
        private static void SetupPillVisual(GameObject weaponObj, Shader shader)
        {
            GameObject pillRoot = new GameObject("Pill_Root");
            pillRoot.transform.SetParent(weaponObj.transform, false);

            // With defaults the pill sits at (0.572, -0.260, 0.500), rotated (25, -4.2, -20) and
            // scaled 2.55. Each entry falls back on its own when the config field is null.
            float posX = PluginConfig.PillPosX != null ? PluginConfig.PillPosX.value : 0.572f;
            float posY = PluginConfig.PillPosY != null ? PluginConfig.PillPosY.value : -0.260f;
            float posZ = PluginConfig.PillPosZ != null ? PluginConfig.PillPosZ.value : 0.500f;
            float rotX = PluginConfig.PillRotX != null ? PluginConfig.PillRotX.value : 25.0f;
            float rotY = PluginConfig.PillRotY != null ? PluginConfig.PillRotY.value : -4.2f;
            float rotZ = PluginConfig.PillRotZ != null ? PluginConfig.PillRotZ.value : -20.0f;
            float scale = PluginConfig.PillScale != null ? PluginConfig.PillScale.value : 2.55f;

            pillRoot.transform.localPosition = new Vector3(posX, posY, posZ);
            pillRoot.transform.localRotation = Quaternion.Euler(rotX, rotY, rotZ);
            pillRoot.transform.localScale = Vector3.one * scale;

            // A separate child with an identity transform lets the config transform on Pill_Root
            // change without touching the mesh holder.
            GameObject pillModel = new GameObject("PillTabletModel");
            pillModel.transform.SetParent(pillRoot.transform, false);
            pillModel.transform.localPosition = Vector3.zero;
            pillModel.transform.localRotation = Quaternion.identity;
            pillModel.transform.localScale = Vector3.one;

            pillModel.AddComponent<MeshFilter>().sharedMesh = RollingPillProjectile.CreatePillMesh(0.06f, 0.026f);
            MeshRenderer pillMr = pillModel.AddComponent<MeshRenderer>();

            // new Material(source) copies the returned material. The texture and render-state
            // changes below stay on this copy and do not reach the source material.
            Material pillMat = new Material(RollingPillProjectile.GetPillMaterial(shader));
            Texture2D pillTex = RollingPillProjectile.CreatePillTexture();
            pillMat.mainTexture = pillTex;
            pillMat.color = Color.white;
            pillMat.SetTexture("_MainTex", pillTex);
            pillMat.SetColor("_Color", Color.white);

            // Uses the no-cull variant, so both faces of the tablet mesh can draw over the scene.
            MakeAlwaysOnTop(pillMat);
            pillMr.sharedMaterial = pillMat;

            PillWeaponController pwCtrl = weaponObj.AddComponent<PillWeaponController>();
            pwCtrl.pillVisual = pillRoot;

            SetLayerRecursively(pillRoot, 0);
        }

        /// <summary>
        /// Calls SyncWithConfig on every controller of the four types, inactive ones and ones
        /// outside the scene included. It then shows the current item's config values on the HUD if
        /// a HudMessageReceiver exists.
        /// </summary>
        public static void ApplyViewmodelTransforms()
        {
            try
            {
                // Resources.FindObjectsOfTypeAll also returns inactive objects, so hidden items
                // pick up new values before they are next shown.
                var joints = Resources.FindObjectsOfTypeAll<JointWeaponController>();
                foreach (var jw in joints) { if (jw != null) jw.SyncWithConfig(); }

                var pills = Resources.FindObjectsOfTypeAll<PillWeaponController>();
                foreach (var pw in pills) { if (pw != null) pw.SyncWithConfig(); }

                var vodkas = Resources.FindObjectsOfTypeAll<VodkaWeaponController>();
                foreach (var vw in vodkas) { if (vw != null) vw.SyncWithConfig(); }

                var mushrooms = Resources.FindObjectsOfTypeAll<MushroomWeaponController>();
                foreach (var mw in mushrooms) { if (mw != null) mw.SyncWithConfig(); }
            }
            catch (Exception e)
            {
                // An exception from any SyncWithConfig stops the remaining loops. Only its message
                // is logged, and the HUD part below still runs.
                Debug.LogWarning("[UltraSlop] Error updating viewmodels from config: " + e.Message);
            }

            if (MonoSingleton<HudMessageReceiver>.Instance != null)
            {
                GunControl gc = MonoSingleton<GunControl>.Instance;
                if (gc != null && gc.currentWeapon != null)
                {
                    // Only one message is sent: the first controller type found on the current
                    // weapon, in the order joint, pill, vodka, mushroom. Positions show three
                    // decimals, rotations one and scale two, for example 0.292, -50.4 and 1.23.
                    if (gc.currentWeapon.GetComponent<JointWeaponController>() != null && PluginConfig.JointPosX != null)
                    {
                        MonoSingleton<HudMessageReceiver>.Instance.SendHudMessage(
                            string.Format("Косяк: Pos=({0:F3}, {1:F3}, {2:F3})\nRot=({3:F1}, {4:F1}, {5:F1}) Scale={6:F2}",
                            PluginConfig.JointPosX.value, PluginConfig.JointPosY.value, PluginConfig.JointPosZ.value,
                            PluginConfig.JointRotX.value, PluginConfig.JointRotY.value, PluginConfig.JointRotZ.value, PluginConfig.JointScale.value));
                    }
                    else if (gc.currentWeapon.GetComponent<PillWeaponController>() != null && PluginConfig.PillPosX != null)
                    {
                        MonoSingleton<HudMessageReceiver>.Instance.SendHudMessage(
                            string.Format("Колёса: Pos=({0:F3}, {1:F3}, {2:F3})\nRot=({3:F1}, {4:F1}, {5:F1}) Scale={6:F2}",
                            PluginConfig.PillPosX.value, PluginConfig.PillPosY.value, PluginConfig.PillPosZ.value,
                            PluginConfig.PillRotX.value, PluginConfig.PillRotY.value, PluginConfig.PillRotZ.value, PluginConfig.PillScale.value));
                    }
                    else if (gc.currentWeapon.GetComponent<VodkaWeaponController>() != null && PluginConfig.VodkaPosX != null)
                    {
                        MonoSingleton<HudMessageReceiver>.Instance.SendHudMessage(
                            string.Format("Водка: Pos=({0:F3}, {1:F3}, {2:F3})\nRot=({3:F1}, {4:F1}, {5:F1}) Scale={6:F2}",
                            PluginConfig.VodkaPosX.value, PluginConfig.VodkaPosY.value, PluginConfig.VodkaPosZ.value,
                            PluginConfig.VodkaRotX.value, PluginConfig.VodkaRotY.value, PluginConfig.VodkaRotZ.value, PluginConfig.VodkaScale.value));
                    }
                    else if (gc.currentWeapon.GetComponent<MushroomWeaponController>() != null && PluginConfig.MushroomPosX != null)
                    {
                        MonoSingleton<HudMessageReceiver>.Instance.SendHudMessage(
                            string.Format("Гриб: Pos=({0:F3}, {1:F3}, {2:F3})\nRot=({3:F1}, {4:F1}, {5:F1}) Scale={6:F2}",
                            PluginConfig.MushroomPosX.value, PluginConfig.MushroomPosY.value, PluginConfig.MushroomPosZ.value,
                            PluginConfig.MushroomRotX.value, PluginConfig.MushroomRotY.value, PluginConfig.MushroomRotZ.value, PluginConfig.MushroomScale.value));
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first walk that sets obj and every descendant to the given layer. A null obj is
        /// ignored.
        /// </summary>
        public static void SetLayerRecursively(GameObject obj, int layer)
        {
            if (obj == null) return;
            obj.layer = layer;
            foreach (Transform child in obj.transform)
            {
                if (child != null) SetLayerRecursively(child.gameObject, layer);
            }
        }

        /// <summary>
        /// Looks for a template in three passes: the first weapon of slot 0, then every slot in
        /// order, then the direct children of gc. It returns the first object that passes
        /// IsCleanVanillaWeapon, or null.
        /// </summary>
        private static GameObject FindCleanVanillaTemplate(GunControl gc)
        {
            if (gc == null) return null;

            // The fast path checks slot 0, entry 0 first. Every guard must hold before indexing,
            // so an empty slot list or an empty first slot falls through to the full scan.
            if (gc.slots != null && gc.slots.Count > 0 && gc.slots[0] != null && gc.slots[0].Count > 0)
            {
                GameObject firstSlotWeapon = gc.slots[0][0];
                if (firstSlotWeapon != null && IsCleanVanillaWeapon(firstSlotWeapon))
                {
                    return firstSlotWeapon;
                }
            }

            // The full scan checks slot 0, entry 0 again, which is harmless because it was already
            // rejected if the scan gets here.
            if (gc.slots != null)
            {
                for (int s = 0; s < gc.slots.Count; s++)
                {
                    if (gc.slots[s] != null)
                    {
                        for (int w = 0; w < gc.slots[s].Count; w++)
                        {
                            GameObject wobj = gc.slots[s][w];
                            if (wobj != null && IsCleanVanillaWeapon(wobj))
                            {
                                return wobj;
                            }
                        }
                    }
                }
            }

            // Last resort: objects directly under gc that are not in any slot list, still filtered
            // by the same rule.
            foreach (Transform child in gc.transform)
            {
                if (child == null) continue;
                GameObject go = child.gameObject;
                if (IsCleanVanillaWeapon(go))
                {
                    return go;
                }
            }

            return null;
        }

        /// <summary>
        /// Accepts an object only if its lowercase name contains neither spawner nor arm, and it
        /// carries none of the seven listed mod controllers.
        /// </summary>
        private static bool IsCleanVanillaWeapon(GameObject go)
        {
            if (go == null) return false;
            string n = go.name.ToLower();
            // This is a substring test, so any name that merely contains those letters (arm inside
            // a longer word, say) is rejected too.
            if (n.Contains("spawner") || n.Contains("arm")) return false;

            // Items built by this class are recognised by their controllers, so a clone of a clone
            // is never chosen as a template.
            return go.GetComponent<JointWeaponController>() == null &&
                   go.GetComponent<PillWeaponController>() == null &&
                   go.GetComponent<VodkaWeaponController>() == null &&
                   go.GetComponent<CleanerSoapController>() == null &&
                   go.GetComponent<CleanerWasherController>() == null &&
                   go.GetComponent<CleanerVacuumController>() == null &&
                   go.GetComponent<CleanerFishingRodController>() == null;
        }

        /// <summary>
        /// Same overlay queue and always-pass depth test as MakeWeaponAlwaysOnTop, but with culling
        /// off and doubleSidedGI on. It is used for the open or double-sided joint parts, particles
        /// and the pill.
        /// </summary>
        public static void MakeAlwaysOnTop(Material mat)
        {
            if (mat == null) return;
            mat.renderQueue = 4000; // Наивысший приоритет рендеринга поверх всех эффектов
            mat.SetFloat("_ZTest", (float)CompareFunction.Always);
            mat.SetInt("_ZTest", (int)CompareFunction.Always);
            // 0 is the numeric value of CullMode.Off, so the int and float writes agree.
            mat.SetInt("_Cull", (int)CullMode.Off);
            mat.SetFloat("_Cull", 0f);
            mat.doubleSidedGI = true;
        }

        /// <summary>
        /// Builds an uncached cylinder centred on the origin, with every face emitted in both
        /// windings. With segments = 16 there are 1 + 16 + 1 + 16 + 34 = 68 vertices and 128
        /// triangles, and each call returns a new Mesh.
        /// </summary>
        public static Mesh CreateDoubleSidedCylinderMesh(float radius, float height, int segments = 16)
        {
            Mesh mesh = new Mesh();
            mesh.name = "DoubleSidedCylinder";

            System.Collections.Generic.List<Vector3> vertices = new System.Collections.Generic.List<Vector3>();
            System.Collections.Generic.List<Vector2> uv = new System.Collections.Generic.List<Vector2>();
            System.Collections.Generic.List<int> triangles = new System.Collections.Generic.List<int>();

            // The cylinder is centred: the caps sit at ±height/2. For the 0.11 paper that is
            // ±0.055.
            float h = height * 0.5f;

            // Bottom cap
            int bottomCenter = vertices.Count;
            vertices.Add(new Vector3(0f, -h, 0f));
            uv.Add(new Vector2(0.5f, 0.5f));

            int botStart = vertices.Count;
            // Cap rings use exactly segments vertices with no seam duplicate, and the wrap is
            // handled by the modulo below. The cap UVs are a disc centred at (0.5, 0.5).
            for (int i = 0; i < segments; i++)
            {
                float angle = ((float)i / segments) * Mathf.PI * 2f;
                vertices.Add(new Vector3(Mathf.Cos(angle) * radius, -h, Mathf.Sin(angle) * radius));
                uv.Add(new Vector2(0.5f + Mathf.Cos(angle) * 0.5f, 0.5f + Mathf.Sin(angle) * 0.5f));
            }

            // Each cap segment adds two triangles with opposite windings, one visible from either
            // side of the cap.
            for (int i = 0; i < segments; i++)
            {
                int next = (i + 1) % segments;
                triangles.Add(bottomCenter);
                triangles.Add(botStart + next);
                triangles.Add(botStart + i);

                // Нижняя
                triangles.Add(bottomCenter);
                triangles.Add(botStart + i);
                triangles.Add(botStart + next);
            }

            // Top cap
            int topCenter = vertices.Count;
            vertices.Add(new Vector3(0f, h, 0f));
            uv.Add(new Vector2(0.5f, 0.5f));

            // The top ring mirrors the bottom ring at +h and gets the same disc UVs.
            int topStart = vertices.Count;
            for (int i = 0; i < segments; i++)
            {
                float angle = ((float)i / segments) * Mathf.PI * 2f;
                vertices.Add(new Vector3(Mathf.Cos(angle) * radius, h, Mathf.Sin(angle) * radius));
                uv.Add(new Vector2(0.5f + Mathf.Cos(angle) * 0.5f, 0.5f + Mathf.Sin(angle) * 0.5f));
            }

            for (int i = 0; i < segments; i++)
            {
                int next = (i + 1) % segments;
                triangles.Add(topCenter);
                triangles.Add(topStart + i);
                triangles.Add(topStart + next);

                // Верхняя
                triangles.Add(topCenter);
                triangles.Add(topStart + next);
                triangles.Add(topStart + i);
            }

            // Боковушки
            int sideStart = vertices.Count;
            // The side has segments + 1 columns, so the seam gets both u = 0 and u = 1. Each
            // column adds a bottom vertex (v 0) and then a top vertex (v 1).
            for (int i = 0; i <= segments; i++)
            {
                float t = ((float)i / segments);
                float angle = t * Mathf.PI * 2f;
                float sx = Mathf.Cos(angle) * radius;
                float sz = Mathf.Sin(angle) * radius;

                vertices.Add(new Vector3(sx, -h, sz));
                uv.Add(new Vector2(t, 0f));

                vertices.Add(new Vector3(sx, h, sz));
                uv.Add(new Vector2(t, 1f));
            }

            for (int i = 0; i < segments; i++)
            {
                // Vertices are interleaved, so column i's bottom is at sideStart + 2i and its top
                // right after. For i = 0 that is 34 and 35 with segments = 16, and the next column
                // is 36 and 37.
                int base0 = sideStart + i * 2;
                int base1 = base0 + 1;
                int base2 = sideStart + (i + 1) * 2;
                int base3 = base2 + 1;

                // Внешняя сторона
                triangles.Add(base0);
                triangles.Add(base1);
                triangles.Add(base2);

                triangles.Add(base2);
                triangles.Add(base1);
                triangles.Add(base3);

                // Внутренняя сторона
                triangles.Add(base0);
                // These are the outer quad's two triangles in reverse order, so the side is
                // visible from inside as well as outside.
                triangles.Add(base2);
                triangles.Add(base1);

                triangles.Add(base2);
                triangles.Add(base3);
                triangles.Add(base1);
            }

            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Builds an uncached UV sphere, (latSegments + 1) × (lonSegments + 1) vertices, with every
        /// quad in both windings. The defaults give 165 vertices and 560 triangles, and no UVs are
        /// set.
        /// </summary>
        public static Mesh CreateDoubleSidedSphereMesh(float radius, int latSegments = 10, int lonSegments = 14)
        {
            Mesh mesh = new Mesh();
            mesh.name = "DoubleSidedSphere";

            System.Collections.Generic.List<Vector3> vertices = new System.Collections.Generic.List<Vector3>();
            System.Collections.Generic.List<int> triangles = new System.Collections.Generic.List<int>();

            for (int lat = 0; lat <= latSegments; lat++)
            {
                // theta goes from 0 at the +Y pole to π at the -Y pole. The first and last rows
                // each collapse to a single point.
                float theta = ((float)lat / latSegments) * Mathf.PI;
                float sinTheta = Mathf.Sin(theta);
                float cosTheta = Mathf.Cos(theta);

                for (int lon = 0; lon <= lonSegments; lon++)
                {
                    // lon runs to lonSegments inclusive, so each row repeats its first vertex at
                    // phi = 2π. Quads can then use lon + 1 without wrapping.
                    float phi = ((float)lon / lonSegments) * Mathf.PI * 2f;
                    float x = sinTheta * Mathf.Cos(phi) * radius;
                    float y = cosTheta * radius;
                    float z = sinTheta * Mathf.Sin(phi) * radius;
                    vertices.Add(new Vector3(x, y, z));
                }
            }

            for (int lat = 0; lat < latSegments; lat++)
            {
                for (int lon = 0; lon < lonSegments; lon++)
                {
                    // Each row has lonSegments + 1 vertices, so next is the same column one row
                    // further down. For lat 1, lon 2 with defaults, curr = 17 and next = 32.
                    int curr = lat * (lonSegments + 1) + lon;
                    int next = curr + lonSegments + 1;

                    triangles.Add(curr);
                    triangles.Add(next);
                    triangles.Add(curr + 1);

                    triangles.Add(curr + 1);
                    triangles.Add(next);
                    triangles.Add(next + 1);

                    // The same quad again with the opposite winding, which makes the sphere
                    // visible from inside too.
                    triangles.Add(curr);
                    triangles.Add(curr + 1);
                    triangles.Add(next);

                    triangles.Add(curr + 1);
                    triangles.Add(next + 1);
                    triangles.Add(next);
                }
            }

            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
