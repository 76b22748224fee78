/*
 * Builds a glossy brown material for oil puddles. The oil texture lookup is cached in a static
 * field after the first success; a failed lookup is not cached, so later calls search again. The
 * material is cloned from blankMaterial or built from a shader fallback chain, then textured,
 * tinted and made glossy through whichever properties its shader has.
 */
using System;
using UnityEngine;

namespace UltraSlop;

public static class BrownOilMaterialHelper
{
    /// <summary>
    /// Static, so it keeps its value for the whole session.
    /// </summary>
    private static Texture _cachedOilTexture;

    public static Texture GetVanillaOilTexture()
    {
        if (_cachedOilTexture != null)
        {
            return _cachedOilTexture;
        }

        try
        {
            // 1. Try from StainVoxelManager gasStainMat
            if (MonoSingleton<StainVoxelManager>.Instance != null && MonoSingleton<StainVoxelManager>.Instance.gasStainMat != null)
            {
                Material gasMat = MonoSingleton<StainVoxelManager>.Instance.gasStainMat;
                // Prefers mainTexture and falls back to reading _MainTex explicitly.
                if (gasMat.mainTexture != null)
                {
                    _cachedOilTexture = gasMat.mainTexture;
                    return _cachedOilTexture;
                }
                if (gasMat.HasProperty("_MainTex"))
                {
                    Texture tex = gasMat.GetTexture("_MainTex");
                    if (tex != null)
                    {
                        _cachedOilTexture = tex;
                        return _cachedOilTexture;
                    }
                }
            }

            // 2. Search loaded textures for gas/oil-named ones
            Texture2D[] allTextures = Resources.FindObjectsOfTypeAll<Texture2D>();
            // FindObjectsOfTypeAll also returns loaded assets that are not in a scene; the first
            // name containing "gas" or "oil" wins, so the result depends on enumeration order.
            foreach (var tex in allTextures)
            {
                if (tex == null) continue;
                string name = tex.name.ToLower();
                if (name.Contains("gas") || name.Contains("oil") || name.Contains("gasoline"))
                {
                    _cachedOilTexture = tex;
                    return _cachedOilTexture;
                }
            }
        }
        catch { }

        // Fallback null is highly safe, mesh will render dark brown color regardless.
        return null;
    }

    /// <summary>
    /// Each call returns a new material instance owned by the caller; BrownOilPuddle destroys its
    /// copy in OnDestroy.
    /// </summary>
    public static Material CreateBrownOilMaterial(bool isPuddle = true)
    {
        Material mat = null;

        // Try to clone DefaultReferenceManager's blankMaterial so we inherit shaders/decals setup
        try
        {
            if (MonoSingleton<DefaultReferenceManager>.Instance != null && MonoSingleton<DefaultReferenceManager>.Instance.blankMaterial != null)
            {
                // The Material constructor copies the source's shader and properties, so edits do
                // not touch blankMaterial.
                mat = new Material(MonoSingleton<DefaultReferenceManager>.Instance.blankMaterial);
            }
        }
        catch { }

        if (mat == null)
        {
            // Absolute fallback
            Shader standardShader = Shader.Find("Standard");
            // Shaders are tried in order until one is found.
            if (standardShader == null) standardShader = Shader.Find("Sprites/Default");
            if (standardShader == null) standardShader = Shader.Find("Unlit/Transparent");
            if (standardShader == null) standardShader = Shader.Find("Unlit/Color");
            
            mat = new Material(standardShader);
        }

        // Apply vanilla texture if found
        Texture vanillaTexture = GetVanillaOilTexture();
        if (vanillaTexture != null)
        {
            // Sets both the mainTexture property and _MainTex by name.
            mat.mainTexture = vanillaTexture;
            if (mat.HasProperty("_MainTex"))
            {
                mat.SetTexture("_MainTex", vanillaTexture);
            }
        }

        // Apply vibrant dark brown / coffee color
        Color brownColor = new Color(0.48f, 0.28f, 0.08f, 0.95f);
        // Alpha is 0.95; the same color is written under every common color property name because
        // the shader is not known in advance.
        mat.color = brownColor;
        if (mat.HasProperty("_Color")) mat.SetColor("_Color", brownColor);
        if (mat.HasProperty("_TintColor")) mat.SetColor("_TintColor", brownColor);
        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", brownColor);

        // Make it glossy and wet
        if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.95f);
        // Gloss is set under both the older and newer property names, and each is written only if
        // it exists.
        if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.95f);
        if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0.15f);

        return mat;
    }
}
