using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using UnityEngine.Rendering;

namespace UltraSlop
{
    /// <summary>
    /// Lidar challenge blackout:
    ///
    ///   The scene camera clears to solid black. A full-screen black quad in
    ///   front of it hides the level geometry.
    ///
    ///   Layer 31 holds the arms, weapons, the point cloud and shop terminals.
    ///   A separate ViewModel camera (copy of the main camera, cullingMask = Layer 31)
    ///   renders them on top, lit by its own directional light.
    ///
    /// Every GameObject moved to Layer 31 is remembered so its original layer can
    /// be restored when the challenge ends.
    /// </summary>
    public class LidarChallengeEffect : MonoBehaviour
    {
        public const int VIEWMODEL_LAYER = 31;

        public static LidarChallengeEffect Instance { get; private set; }
        public static bool IsActive { get; private set; }

        private Camera _cam;
        private Camera _viewModelCam;
        private GameObject _viewModelDirLight;
        private GameObject _blackoutQuad;
        private Material _blackoutMat;

        // Saved camera settings to restore on deactivate
        private CameraClearFlags _savedClearFlags;
        private Color _savedBgColor;
        private Color _savedAmbientLight;
        private bool _settingsSaved;
        private bool _terminalConfigured;
        private float _terminalScanTimer;

        // Original layers for each GameObject we moved (for restoration)
        private readonly Dictionary<GameObject, int> _originalLayers = new Dictionary<GameObject, int>();

        // =================================================================
        // INIT
        // =================================================================

        private void Awake()
        {
            // The most recently awakened component wins. A component added to a new main camera
            // replaces the reference to an older one.
            Instance = this;
            _cam = GetComponent<Camera>();
        }

        // =================================================================
        // PUBLIC API
        // =================================================================

        public static void Activate()
        {
            IsActive = true;
            // AddComponent runs Awake immediately, so Instance is set before ApplyBlackout is
            // called below.
            EnsureOnMainCamera();
            if (Instance != null)
                Instance.ApplyBlackout();
        }

        public static void Deactivate()
        {
            IsActive = false;

            if (Instance != null)
                Instance.RemoveBlackout();
            // The point cloud is emptied so no points remain from the finished round.
            if (LidarPointCloud.Instance != null)
                LidarPointCloud.Instance.Clear();
        }

        /// <summary>
        /// Ensures our component is attached to the current main camera
        /// and points at it.
        /// </summary>
        public static void EnsureOnMainCamera()
        {
            Camera mainCam = null;
            if (CameraController.Instance != null && CameraController.Instance.cam != null)
                mainCam = CameraController.Instance.cam;
            if (mainCam == null)
                mainCam = Camera.main;
            if (mainCam == null) return;

            var effect = mainCam.GetComponent<LidarChallengeEffect>();
            if (effect == null)
                effect = mainCam.gameObject.AddComponent<LidarChallengeEffect>();
            effect._cam = mainCam;
        }

        // =================================================================
        // PER-FRAME UPDATE
        // =================================================================

        private void Update()
        {
            // The component may sit on an object without a Camera. In that case it does nothing
            // until one appears.
            if (_cam == null)
            {
                _cam = GetComponent<Camera>();
                if (_cam == null) return;
            }

            if (ChallengeManager.CurrentChallenge == ChallengeMode.Lidar)
            {
                // Re-applies when the flag was cleared or the quad was deactivated, and
                // ApplyBlackout reuses existing objects. Calling it again is therefore cheap.
                if (!IsActive || _blackoutQuad == null || !_blackoutQuad.activeSelf)
                {
                    IsActive = true;
                    ApplyBlackout();
                }

                // Continuously re-apply Layer 31 to any weapon / arm models that
                // are loaded or equipped mid-round (weapon switches, new arm
                // spawns, etc.).
                UpdateArmAndWeaponLayers();

                // Scan for shop terminals until we find and configure them
                // (retries every 0.5s in case terminals spawn with a delay)
                if (!_terminalConfigured)
                {
                    _terminalScanTimer += Time.deltaTime;
                    // Time accumulates across frames, so the scan runs about twice a second, not
                    // every frame.
                    if (_terminalScanTimer >= 0.5f)
                    {
                        _terminalScanTimer = 0f;
                        // Only a found ShopZone ends the retries. ShopMother objects or matching
                        // canvases alone keep the scan running.
                        if (ConfigureTerminals())
                            _terminalConfigured = true;
                    }
                }
            }
            else
            {
                // Runs once when the challenge is left. The next frame finds IsActive false and
                // the quad hidden.
                if (IsActive || (_blackoutQuad != null && _blackoutQuad.activeSelf))
                    Deactivate();
            }
        }

