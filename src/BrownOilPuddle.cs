/*
 * A flattened oil puddle that grows, fades and expires, listed in UltraLeakManager.ActivePuddles
 * while enabled. Refresh resets its timer and color and widens it up to maxRadius. Update fades
 * the alpha over the final 3 seconds and destroys the object when time runs out.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltraSlop;

public class BrownOilPuddle : MonoBehaviour
{
    public float radius = 2f;
    public float maxRadius = 4.2f;
    public float lifetime = 25f;

    private float _timeRemaining;
    private Renderer _renderer;
    private Material _material;
    private Color _baseColor;

    private void Awake()
    {
        // radius and lifetime are read as they stand in Awake; later edits to radius take effect
        // only on the next Refresh.
        _timeRemaining = lifetime;
        // Ensure puddle is huge and flat
        transform.localScale = new Vector3(radius * 2f, 0.025f, radius * 2f);
        
        _renderer = GetComponent<Renderer>();
        // This material instance belongs to the puddle and is destroyed in OnDestroy.
        _material = BrownOilMaterialHelper.CreateBrownOilMaterial(true);
        // The starting color is kept so the fade and Refresh can both work from it.
        _baseColor = _material.color;

        _renderer.material = _material;
        _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _renderer.receiveShadows = false;
    }

    private void OnEnable()
    {
        UltraLeakManager.ActivePuddles.Add(this);
    }

    private void OnDisable()
    {
        UltraLeakManager.ActivePuddles.Remove(this);
    }

    private void OnDestroy()
    {
        // Removed here too, since destruction can happen without an enable/disable pair being
        // seen.
        UltraLeakManager.ActivePuddles.Remove(this);
        if (_material != null)
        {
            UnityEngine.Object.Destroy(_material);
        }
    }

    public void Refresh(float growAmount = 0.35f)
    {
        _timeRemaining = lifetime;
        if (_material != null)
        {
            _material.color = _baseColor;
            if (_material.HasProperty("_Color")) _material.SetColor("_Color", _baseColor);
            if (_material.HasProperty("_TintColor")) _material.SetColor("_TintColor", _baseColor);
        }
        if (radius < maxRadius)
        {
            // With the default 0.35, the radius grows 2 → 2.35 → … → 4.1 after six refreshes and
            // is capped at 4.2 on the seventh; scale is the diameter, 8.4 at most.
            radius = Mathf.Min(maxRadius, radius + growAmount);
            transform.localScale = new Vector3(radius * 2f, 0.025f, radius * 2f);
        }
    }

    private void Update()
    {
        _timeRemaining -= Time.deltaTime;

        // Fade out in last 3 seconds elegantly
        if (_timeRemaining <= 3f)
        {
            // With 1.5 s left, alpha is 0.5 × 0.95 = 0.475; a Refresh during the fade restores
            // full color.
            float alpha = Mathf.Clamp01(_timeRemaining / 3f) * _baseColor.a;
            Color newColor = _baseColor;
            newColor.a = alpha;
            if (_material != null)
            {
                _material.color = newColor;
                if (_material.HasProperty("_Color")) _material.SetColor("_Color", newColor);
                if (_material.HasProperty("_TintColor")) _material.SetColor("_TintColor", newColor);
            }
        }

        if (_timeRemaining <= 0f)
        {
            // Destroying the object triggers OnDisable and OnDestroy, which remove the puddle from
            // the active list and free its material.
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}
