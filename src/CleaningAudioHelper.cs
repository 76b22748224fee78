/*
 * Provides sound clips without shipping audio files. GetOrCreateClip returns the first loaded clip
 * whose name contains a keyword, or else synthesizes a mono 44.1 kHz clip of noise plus a sine
 * tone. CreateShortSnapClip always synthesizes a short, quickly decaying click.
 */
using System;
using UnityEngine;

namespace UltraSlop
{
    public static class CleaningAudioHelper
    {
        public static AudioClip GetOrCreateClip(string keyword, float duration, float freq, bool isLoop)
        {
            try
            {
                // FindObjectsOfTypeAll also sees loaded clips that are not in a scene, and any
                // exception here just leads to the synthesized fallback.
                AudioClip[] clips = Resources.FindObjectsOfTypeAll<AudioClip>();
                if (clips != null)
                {
                    foreach (AudioClip clip in clips)
                    {
                        if (clip != null && clip.name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return clip;
                        }
                    }
                }
            }
            catch { }

            int sampleRate = 44100;
            // Example: 0.15 s gives 6615 samples, and there is at least one sample even for a zero
            // or negative duration.
            int sampleCount = Mathf.Max(1, (int)(sampleRate * duration));
            float[] samples = new float[sampleCount];

            for (int i = 0; i < sampleCount; i++)
            {
                float t = (float)i / sampleRate;
                float noise = (UnityEngine.Random.value * 2f - 1f) * 0.35f;

                // Non-looping clips fade linearly from 1 to 0 over their length, while loops stay
                // at full level. The peak is at most 0.35 + 0.25 = 0.6.
                float envelope = isLoop ? 1.0f : Mathf.Clamp01(1.0f - (t / duration));
                samples[i] = (noise + Mathf.Sin(t * freq * (2f * Mathf.PI)) * 0.25f) * envelope;
            }

            AudioClip fallback = AudioClip.Create("Clean_" + keyword, sampleCount, 1, sampleRate, false);
            fallback.SetData(samples, 0);
            return fallback;
        }

        public static AudioClip CreateShortSnapClip(string name = "ShortSnap", float duration = 0.08f)
        {
            int sampleRate = 44100;
            int sampleCount = Mathf.Max(1, (int)(sampleRate * duration));
            float[] samples = new float[sampleCount];

            for (int i = 0; i < sampleCount; i++)
            {
                float t = (float)i / sampleRate;
                // Decays as e^(-50t): at the default end of 0.08 s that is e^-4, about 0.018, so
                // the click dies out before the clip ends.
                float envelope = Mathf.Exp(-t * 50f);
                float noiseBurst = (UnityEngine.Random.value * 2f - 1f) * 0.6f;

                samples[i] = (noiseBurst + Mathf.Sin(t * 800f * (2f * Mathf.PI)) * 0.4f) * envelope;
            }

            AudioClip clip = AudioClip.Create(name, sampleCount, 1, sampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}