        /// <summary>
        /// LateUpdate runs after Update scripts have changed the scene camera's FOV, so the copy
        /// sees this frame's values.
        /// </summary>
        private void LateUpdate()
        {
            if (ChallengeManager.CurrentChallenge == ChallengeMode.Lidar)
            {
                // Sync FOV and clip planes every frame so arms/UI stay aligned
                // with the scene camera when its FOV changes mid-round.
                if (_viewModelCam != null && _cam != null)
                {
                    _viewModelCam.fieldOfView = _cam.fieldOfView;
                    _viewModelCam.nearClipPlane = _cam.nearClipPlane;
                    _viewModelCam.farClipPlane  = _cam.farClipPlane;
                }
            }
        }

        // =================================================================
        // LAYER BLACKOUT
        // =================================================================

        private void ApplyBlackout()
        {
            if (_cam == null) { _cam = GetComponent<Camera>(); if (_cam == null) return; }

            // --- Save and set scene camera background (pure black) ---
            _terminalConfigured = false;
            // Together with the flag reset above, this restarts the terminal scan from zero on
            // every apply.
            _terminalScanTimer = 0f;
            // The values are captured once and the flag is never cleared here. Without the flag, a
            // second apply would save the black background and the raised ambient as the
            // originals.
            if (!_settingsSaved)
            {
                _savedClearFlags  = _cam.clearFlags;
                _savedBgColor     = _cam.backgroundColor;
                _savedAmbientLight = RenderSettings.ambientLight;
                _settingsSaved = true;
            }

            _cam.clearFlags      = CameraClearFlags.SolidColor;
            _cam.backgroundColor = Color.black;
            // Raise ambient light so the viewmodel textures stay readable
            RenderSettings.ambientLight = new Color(0.8f, 0.8f, 0.8f);

            // Keep collisions between layers 2 / 0 and the viewmodel layer enabled.
            try
            {
                // Passing false enables collisions. Objects moved to layer 31 keep colliding with
                // layers 0 and 2 as they did before the move.
                Physics.IgnoreLayerCollision(2, VIEWMODEL_LAYER, false);
                Physics.IgnoreLayerCollision(0, VIEWMODEL_LAYER, false);
            }
            catch { }
            // Arm/weapon layer reassignment is handled in UpdateArmAndWeaponLayers().

            // NEUTRALIZE DYNAMIC OUTLINE GLOW IN LIDAR MODE
            // Remove the game's outline command buffer from the camera so the
            // glow/highlight does not draw on top of the blackout.
            if (MonoSingleton<PostProcessV2_Handler>.Instance != null)
            {
                try
                {
                    var cbTraverse = Traverse.Create(MonoSingleton<PostProcessV2_Handler>.Instance).Field<UnityEngine.Rendering.CommandBuffer>("outlineCB");
                    if (cbTraverse?.Value != null)
                    {
                        // Must be the same camera event that RemoveBlackout re-adds it on.
                        _cam.RemoveCommandBuffer(UnityEngine.Rendering.CameraEvent.AfterEverything, cbTraverse.Value);
                    }
                }
                catch { }
            }

            // --- Create ViewModel camera if needed ---
            // A second camera renders Layer 31 (UI + arms + weapon) on top.
            // It matches the scene camera's FOV, so the weapon stays aligned.
            if (_viewModelCam == null)
            {
                GameObject vmCamGo = new GameObject("LidarViewModelCamera");
                // worldPositionStays false gives the child the camera's exact pose, so the two
                // views line up.
                vmCamGo.transform.SetParent(_cam.transform, false);
                _viewModelCam = vmCamGo.AddComponent<Camera>();

                // CopyFrom also copies clearFlags, cullingMask and depth, so the overrides below
                // must come after it.
                _viewModelCam.CopyFrom(_cam);              // same FOV, aspect, clip
                // Clearing depth only keeps the scene camera's black image. It also stops scene
                // depth from hiding the viewmodel.
                _viewModelCam.clearFlags     = CameraClearFlags.Depth;
                // Layer masks are bit fields. 1 << 31 is 0x80000000, which is int.MinValue, so
                // this mask selects layer 31 and nothing else. The light below uses the same value
                // for the same reason.
                _viewModelCam.cullingMask    = int.MinValue; // Layer 31 only
                // Higher depth = renders AFTER the scene camera
                _viewModelCam.depth          = _cam.depth + 1f;
            }
            // Re-enabled on every apply because RemoveBlackout only disables it.
            _viewModelCam.enabled = true;

            // --- Create ViewModel directional light for arms/weapon/shop screens ---
            // This light keeps the Layer 31 viewmodel from being pitch black.
            if (_viewModelDirLight == null)
            {
                _viewModelDirLight = new GameObject("LidarViewModelDirLight");
                _viewModelDirLight.transform.SetParent(_viewModelCam.transform, false);
                // Point down-and-slightly-left so arms, weapons and shop
                // terminals catch a clean warm highlight.
                _viewModelDirLight.transform.localRotation = Quaternion.Euler(50f, -30f, 0f);
                // The light object goes on layer 31 so it sits with the viewmodel it lights.
                _viewModelDirLight.layer = VIEWMODEL_LAYER;

                var vmLight = _viewModelDirLight.AddComponent<Light>();
                vmLight.type       = LightType.Directional;
                vmLight.color      = new Color(1f, 0.98f, 0.92f); // warm-white
                vmLight.intensity  = 1.3f;
                // The light must ONLY affect Layer 31 (viewmodel).
                vmLight.cullingMask = int.MinValue;
                vmLight.shadows    = LightShadows.None;
            }
            // Re-activated on every apply because RemoveBlackout only deactivates it.
            _viewModelDirLight.SetActive(true);

            // --- Create the full-screen blackout quad if needed ---
            if (_blackoutQuad == null)
            {
                _blackoutQuad = GameObject.CreatePrimitive(PrimitiveType.Quad);
                _blackoutQuad.name  = "LidarBlackoutQuad";
                // Keeping the quad off layer 31 means the viewmodel camera never draws it over the
                // arms.
                _blackoutQuad.layer = 0; // Default
                // 0.25m in front of camera
                _blackoutQuad.transform.SetParent(_cam.transform, false);
                // A 30 x 30 quad at 0.25 m reaches 15 m from centre, which covers a half-angle of
                // about atan(15/0.25) = 89 degrees. That covers any realistic FOV. The scene
                // camera's near clip plane must stay below 0.25, or the quad is clipped away
                // despite ZTest Always.
                _blackoutQuad.transform.localPosition = new Vector3(0f, 0f, 0.25f);
                _blackoutQuad.transform.localRotation = Quaternion.identity;
                _blackoutQuad.transform.localScale    = new Vector3(30f, 30f, 1f);

                // Remove the mesh collider so it doesn't block gameplay raycasts
                var col = _blackoutQuad.GetComponent<Collider>();
                // DestroyImmediate removes the collider in the same frame. Destroy would leave it
                // in place until the end of the frame.
                if (col != null) UnityEngine.Object.DestroyImmediate(col);

                // Solid black material drawn over everything (no depth write, depth test always passes).
                var maskShader = Shader.Find("GUI/Text Shader") ?? Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("UI/Default") ?? Shader.Find("Unlit/Color");
                _blackoutMat = new Material(maskShader);
                _blackoutMat.mainTexture  = Texture2D.whiteTexture;
                _blackoutMat.color        = Color.black;
                // 3200 is past the Transparent queue (3000), so opaque and ordinary transparent
                // geometry are already drawn when the quad covers them.
                _blackoutMat.renderQueue  = 3200; // after geometry, before UI overlays
                // These two settings only take effect if the shader that was found reads _ZWrite
                // and _ZTest.
                _blackoutMat.SetInt("_ZWrite", 0);
                _blackoutMat.SetInt("_ZTest", (int)CompareFunction.Always);

                var renderer = _blackoutQuad.GetComponent<Renderer>();
                renderer.material               = _blackoutMat;
                renderer.shadowCastingMode      = ShadowCastingMode.Off;
                renderer.receiveShadows         = false;
            }

            // Re-activated on every apply because RemoveBlackout only hides the quad.
            _blackoutQuad.SetActive(true);

            // Move the viewmodel meshes onto Layer 31; Update() keeps retrying while active.
            UpdateArmAndWeaponLayers();

            // Configure shop terminals right away if they already exist
            if (ConfigureTerminals())
                _terminalConfigured = true;
        }

