using HarmonyLib;
using UnityEngine;

namespace UltraSlop.Patches
{
    /// <summary>
    /// Shrinks the beam's width over duration, then destroys the object.
    /// </summary>
    public class RedirectedBeamLifetime : MonoBehaviour
    {
        public float duration = 0.75f; // Duration of the shrink before destruction
        private float timer = 0f;
        private Vector3 initialScale;

        private void Start()
        {
            // The scale at Start is the base; changes made before Start become part of it.
            initialScale = transform.localScale;
        }

        private void Update()
        {
            timer += Time.deltaTime;
            float t = timer / duration;

            if (t >= 1.0f)
            {
                Destroy(gameObject);
                return;
            }

            // Shrink the width (X/Z axes) along a cosine curve, keeping the length
            float widthScale = Mathf.Cos(t * (Mathf.PI / 2f));
            transform.localScale = new Vector3(initialScale.x * widthScale, initialScale.y, initialScale.z * widthScale);
        }
    }
}
