/*
 * Builds the hand-held tool visuals (a washer with three nozzles, a vacuum, a fishing rod and a
 * soap bar) as GameObject hierarchies under a hand bone. It also styles a LineRenderer and
 * provides a depth-first child search. The Create*Visual methods fetch shared materials and meshes
 * from lazy getters that fill static fields on first use. Meshes come from OBJ text stored as
 * embedded assembly resources and go through GetResourceString, GetResourceBytes and ParseObj,
 * except the soap bar, which is generated in code. Most materials try the psx vertex-lit shaders
 * first, turn off culling and are pushed through MakeAlwaysOnTop, so the held tool draws over the
 * scene.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltraSlop
{
    /// <summary>
    /// Every getter caches its result in a static field, so the fallbackShader argument only
    /// affects the first call that creates a given material. Later calls return the existing
    /// instance whatever shader they pass.
    /// </summary>
    public static class CleaningModelHelper
    {
        /// <summary>
        /// Each mesh field is filled by its getter on first use and is then shared by every visual
        /// built afterwards. Destroying a created visual does not destroy these meshes.
        /// </summary>
        private static Mesh washerMesh;
        private static Mesh nozzle1Mesh;
        private static Mesh nozzle2Mesh;
        private static Mesh nozzle3Mesh;
        private static Mesh vacuumMesh;
        private static Mesh rodCylinderMesh;
        private static Mesh rodCylinder1Mesh;
        private static Mesh rodCylinder2Mesh;
        private static Mesh rodHookMesh;
        /// <summary>
        /// Materials are shared by reference across all visuals, so changing a property on one (for
        /// example its color) changes every tool that uses it.
        /// </summary>
        private static Material washerMaterial;
        private static Material vacuumMaterial;
        private static Material rodBlankMaterial;
        private static Material rodGripMaterial;
        private static Material rodSpoolMaterial;
        private static Material rodReelMaterial;
        private static Material hookMaterial;
        private static Mesh soapMesh;
        private static Material soapMaterial;

        public static Mesh GetWasherMesh()
        {
            // A missing resource still yields a non-null empty mesh from LoadMeshFromResource, so
            // the field gets filled and the failed load, with its error log, is not repeated.
            return washerMesh ?? (washerMesh = LoadMeshFromResource("Washer.obj", "Washer"));
        }

        public static Mesh GetNozzle1Mesh()
        {
            return nozzle1Mesh ?? (nozzle1Mesh = LoadMeshFromResource("Nozzle1.obj", "Nozzle1"));
        }

        public static Mesh GetNozzle2Mesh()
        {
            return nozzle2Mesh ?? (nozzle2Mesh = LoadMeshFromResource("Nozzle2.obj", "Nozzle2"));
        }

        public static Mesh GetNozzle3Mesh()
        {
            return nozzle3Mesh ?? (nozzle3Mesh = LoadMeshFromResource("Nozzle3.obj", "Nozzle3"));
        }

        public static Mesh GetVacuumMesh()
        {
            return vacuumMesh ?? (vacuumMesh = LoadMeshFromResource("Vacuum.obj", "Vacuum"));
        }

        public static Mesh GetRodCylinderMesh()
        {
            return rodCylinderMesh ?? (rodCylinderMesh = LoadMeshFromResource("Rod_Cylinder.obj", "Rod_Cylinder"));
        }

        public static Mesh GetRodCylinder1Mesh()
        {
            return rodCylinder1Mesh ?? (rodCylinder1Mesh = LoadMeshFromResource("Rod_Cylinder1.obj", "Rod_Cylinder1"));
        }

        public static Mesh GetRodCylinder2Mesh()
        {
            return rodCylinder2Mesh ?? (rodCylinder2Mesh = LoadMeshFromResource("Rod_Cylinder2.obj", "Rod_Cylinder2"));
        }

        public static Mesh GetRodHookMesh()
        {
            return rodHookMesh ?? (rodHookMesh = LoadMeshFromResource("Rod_Hook.obj", "Rod_Hook"));
        }

        public static Material GetWasherMaterial(Shader fallbackShader = null)
        {
            if (washerMaterial != null) return washerMaterial;

            // Shader.Find returns null for a shader that isn't loaded, so the chain takes the
            // first one found. The caller's fallbackShader is used only when neither psx shader
            // exists, and Standard is the last resort.
            Shader shader = Shader.Find("psx/vertexlit/vertexlit-nocull")
                         ?? Shader.Find("psx/vertexlit/vertexlit")
                         ?? fallbackShader
                         ?? Shader.Find("Standard");

            washerMaterial = new Material(shader)
            {
                name = "M_Washer",
                mainTexture = LoadTextureFromResource("T_Washer.png")
            };
            
            // Ensure double-sided rendering and fix backface culling visibility
            washerMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            // 0 is the numeric value of CullMode.Off, so this writes the same setting as the line
            // above, as a float property.
            washerMaterial.SetFloat("_Cull", 0f);
            // Marks the material double-sided for global illumination, matching the culling being
            // off.
            washerMaterial.doubleSidedGI = true;
            // Called last so that the render queue and depth test it sets are applied to the
            // finished material.
            MakeAlwaysOnTop(washerMaterial);
            
            return washerMaterial;
        }

        /// <summary>
        /// Same construction as GetWasherMaterial. Only the material name and the embedded texture
        /// differ.
        /// </summary>
        public static Material GetVacuumMaterial(Shader fallbackShader = null)
        {
            if (vacuumMaterial != null) return vacuumMaterial;

            Shader shader = Shader.Find("psx/vertexlit/vertexlit-nocull")
                         ?? Shader.Find("psx/vertexlit/vertexlit")
                         ?? fallbackShader
                         ?? Shader.Find("Standard");

            vacuumMaterial = new Material(shader)
            {
                name = "M_Vacuum",
                mainTexture = LoadTextureFromResource("T_Vacuum.png")
            };
            
            // Ensure double-sided rendering and fix backface culling visibility
            vacuumMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            vacuumMaterial.SetFloat("_Cull", 0f);
            vacuumMaterial.doubleSidedGI = true;
            MakeAlwaysOnTop(vacuumMaterial);
            
            return vacuumMaterial;
        }

        /// <summary>
        /// Returns a new root that the caller owns. When handBone is null the root stays at scene
        /// level, and the local values below then act as world values. The washer body and all
        /// three nozzles share one material instance.
        /// </summary>
        public static GameObject CreateWasherVisual(Transform handBone, Shader shader = null)
        {
            Material material = GetWasherMaterial(shader);

            GameObject wrapper = new GameObject("Cleaner_Washer_Root");
            if (handBone != null) wrapper.transform.SetParent(handBone, false);
            // The same position, rotation and scale are used for the roots of all four
            // Create*Visual methods, so every tool sits in the same grip pose relative to the hand
            // bone.
            wrapper.transform.localPosition = new Vector3(-0.00918f, 0.06728f, -0.00381f);
            wrapper.transform.localRotation = new Quaternion(0.05026f, 0.05073f, 0.70205f, -0.70854f);
            // Negative scale on all three axes mirrors the children and reverses their triangle
            // winding. The materials disable culling and the loaded meshes carry both windings, so
            // faces remain visible.
            wrapper.transform.localScale = new Vector3(-0.2597f, -0.2758f, -0.2758f);

            GameObject washer = new GameObject("Washer");
            washer.transform.SetParent(wrapper.transform, false);
            washer.transform.localPosition = new Vector3(-0.1087f, -0.0115f, 0.0f);
            washer.transform.localRotation = Quaternion.Euler(-90.0f, 0.0f, 0.0f);
            washer.transform.localScale = Vector3.one;
            MeshFilter mfWasher = washer.AddComponent<MeshFilter>();
            mfWasher.sharedMesh = GetWasherMesh();
            MeshRenderer mrWasher = washer.AddComponent<MeshRenderer>();
            mrWasher.sharedMaterial = material;

            // All three nozzles share the same local position. Only Nozzle1 is active at creation;
            // to show another nozzle, a caller has to toggle which child is active.
            GameObject nozzle1 = new GameObject("Nozzle1");
            nozzle1.transform.SetParent(wrapper.transform, false);
            nozzle1.transform.localPosition = new Vector3(0.14224f, 0.04341f, 0.0f);
            nozzle1.transform.localRotation = Quaternion.Euler(-90.0f, 0.0f, 0.0f);
            nozzle1.transform.localScale = Vector3.one;
            MeshFilter mfN1 = nozzle1.AddComponent<MeshFilter>();
            mfN1.sharedMesh = GetNozzle1Mesh();
            MeshRenderer mrN1 = nozzle1.AddComponent<MeshRenderer>();
            mrN1.sharedMaterial = material;
            nozzle1.SetActive(true);

            GameObject nozzle2 = new GameObject("Nozzle2");
            nozzle2.transform.SetParent(wrapper.transform, false);
            nozzle2.transform.localPosition = new Vector3(0.14224f, 0.04341f, 0.0f);
            // Unlike Nozzle1 and Nozzle3, this nozzle keeps the identity rotation instead of the
            // -90° X turn.
            nozzle2.transform.localRotation = Quaternion.identity;
            nozzle2.transform.localScale = Vector3.one;
            MeshFilter mfN2 = nozzle2.AddComponent<MeshFilter>();
            mfN2.sharedMesh = GetNozzle2Mesh();
            MeshRenderer mrN2 = nozzle2.AddComponent<MeshRenderer>();
            mrN2.sharedMaterial = material;
            nozzle2.SetActive(false);

            GameObject nozzle3 = new GameObject("Nozzle3");
            nozzle3.transform.SetParent(wrapper.transform, false);
            nozzle3.transform.localPosition = new Vector3(0.14224f, 0.04341f, 0.0f);
            nozzle3.transform.localRotation = Quaternion.Euler(-90.0f, 0.0f, 0.0f);
            nozzle3.transform.localScale = Vector3.one;
            MeshFilter mfN3 = nozzle3.AddComponent<MeshFilter>();
            mfN3.sharedMesh = GetNozzle3Mesh();
            MeshRenderer mrN3 = nozzle3.AddComponent<MeshRenderer>();
            mrN3.sharedMaterial = material;
            nozzle3.SetActive(false);

            return wrapper;
        }

        /// <summary>
        /// Single-mesh variant of CreateWasherVisual. It uses the same root pose, and the vacuum
        /// body is offset inside the root.
        /// </summary>
        public static GameObject CreateVacuumVisual(Transform handBone, Shader shader = null)
        {
            Material material = GetVacuumMaterial(shader);

            GameObject wrapper = new GameObject("Cleaner_Vacuum_Root");
            if (handBone != null) wrapper.transform.SetParent(handBone, false);
            wrapper.transform.localPosition = new Vector3(-0.00918f, 0.06728f, -0.00381f);
            wrapper.transform.localRotation = new Quaternion(0.05026f, 0.05073f, 0.70205f, -0.70854f);
            wrapper.transform.localScale = new Vector3(-0.2597f, -0.2758f, -0.2758f);

            GameObject vacuum = new GameObject("Vacuum");
            vacuum.transform.SetParent(wrapper.transform, false);
            vacuum.transform.localPosition = new Vector3(-0.05f, -0.012f, 0.0f);
            vacuum.transform.localRotation = Quaternion.Euler(-90.0f, 0.0f, 0.0f);
            vacuum.transform.localScale = Vector3.one;
            MeshFilter mfVac = vacuum.AddComponent<MeshFilter>();
            mfVac.sharedMesh = GetVacuumMesh();
            MeshRenderer mrVac = vacuum.AddComponent<MeshRenderer>();
            mrVac.sharedMaterial = material;

            return wrapper;
        }

        /// <summary>
        /// The four rod materials follow the washer pattern and set the color to white. With
        /// shaders that multiply the texture by the color, the embedded texture then shows
        /// unchanged.
        /// </summary>
        public static Material GetRodBlankMaterial(Shader fallbackShader = null)
        {
            if (rodBlankMaterial != null) return rodBlankMaterial;

            Shader shader = Shader.Find("psx/vertexlit/vertexlit-nocull")
                         ?? Shader.Find("psx/vertexlit/vertexlit")
                         ?? fallbackShader
                         ?? Shader.Find("Standard");

            rodBlankMaterial = new Material(shader)
            {
                name = "M_FishingRod_Blank",
                mainTexture = LoadTextureFromResource("T_RodBlank.png"),
                color = Color.white
            };

            rodBlankMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            rodBlankMaterial.SetFloat("_Cull", 0f);
            rodBlankMaterial.doubleSidedGI = true;
            MakeAlwaysOnTop(rodBlankMaterial);

            return rodBlankMaterial;
        }

        public static Material GetRodGripMaterial(Shader fallbackShader = null)
        {
            if (rodGripMaterial != null) return rodGripMaterial;

            Shader shader = Shader.Find("psx/vertexlit/vertexlit-nocull")
                         ?? Shader.Find("psx/vertexlit/vertexlit")
                         ?? fallbackShader
                         ?? Shader.Find("Standard");

            rodGripMaterial = new Material(shader)
            {
                name = "M_FishingRod_Grip",
                mainTexture = LoadTextureFromResource("T_RodRubber.png"),
                color = Color.white
            };

            rodGripMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            rodGripMaterial.SetFloat("_Cull", 0f);
            rodGripMaterial.doubleSidedGI = true;
            MakeAlwaysOnTop(rodGripMaterial);

            return rodGripMaterial;
        }

        public static Material GetRodSpoolMaterial(Shader fallbackShader = null)
        {
            if (rodSpoolMaterial != null) return rodSpoolMaterial;

            Shader shader = Shader.Find("psx/vertexlit/vertexlit-nocull")
                         ?? Shader.Find("psx/vertexlit/vertexlit")
                         ?? fallbackShader
                         ?? Shader.Find("Standard");

            rodSpoolMaterial = new Material(shader)
            {
                name = "M_FishingRod_Spool",
                mainTexture = LoadTextureFromResource("T_RodSpool.png"),
                color = Color.white
            };

            rodSpoolMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            rodSpoolMaterial.SetFloat("_Cull", 0f);
            rodSpoolMaterial.doubleSidedGI = true;
            MakeAlwaysOnTop(rodSpoolMaterial);

            return rodSpoolMaterial;
        }

        public static Material GetRodReelMaterial(Shader fallbackShader = null)
        {
            if (rodReelMaterial != null) return rodReelMaterial;

            Shader shader = Shader.Find("psx/vertexlit/vertexlit-nocull")
                         ?? Shader.Find("psx/vertexlit/vertexlit")
                         ?? fallbackShader
                         ?? Shader.Find("Standard");

            rodReelMaterial = new Material(shader)
            {
                name = "M_FishingRod_Reel",
                mainTexture = LoadTextureFromResource("T_RodReel.png"),
                color = Color.white
            };

            rodReelMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            rodReelMaterial.SetFloat("_Cull", 0f);
            rodReelMaterial.doubleSidedGI = true;
            MakeAlwaysOnTop(rodReelMaterial);

            return rodReelMaterial;
        }

        /// <summary>
        /// Returns the same cached instance as GetRodBlankMaterial, so both names refer to one
        /// material.
        /// </summary>
        public static Material GetFishingRodMaterial(Shader fallbackShader = null)
        {
            return GetRodBlankMaterial(fallbackShader);
        }

        /// <summary>
        /// First looks for an already loaded material called GreenArm (case-insensitive). Only if
        /// none exists does it build a plain tinted material. Whichever is found first is cached
        /// for all later calls.
        /// </summary>
        public static Material GetHookMaterial(Shader fallbackShader = null)
        {
            if (hookMaterial != null) return hookMaterial;

            // FindObjectsOfTypeAll also returns asset and inactive objects, so a material can
            // match without being used in the current scene.
            Material[] loaded = Resources.FindObjectsOfTypeAll<Material>();
            if (loaded != null)
            {
                foreach (Material mat in loaded)
                {
                    if (mat != null && mat.name.Equals("GreenArm", StringComparison.OrdinalIgnoreCase))
                    {
                        // The found material belongs to the game and is used by reference, not
                        // copied. Anything done to hookMaterial also affects whatever else renders
                        // with GreenArm.
                        hookMaterial = mat;
                        return hookMaterial;
                    }
                }
            }

            Shader shader = Shader.Find("psx/vertexlit/vertexlit-nocull")
                         ?? Shader.Find("psx/vertexlit/vertexlit")
                         ?? fallbackShader
                         ?? Shader.Find("Standard");

            // The fallback has no texture, only a green tint. It is not passed to MakeAlwaysOnTop,
            // so it keeps the shader's default render queue and depth test.
            hookMaterial = new Material(shader)
            {
                name = "M_Hook",
                color = new Color(0.2f, 0.85f, 0.45f, 1.0f)
            };
            
            hookMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            hookMaterial.SetFloat("_Cull", 0f);

            return hookMaterial;
        }

        /// <summary>
        /// Styles a line renderer in three tiers. First it copies the look of the HookArm's own
        /// LineRenderer. Failing that, it uses the first loaded material whose name contains "hook"
        /// or "cable". As a last resort it creates a new green particle material. A null lr is
        /// ignored.
        /// </summary>
        public static void ApplyWhiplashLineVisual(LineRenderer lr)
        {
            if (lr == null) return;

            // When the singleton instance is null, any loaded HookArm is used instead, including
            // inactive ones found by FindObjectsOfTypeAll; the first in the array wins.
            HookArm hookInst = MonoSingleton<HookArm>.Instance;
            if (hookInst == null)
            {
                HookArm[] loadedHooks = Resources.FindObjectsOfTypeAll<HookArm>();
                if (loadedHooks != null && loadedHooks.Length > 0)
                {
                    hookInst = loadedHooks[0];
                }
            }

            LineRenderer hookLine = hookInst != null ? hookInst.GetComponent<LineRenderer>() : null;
            if (hookLine != null)
            {
                lr.sharedMaterial = hookLine.sharedMaterial;
                lr.textureMode = hookLine.textureMode;
                // The copied line is slightly thinner. For example, a hook width multiplier of 0.1
                // gives 0.09 here.
                lr.widthMultiplier = hookLine.widthMultiplier * 0.9f;
                lr.alignment = hookLine.alignment;
                lr.colorGradient = hookLine.colorGradient;
                lr.numCapVertices = hookLine.numCapVertices;
                lr.numCornerVertices = hookLine.numCornerVertices;
            }
            else
            {
                Material[] loaded = Resources.FindObjectsOfTypeAll<Material>();
                if (loaded != null)
                {
                    foreach (Material mat in loaded)
                    {
                        // The match is a case-insensitive substring test, so names such as
                        // "HookChain" or "SteelCable" both qualify. The loop stops at the first
                        // match in array order.
                        if (mat != null && (mat.name.IndexOf("hook", StringComparison.OrdinalIgnoreCase) >= 0 || mat.name.IndexOf("cable", StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            lr.sharedMaterial = mat;
                            lr.textureMode = LineTextureMode.Tile;
                            // This branch sets only the multiplier and leaves the renderer's width
                            // curve and colors as they were.
                            lr.widthMultiplier = 0.08f;
                            return;
                        }
                    }
                }

                // Assigning lr.material gives this renderer its own new material on every call
                // that reaches this branch. The fixed widths replace the multiplier-based width
                // used in the other branches.
                lr.material = new Material(Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Standard"));
                lr.textureMode = LineTextureMode.Tile;
                lr.startWidth = 0.07f;
                lr.endWidth = 0.07f;
                lr.startColor = new Color(0.2f, 0.9f, 0.45f, 1.0f);
                lr.endColor = new Color(0.2f, 0.9f, 0.45f, 1.0f);
            }
        }

        /// <summary>
        /// Builds the rod from three meshes under a container and returns the root. rodTip receives
        /// the "Tip" transform, which is parented to the main cylinder and therefore follows any
        /// movement of the rod.
        /// </summary>
        public static GameObject CreateFishingRodVisual(Transform handBone, Shader shader, out Transform rodTip)
        {
            Material blankMat = GetRodBlankMaterial(shader);
            Material gripMat = GetRodGripMaterial(shader);
            Material spoolMat = GetRodSpoolMaterial(shader);
            Material reelMat = GetRodReelMaterial(shader);

            GameObject wrapper = new GameObject("Cleaner_FishingRod_Root");
            if (handBone != null) wrapper.transform.SetParent(handBone, false);
            wrapper.transform.localPosition = new Vector3(-0.00918f, 0.06728f, -0.00381f);
            wrapper.transform.localRotation = new Quaternion(0.05026f, 0.05073f, 0.70205f, -0.70854f);
            wrapper.transform.localScale = new Vector3(-0.2597f, -0.2758f, -0.2758f);

            GameObject rodContainer = new GameObject("RodContainer");
            rodContainer.transform.SetParent(wrapper.transform, false);
            rodContainer.transform.localPosition = new Vector3(-0.06f, -0.015f, 0.01f);
            rodContainer.transform.localRotation = Quaternion.Euler(0f, 10f, -32f);
            // The container's 0.18 scale and the cylinders' 100 scale combine with the root scale.
            // On X, 0.2597 × 0.18 × 100 ≈ 4.67, and on Y and Z 0.2758 × 0.18 × 100 ≈ 4.96. The
            // mesh units are therefore magnified about five times relative to the hand bone.
            rodContainer.transform.localScale = new Vector3(0.18f, 0.18f, 0.18f);

            GameObject rodCylinderObj = new GameObject("Cylinder");
            rodCylinderObj.transform.SetParent(rodContainer.transform, false);
            rodCylinderObj.transform.localPosition = Vector3.zero;
            rodCylinderObj.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            rodCylinderObj.transform.localScale = new Vector3(100, 100, 100);

            MeshFilter rodCylinderMf = rodCylinderObj.AddComponent<MeshFilter>();
            Mesh cyl = GetRodCylinderMesh();
            rodCylinderMf.sharedMesh = cyl;

            MeshRenderer rodCylinderMr = rodCylinderObj.AddComponent<MeshRenderer>();
            // The two materials bind to submeshes 0 and 1 in order. ParseObj creates those
            // submeshes in the order the groups appear in Rod_Cylinder.obj, so blank goes to the
            // first group and grip to the second.
            rodCylinderMr.sharedMaterials = new Material[] { blankMat, gripMat };

            GameObject tipObj = new GameObject("Tip");
            tipObj.transform.SetParent(rodCylinderObj.transform, false);
            // This offset is in the cylinder's own mesh units, so it scales by 100 along with the
            // cylinder.
            tipObj.transform.localPosition = new Vector3(-0.00094f, 0.00040f, 0.03586f);
            tipObj.transform.localRotation = Quaternion.identity;
            tipObj.transform.localScale = Vector3.one;
            rodTip = tipObj.transform;

            GameObject rodCylinder1Obj = new GameObject("Cylinder.001");
            rodCylinder1Obj.transform.SetParent(rodContainer.transform, false);
            // Offsets of the spool and reel are in container units, before the children's ×100
            // scale is applied.
            rodCylinder1Obj.transform.localPosition = new Vector3(0f, 0f, -0.035568f);
            rodCylinder1Obj.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            rodCylinder1Obj.transform.localScale = new Vector3(100, 100, 100);

            MeshFilter rodCylinder1Mf = rodCylinder1Obj.AddComponent<MeshFilter>();
            rodCylinder1Mf.sharedMesh = GetRodCylinder1Mesh();
            MeshRenderer rodCylinder1Mr = rodCylinder1Obj.AddComponent<MeshRenderer>();
            rodCylinder1Mr.sharedMaterial = spoolMat;

            GameObject rodCylinder2Obj = new GameObject("Cylinder.002");
            rodCylinder2Obj.transform.SetParent(rodContainer.transform, false);
            rodCylinder2Obj.transform.localPosition = new Vector3(-0.224952f, 0f, 0f);
            rodCylinder2Obj.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            rodCylinder2Obj.transform.localScale = new Vector3(100, 100, 100);

            MeshFilter rodCylinder2Mf = rodCylinder2Obj.AddComponent<MeshFilter>();
            rodCylinder2Mf.sharedMesh = GetRodCylinder2Mesh();
            MeshRenderer rodCylinder2Mr = rodCylinder2Obj.AddComponent<MeshRenderer>();
            rodCylinder2Mr.sharedMaterial = reelMat;

            return wrapper;
        }

        /// <summary>
        /// Unlike the other meshes, the soap bar is generated rather than loaded, and it is cached
        /// after the first build.
        /// </summary>
        public static Mesh GetSoapMesh()
        {
            if (soapMesh != null) return soapMesh;
            soapMesh = CreateSoapBarMesh();
            return soapMesh;
        }

        /// <summary>
        /// Generates a rounded, box-like bar on a latitude/longitude grid. It uses 11 rings of 15
        /// vertices (165 vertices), then duplicates them to 330 for back faces. The signed-power
        /// warps push the ellipse toward a rounded rectangle and flatten the top and bottom.
        /// </summary>
        private static Mesh CreateSoapBarMesh()
        {
            // Raises the magnitude to mf and keeps the sign, so SgnPow(-0.25, 0.5) = -0.5. Zero
            // maps to zero. An exponent below 1 pulls values toward ±1, which squares off the
            // curve.
            float SgnPow(float val, float mf) { return val != 0f ? Mathf.Sign(val) * Mathf.Pow(Mathf.Abs(val), mf) : 0f; }
            // Each half-size is multiplied by 0.5 again below, so the bar spans ±0.08 in X, ±0.045
            // in Y and ±0.0225 in Z.
            float halfW = 0.16f;
            float halfD = 0.09f;
            float halfH = 0.045f;
            int stacks = 14;
            int sectors = 10;

            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> tris = new List<int>();

            for (int s = 0; s <= sectors; s++)
            {
                // Ring s runs from the bottom pole (v = 0, phi = -π/2) to the top (v = 1, phi =
                // π/2).
                float v = (float)s / sectors;
                float phi = (v - 0.5f) * Mathf.PI;
                float normal_y_val = Mathf.Cos(phi);
                // At s = 0, Sin(phi) = -1, so z = -1 × 0.045 × 0.5 = -0.0225. At s = 5 (phi = 0),
                // z = 0. The 0.45 exponent keeps most rings near the top and bottom heights, which
                // gives flat faces.
                float z_val = SgnPow(Mathf.Sin(phi), 0.45f) * halfH * 0.5f;
                // At the poles Cos(phi) = 0, so the whole ring collapses to a single point. At the
                // middle ring the scale is 1.
                float ringRScaleBase = SgnPow(normal_y_val, 0.45f);

                for (int t = 0; t <= stacks; t++)
                {
                    float u = (float)t / stacks;
                    // theta runs from -π to π, so t = 0 and t = 14 land on the same position with
                    // different U. This closes the seam without sharing UVs across it.
                    float theta = u * Mathf.PI * 2f - Mathf.PI;

                    float cosTheta = Mathf.Cos(theta);
                    float sinTheta = Mathf.Sin(theta);

                    // With exponent 0.5, cos = 0.25 becomes 0.5, so points bulge toward the
                    // corners of the bounding rectangle.
                    float cosThetaExp = SgnPow(cosTheta, 0.5f);
                    float sinThetaExp = SgnPow(sinTheta, 0.5f);

                    float ringR = ringRScaleBase;

                    // At theta = 0 on the middle ring, x = 1 × 1 × 0.16 × 0.5 = 0.08, which is the
                    // widest point.
                    float x = cosThetaExp * ringR * halfW * 0.5f;
                    float y = sinThetaExp * ringR * halfD * 0.5f;

                    verts.Add(new Vector3(x, y, z_val));
                    uvs.Add(new Vector2(u, v));
                }
            }

            // backOffset marks where the copied vertices start (165). The back-face triangles
            // below index into this second copy.
            int backOffset = verts.Count;
            verts.AddRange(verts.ToArray());
            uvs.AddRange(uvs.ToArray());

            for (int s = 0; s < sectors; s++)
            {
                for (int t = 0; t < stacks; t++)
                {
                    // The indices form a quad between ring s and ring s+1. For s = 0 and t = 0: a
                    // = 0, b = 15, c = 16, d = 1.
                    int a = s * (stacks + 1) + t;
                    int b = (s + 1) * (stacks + 1) + t;
                    int c = (s + 1) * (stacks + 1) + (t + 1);
                    int d = s * (stacks + 1) + (t + 1);

                    tris.Add(a); tris.Add(b); tris.Add(c);
                    tris.Add(a); tris.Add(c); tris.Add(d);

                    // Each quad is added again with the opposite winding on duplicated vertices, so
                    // it renders from both sides. That gives 10 × 14 × 4 = 560 triangles.
                    tris.Add(a + backOffset); tris.Add(c + backOffset); tris.Add(b + backOffset);
                    tris.Add(a + backOffset); tris.Add(d + backOffset); tris.Add(c + backOffset);
                }
            }

            Mesh mesh = new Mesh
            {
                name = "ProceduralSoapBar",
                vertices = verts.ToArray(),
                uv = uvs.ToArray(),
                triangles = tris.ToArray()
            };
            // The front and back vertex copies sit at the same positions but belong only to
            // oppositely wound triangles, so the recalculated normals point outward on one copy
            // and inward on the other.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// The soap material gets a generated texture instead of an embedded one, plus a tint equal
        /// to the texture's base1 color.
        /// </summary>
        public static Material GetSoapMaterial(Shader fallbackShader = null)
        {
            if (soapMaterial != null) return soapMaterial;

            Shader shader = Shader.Find("psx/vertexlit/vertexlit-nocull")
                         ?? Shader.Find("psx/vertexlit/vertexlit")
                         ?? fallbackShader
                         ?? Shader.Find("Standard");

            soapMaterial = new Material(shader)
            {
                name = "M_Soap_Material",
                mainTexture = CreateSoapTexture(),
                color = new Color(0.35f, 0.88f, 0.82f, 1f)
            };

            soapMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            soapMaterial.SetFloat("_Cull", 0f);
            soapMaterial.doubleSidedGI = true;
            MakeAlwaysOnTop(soapMaterial);

            return soapMaterial;
        }

        /// <summary>
        /// Raises the render queue and disables the depth test, so the material draws after opaque
        /// and transparent geometry and over it, regardless of depth. Null is ignored.
        /// </summary>
        public static void MakeAlwaysOnTop(Material mat)
        {
            if (mat == null) return;
            // 4000 is later than the Geometry (2000) and Transparent (3000) queues.
            mat.renderQueue = 4000; // Overlay render queue
            // The ZTest change only works with shaders that read a _ZTest property; the render
            // queue change applies to any shader.
            mat.SetFloat("_ZTest", (float)UnityEngine.Rendering.CompareFunction.Always);
            mat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
        }

        /// <summary>
        /// Paints a 32×32 radial gradient: a bright center fades to base1, and the outer rim
        /// darkens toward base2. Point filtering and clamping keep the pixels sharp and stop the
        /// edge from wrapping.
        /// </summary>
        private static Texture2D CreateSoapTexture()
        {
            int w = 32, h = 32;
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;

            Color base1 = new Color(0.35f, 0.88f, 0.82f, 1.0f);
            Color base2 = new Color(0.18f, 0.72f, 0.68f, 1.0f);
            Color highlight = new Color(0.6f, 0.98f, 0.94f, 1.0f);

            for (int y = 0; y < h; y++)
            {
                // Maps pixel rows 0..31 to -1..1, so r is 0 at the center and about 1.414 at the
                // corners.
                float dy = ((float)y / (h - 1)) * 2f - 1f;
                for (int x = 0; x < w; x++)
                {
                    float dx = ((float)x / (w - 1)) * 2f - 1f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);

                    // At r = 0 the color is pure highlight. At r = 0.8 the lerp factor is 0.6, so
                    // the color is mostly base1.
                    Color col = Color.Lerp(highlight, base1, Mathf.Clamp01(r * 0.75f));
                    if (r > 0.82f)
                    {
                        // At r = 1 the factor is (1 - 0.82) / 0.18 = 1, which gives base2. At the
                        // corners, r ≈ 1.414 pushes the factor above 1, and Color.Lerp clamps it,
                        // so the corners are also base2.
                        col = Color.Lerp(col, base2, (r - 0.82f) / 0.18f);
                    }
                    tex.SetPixel(x, y, col);
                }
            }
            // Apply uploads the SetPixel changes to the GPU. Without it the texture would render
            // without the painted colors.
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Uses the shared root pose, then a container with a hand-tuned offset and tilt. The
        /// procedural mesh is used at its native size inside it.
        /// </summary>
        public static GameObject CreateSoapVisual(Transform handBone, Shader shader = null)
        {
            Material soapMat = GetSoapMaterial(shader);
            Mesh mesh = GetSoapMesh();

            GameObject wrapper = new GameObject("Cleaner_Soap_Root");
            if (handBone != null) wrapper.transform.SetParent(handBone, false);
            wrapper.transform.localPosition = new Vector3(-0.00918f, 0.06728f, -0.00381f);
            wrapper.transform.localRotation = new Quaternion(0.05026f, 0.05073f, 0.70205f, -0.70854f);
            wrapper.transform.localScale = new Vector3(-0.2597f, -0.2758f, -0.2758f);

            GameObject tools = new GameObject("SoapContainer");
            tools.transform.SetParent(wrapper.transform, false);
            tools.transform.localPosition = new Vector3(-0.06f, -0.015f, 0.005f);
            tools.transform.localRotation = Quaternion.Euler(0f, 10f, -32f);
            // The 1.25 scale combines with the root scale, for example 0.2597 × 1.25 ≈ 0.325 on X.
            tools.transform.localScale = new Vector3(1.25f, 1.25f, 1.25f);

            GameObject soapObj = new GameObject("SoapBarModel");
            soapObj.transform.SetParent(tools.transform, false);
            soapObj.transform.localPosition = Vector3.zero;
            soapObj.transform.localRotation = Quaternion.identity;
            soapObj.transform.localScale = Vector3.one;

            MeshFilter mf = soapObj.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            MeshRenderer mr = soapObj.AddComponent<MeshRenderer>();
            mr.sharedMaterial = soapMat;

            return wrapper;
        }

        /// <summary>
        /// Searches depth-first with a case-insensitive name match and returns the first hit. Each
        /// child is tested before its own descendants, and a whole subtree is searched before the
        /// next sibling. The parent itself is never tested, and a null parent returns null.
        /// </summary>
        public static Transform FindDeepChild(Transform parent, string name)
        {
            if (parent == null) return null;
            foreach (Transform child in parent)
            {
                if (child.name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return child;

                Transform grandChild = FindDeepChild(child, name);
                if (grandChild != null)
                    return grandChild;
            }
            return null;
        }

        /// <summary>
        /// If the resource is missing or empty, the error is logged and an empty mesh with the
        /// requested name is returned, so callers always get a usable object.
        /// </summary>
        private static Mesh LoadMeshFromResource(string resourceName, string meshName)
        {
            string objText = GetResourceString(resourceName);
            if (string.IsNullOrEmpty(objText))
            {
                Debug.LogError($"[UltraSlop] Embedded resource '{resourceName}' not found!");
                return new Mesh { name = meshName };
            }
            return ParseObj(objText, meshName);
        }

        /// <summary>
        /// A missing image falls back to Unity's shared white texture, so the material still
        /// renders using only its color.
        /// </summary>
        private static Texture2D LoadTextureFromResource(string resourceName)
        {
            byte[] imgData = GetResourceBytes(resourceName);
            if (imgData == null || imgData.Length == 0)
            {
                Debug.LogError($"[UltraSlop] Embedded resource '{resourceName}' not found!");
                return Texture2D.whiteTexture;
            }
            // The 2×2 size is only a placeholder: LoadImage resizes the texture to the decoded
            // PNG's dimensions.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.LoadImage(imgData);
            return tex;
        }

        /// <summary>
        /// Picks the first manifest resource name that ends with the given text, ignoring case, so
        /// the namespace prefix added to embedded resource names doesn't matter. If two names share
        /// the ending, the order returned by GetManifestResourceNames decides which one is used.
        /// </summary>
        private static byte[] GetResourceBytes(string nameEnding)
        {
            System.Reflection.Assembly ass = typeof(CleaningModelHelper).Assembly;
            string resourceName = null;
            foreach (string name in ass.GetManifestResourceNames())
            {
                if (name.EndsWith(nameEnding, StringComparison.OrdinalIgnoreCase))
                {
                    resourceName = name;
                    break;
                }
            }

            if (resourceName == null) return null;
            using (System.IO.Stream stream = ass.GetManifestResourceStream(resourceName))
            {
                if (stream == null) return null;
                // The buffer is sized from the stream length, so the whole resource is read in one
                // Read call into one array.
                byte[] data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);
                return data;
            }
        }

        /// <summary>
        /// Decodes the bytes as UTF-8 and passes null through when the resource is absent.
        /// </summary>
        private static string GetResourceString(string nameEnding)
        {
            byte[] data = GetResourceBytes(nameEnding);
            return data != null ? System.Text.Encoding.UTF8.GetString(data) : null;
        }

        /// <summary>
        /// Parses OBJ text into a mesh. Each g or o line that follows faces starts a new submesh.
        /// Each distinct face-vertex token becomes one output vertex. X is mirrored into Unity's
        /// left-handed space, and every triangle is then duplicated with reversed winding on copied
        /// vertices with negated normals, so the mesh is visible from both sides.
        /// </summary>
        public static Mesh ParseObj(string objText, string meshName)
        {
            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<Vector3> normals = new List<Vector3>();
            List<Vector3> finalVerts = new List<Vector3>();
            List<Vector3> finalNormals = new List<Vector3>();
            List<Vector2> finalUvs = new List<Vector2>();

            List<List<int>> submeshTriangles = new List<List<int>>();
            List<int> currentTriangles = null;
            // The key is the raw token, for example "3/5/2". Identical tokens reuse one vertex,
            // while the same position with a different UV or normal becomes a separate vertex.
            Dictionary<string, int> vertexDataToIndex = new Dictionary<string, int>();

            using (System.IO.StringReader reader = new System.IO.StringReader(objText))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (string.IsNullOrEmpty(line) || line.StartsWith("#")) continue;

                    // A null separator array splits on any whitespace, and empty entries are
                    // dropped, so runs of spaces and tabs are fine.
                    string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 0) continue;

                    switch (parts[0])
                    {
                        case "g":
                        case "o":
                            // A new list is started only once the current one has triangles, so
                            // leading or back-to-back group lines produce no empty submeshes.
                            if (currentTriangles != null && currentTriangles.Count > 0)
                            {
                                currentTriangles = new List<int>();
                                submeshTriangles.Add(currentTriangles);
                            }
                            break;
                        case "v":
                            if (parts.Length >= 4)
                            {
                                float vx = float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                                float vy = float.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture);
                                float vz = float.Parse(parts[3], System.Globalization.CultureInfo.InvariantCulture);
                                // Negating X converts OBJ's right-handed coordinates to Unity's
                                // left-handed ones, which also reverses the apparent winding of
                                // faces.
                                verts.Add(new Vector3(-vx, vy, vz));
                            }
                            break;
                        case "vt":
                            if (parts.Length >= 3)
                            {
                                float vu = float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                                float vv = float.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture);
                                uvs.Add(new Vector2(vu, vv));
                            }
                            break;
                        case "vn":
                            if (parts.Length >= 4)
                            {
                                float nx = float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                                float ny = float.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture);
                                float nz = float.Parse(parts[3], System.Globalization.CultureInfo.InvariantCulture);
                                // Normals get the same X mirror as positions so that they stay
                                // consistent with the mirrored geometry.
                                normals.Add(new Vector3(-nx, ny, nz));
                            }
                            break;
                        case "f":
                            if (parts.Length >= 4)
                            {
                                // Faces that appear before any g or o line still get a first
                                // submesh here.
                                if (currentTriangles == null)
                                {
                                    currentTriangles = new List<int>();
                                    submeshTriangles.Add(currentTriangles);
                                }

                                int faceVertexCount = parts.Length - 1;
                                int[] faceIndices = new int[faceVertexCount];

                                for (int v = 0; v < faceVertexCount; v++)
                                {
                                    string vertexData = parts[v + 1];
                                    if (!vertexDataToIndex.TryGetValue(vertexData, out int index))
                                    {
                                        index = finalVerts.Count;
                                        vertexDataToIndex[vertexData] = index;

                                        string[] vTokens = vertexData.Split('/');
                                        // OBJ indices are 1-based. An index that is out of range
                                        // after the -1 adjustment, including a negative relative
                                        // index such as -1, yields Vector3.zero instead of
                                        // throwing.
                                        int vIdx = int.Parse(vTokens[0]) - 1;
                                        finalVerts.Add(vIdx >= 0 && vIdx < verts.Count ? verts[vIdx] : Vector3.zero);

                                        if (vTokens.Length > 1 && !string.IsNullOrEmpty(vTokens[1]))
                                        {
                                            int uvIdx = int.Parse(vTokens[1]) - 1;
                                            finalUvs.Add(uvIdx >= 0 && uvIdx < uvs.Count ? uvs[uvIdx] : Vector2.zero);
                                        }
                                        else
                                        {
                                            finalUvs.Add(Vector2.zero);
                                        }

                                        if (vTokens.Length > 2 && !string.IsNullOrEmpty(vTokens[2]))
                                        {
                                            int nIdx = int.Parse(vTokens[2]) - 1;
                                            // A missing or out-of-range normal defaults to
                                            // Vector3.up. This keeps finalNormals the same length
                                            // as finalVerts.
                                            finalNormals.Add(nIdx >= 0 && nIdx < normals.Count ? normals[nIdx] : Vector3.up);
                                        }
                                        else
                                        {
                                            finalNormals.Add(Vector3.up);
                                        }
                                    }
                                    faceIndices[v] = index;
                                }

                                // Triangulates a polygon as a fan around its first vertex, in
                                // reversed order to undo the mirror. A quad with indices [0,1,2,3]
                                // yields (2,1,0) and (3,2,0).
                                for (int v = 1; v < faceVertexCount - 1; v++)
                                {
                                    currentTriangles.Add(faceIndices[v + 1]);
                                    currentTriangles.Add(faceIndices[v]);
                                    currentTriangles.Add(faceIndices[0]);
                                }
                            }
                            break;
                    }
                }
            }

            // Copies every vertex once more for the back faces. The copies keep the same position
            // and UV, but their normal is flipped.
            int originalVertCount = finalVerts.Count;
            for (int i = 0; i < originalVertCount; i++)
            {
                finalVerts.Add(finalVerts[i]);
                finalUvs.Add(finalUvs[i]);
                finalNormals.Add(-finalNormals[i]);
            }

            // Drops empty submeshes. If nothing remains, one empty list is kept so that
            // subMeshCount is at least 1.
            submeshTriangles.RemoveAll(sm => sm.Count == 0);
            if (submeshTriangles.Count == 0) submeshTriangles.Add(new List<int>());

            Mesh mesh = new Mesh
            {
                name = meshName,
                vertices = finalVerts.ToArray(),
                uv = finalUvs.ToArray(),
                normals = finalNormals.Count == finalVerts.Count ? finalNormals.ToArray() : null,
                subMeshCount = submeshTriangles.Count
            };

            for (int i = 0; i < submeshTriangles.Count; i++)
            {
                List<int> tris = submeshTriangles[i];
                int count = tris.Count;
                // count is captured before the loop appends, so only the original front triangles
                // are mirrored.
                for (int j = 0; j < count; j += 3)
                {
                    // Swapping the last two indices reverses the winding. With an offset N,
                    // triangle (2,1,0) becomes (2+N, 0+N, 1+N).
                    tris.Add(tris[j] + originalVertCount);
                    tris.Add(tris[j + 2] + originalVertCount);
                    tris.Add(tris[j + 1] + originalVertCount);
                }
                mesh.SetTriangles(tris.ToArray(), i);
            }

            // Normals are recalculated only when the mesh ended up with none, for example when no
            // vertices were parsed.
            if (mesh.normals == null || mesh.normals.Length == 0) mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