        public void UpdateArmAndWeaponLayers()
        {
            // 1. Arms — every spawned hand mesh lands on Layer 31
            try
            {
                FistControl fc = MonoSingleton<FistControl>.Instance;
                if (fc != null)
                {
                    // spawnedArms is read by name through reflection. If the field is missing,
                    // arms stay on their layer and the catch hides the error.
                    var arms = Traverse.Create(fc).Field<System.Collections.Generic.List<GameObject>>("spawnedArms")?.Value;
                    if (arms != null)
                    {
                        for (int i = 0; i < arms.Count; i++)
                            if (arms[i] != null)
                                SetLayerRecursively(arms[i], VIEWMODEL_LAYER);
                    }
                }
            }
            catch { }

            // 2. Every weapon model (GunControl may hold all weapons, not just the active one)
            try
            {
                GunControl gc = MonoSingleton<GunControl>.Instance;
                if (gc != null)
                {
                    if (gc.allWeapons != null)
                    {
                        for (int i = 0; i < gc.allWeapons.Count; i++)
                            if (gc.allWeapons[i] != null)
                                SetLayerRecursively(gc.allWeapons[i], VIEWMODEL_LAYER);
                    }
                    // currentWeapon is handled separately in case it is not in allWeapons.
                    if (gc.currentWeapon != null)
                        SetLayerRecursively(gc.currentWeapon, VIEWMODEL_LAYER);
                }
            }
            catch { }

            // 3. Our own point cloud always renders on Layer 31
            try
            {
                if (LidarPointCloud.Instance != null)
                    SetLayerRecursively(LidarPointCloud.Instance.gameObject, VIEWMODEL_LAYER);
            }
            catch { }
        }

