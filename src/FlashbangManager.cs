using UnityEngine;

namespace UltraSlop
{
    /// <summary>
    /// A white full-screen flash, as from a flashbang: StartFlash sets its strength, and it fades
    /// out over the next seconds. A stronger flash holds longer; a weaker one never cuts a stronger
    /// one short.
    /// </summary>
    public class FlashbangManager : MonoBehaviour
    {
        public static FlashbangManager Instance { get; private set; }

        private const float FadePerSecond = 1f;   // intensity lost per second
        private Texture2D whiteTexture;

        /// <summary>Remaining strength; the screen is fully white while it is 1 or more.</summary>
        public float Intensity { get; private set; }
        public float Alpha => Mathf.Clamp01(Intensity);

        private void Awake()
        {
            if (Instance == null) Instance = this;
            else if (Instance != this) { Object.Destroy(this); return; }
            whiteTexture = new Texture2D(1, 1);
            whiteTexture.SetPixel(0, 0, Color.white);
            whiteTexture.Apply();
        }

        public void StartFlash(float intensity)
        {
            Intensity = Mathf.Max(Intensity, intensity);
        }

        private void Update()
        {
            if (Intensity > 0f) Intensity = Mathf.Max(0f, Intensity - FadePerSecond * Time.unscaledDeltaTime);
        }

        private void OnGUI()
        {
            if (Intensity <= 0f) return;
            GUI.color = new Color(1f, 1f, 1f, Alpha);
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), whiteTexture);
            GUI.color = Color.white;
        }
    }
}