        // =================================================================
        // SHOP TERMINAL FIX — render vendor UI/screens on Layer 31
        // =================================================================

        public bool ConfigureTerminals()
        {
            bool anyFound = false;
            try
            {
                // Find ShopZone components even if currently disabled in the hierarchy.
                ShopZone[] zones = UnityEngine.Object.FindObjectsOfType<ShopZone>(true);
                if (zones != null && zones.Length > 0)
                {
                    foreach (var sz in zones)
                    {
                        if (sz == null) continue;
                        anyFound = true;
                        ConfigureSingleShop(sz);
                    }
                }

                // Also find ShopMother terminal controllers and mark their entire model root on Layer 31.
                ShopMother[] mothers = UnityEngine.Object.FindObjectsOfType<ShopMother>(true);
                if (mothers != null && mothers.Length > 0)
                {
                    foreach (var sm in mothers)
                    {
                        if (sm == null) continue;
                        SetLayerRecursively(sm.gameObject, VIEWMODEL_LAYER);
                    }
                }

                // ADDITIONAL SWEEP: Locate any 3D terminal canvas panels dealing with shop contents or tips.
                Canvas[] allCanvases = UnityEngine.Object.FindObjectsOfType<Canvas>(true);
                if (allCanvases != null)
                {
                    foreach (var cv in allCanvases)
                    {
                        if (cv == null) continue;
                        string low = cv.name.ToLowerInvariant();
                        if (low.Contains("shop") || low.Contains("terminal") || low.Contains("tip") || 
                            cv.GetComponentInParent<ShopZone>() != null || cv.GetComponentInParent<ShopMother>() != null)
                        {
                            // Moving a world-space canvas to 31 is not enough on its own. Pointing
                            // it at the viewmodel camera keeps its camera consistent with the
                            // camera that draws it.
                            SetLayerRecursively(cv.gameObject, VIEWMODEL_LAYER);
                            if (_viewModelCam != null)
                                cv.worldCamera = _viewModelCam;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("[UltraSlop] ConfigureTerminals error: " + ex.Message);
            }
            return anyFound;
        }

        private void ConfigureSingleShop(ShopZone sz)
        {
            if (sz == null) return;
            Plugin.Log.LogInfo("[UltraSlop] Configuring shop terminal: '" + sz.gameObject.name + "', parent: '" + sz.transform.parent?.name + "'");

            // Put the shop zone's whole subtree on Layer 31
            SetLayerRecursively(sz.gameObject, VIEWMODEL_LAYER);

            // Move shop UI Canvas onto 31
            Canvas cc = sz.GetComponentInChildren<Canvas>(true);
            if (cc == null)
                cc = Traverse.Create(sz).Field<Canvas>("shopCanvas")?.Value;
            Canvas shopCanvas = cc;
            if (shopCanvas != null)
            {
                SetLayerRecursively(shopCanvas.gameObject, VIEWMODEL_LAYER);
                if (_viewModelCam != null)
                    shopCanvas.worldCamera = _viewModelCam;
            }

            // Tip of the day display
            if (sz.tipOfTheDay != null)
                SetLayerRecursively(sz.tipOfTheDay.gameObject, VIEWMODEL_LAYER);

            // Shop terminals are typically parented to a terminal model root.
            Transform parent = sz.transform.parent;
            if (parent != null)
            {
                // Every "workshop" name also contains "shop", hence the explicit exclusion below.
                string pName = parent.name.ToLowerInvariant();
                // Target terminal names explicitly to avoid accidentally hijacking the workshop!
                if (pName.Contains("terminal") || (pName.Contains("shop") && !pName.Contains("workshop")))
                {
                    Plugin.Log.LogInfo("[UltraSlop] Parent is terminal kiosk: '" + parent.name + "', setting to layer 31");
                    SetLayerRecursively(parent.gameObject, VIEWMODEL_LAYER);

                    // Also check higher ancestors if we're deep in a model rig
                    if (parent.parent != null && parent.parent.name.ToLowerInvariant().Contains("terminal"))
                        SetLayerRecursively(parent.parent.gameObject, VIEWMODEL_LAYER);
                }
                else
                {
                    // Loop through siblings and locate other terminal parts (e.g. "Screen", "Kiosk", "Monitor")
                    for (int i = 0; i < parent.childCount; i++)
                    {
                        var sibling = parent.GetChild(i);
                        if (sibling == null) continue;
                        string sName = sibling.name.ToLowerInvariant();
                        if (sName.Contains("terminal") || sName.Contains("shop") || sName.Contains("screen") ||
                            sName.Contains("kiosk") || sName.Contains("monitor") || sName.Contains("tip") ||
                            sName.Contains("draw") || sibling.GetComponentInChildren<ShopZone>() != null || 
                            sibling.GetComponentInChildren<ShopMother>() != null)
                        {
                            Plugin.Log.LogInfo("[UltraSlop] Found terminal sibling under '" + parent.name + "': '" + sibling.name + "'");
                            SetLayerRecursively(sibling.gameObject, VIEWMODEL_LAYER);
                        }
                    }
                }
            }
        }

        // --- helpers -------------------------------------------------------

        private void SetLayerRecursively(GameObject obj, int layer)
        {
            if (obj == null) return;
            // Objects already on the target layer are not recorded, so restore leaves them as they
            // are. Recursion still continues into their children.
            if (obj.layer != layer)
            {
                // Only the first layer seen is stored. Update() calls this every frame, so
                // overwriting would record 31 as the "original" and restore would then leave the
                // object on 31.
                if (!_originalLayers.ContainsKey(obj))
                    _originalLayers[obj] = obj.layer;
                obj.layer = layer;
            }
            Transform t = obj.transform;
            for (int i = 0; i < t.childCount; i++)
            {
                var child = t.GetChild(i);
                if (child != null) SetLayerRecursively(child.gameObject, layer);
            }
        }

        // Unlike SetLayerRecursively, this records nothing and leaves objects on any other layer,
        // so the layers just restored stay.
        private void ResetViewModelLayer(GameObject obj)
        {
            if (obj == null) return;
            if (obj.layer == VIEWMODEL_LAYER)
                obj.layer = 0;
            Transform t = obj.transform;
            for (int i = 0; i < t.childCount; i++)
            {
                var child = t.GetChild(i);
                if (child != null) ResetViewModelLayer(child.gameObject);
            }
        }

        // =================================================================
        // RESTORE
        // =================================================================

        private void RemoveBlackout()
        {
            _terminalConfigured = false;
            // Hide our blackout quad
            if (_blackoutQuad != null)
                _blackoutQuad.SetActive(false);

            // Hide our ViewModel camera
            if (_viewModelCam != null)
                _viewModelCam.enabled = false;
                
            // Hide the viewmodel light
            if (_viewModelDirLight != null)
                _viewModelDirLight.SetActive(false);

            // Move everything we touched back to its original layer
            foreach (var kvp in _originalLayers)
            {
                // Unity's overloaded null check skips objects destroyed since they were recorded.
                if (kvp.Key != null)
                    kvp.Key.layer = kvp.Value;
            }
            _originalLayers.Clear();

            // Safety: weapon, arm and point-cloud objects still on the viewmodel layer go back to
            // default
            if (MonoSingleton<GunControl>.Instance != null)
                ResetViewModelLayer(MonoSingleton<GunControl>.Instance.gameObject);
            if (MonoSingleton<FistControl>.Instance != null)
                ResetViewModelLayer(MonoSingleton<FistControl>.Instance.gameObject);
            if (LidarPointCloud.Instance != null)
                ResetViewModelLayer(LidarPointCloud.Instance.gameObject);

            // Restore scene camera settings
            if (_cam != null && _settingsSaved)
            {
                _cam.clearFlags      = _savedClearFlags;
                _cam.backgroundColor = _savedBgColor;
                RenderSettings.ambientLight = _savedAmbientLight;
            }

            // Restore dynamic outline CommandBuffer
            if (MonoSingleton<PostProcessV2_Handler>.Instance != null && _cam != null)
            {
                try
                {
                    var cbTraverse = Traverse.Create(MonoSingleton<PostProcessV2_Handler>.Instance).Field<UnityEngine.Rendering.CommandBuffer>("outlineCB");
                    if (cbTraverse?.Value != null)
                    {
                        // Removing first means the buffer is attached exactly once, whether or not
                        // it was still attached. Removing a buffer that is not attached does
                        // nothing.
                        _cam.RemoveCommandBuffer(UnityEngine.Rendering.CameraEvent.AfterEverything, cbTraverse.Value);
                        _cam.AddCommandBuffer(UnityEngine.Rendering.CameraEvent.AfterEverything, cbTraverse.Value);
                    }
                }
                catch { }
            }
        }

        private void OnDestroy()
        {
            // Layers and camera settings are restored before the objects that made the change are
            // destroyed.
            RemoveBlackout();

            if (_viewModelDirLight != null)
            {
                Destroy(_viewModelDirLight);
                _viewModelDirLight = null;
            }
            if (_viewModelCam != null)
            {
                // The light is a child of this camera object, so it would go with it. It was
                // destroyed explicitly above anyway.
                Destroy(_viewModelCam.gameObject);
                _viewModelCam = null;
            }
            if (_blackoutQuad != null)
            {
                Destroy(_blackoutQuad);
                _blackoutQuad = null;
            }
            if (_blackoutMat != null)
            {
                Destroy(_blackoutMat);
                _blackoutMat = null;
            }
        }
    }
}
