using UnityEngine;

namespace UltraSlop
{
    /// <summary>
    /// The Hippie challenge's trip. Each puff of the joint, pill or mushroom adds to a stack that
    /// wears off over time; the stack rolls the camera and, when high, inverts movement and then
    /// look input. Vodka sips build an alcohol level that also wears off; once it is full the
    /// player can't drink until it has worn off.
    /// </summary>
    public class HippieTripManager : MonoBehaviour
    {
        public static HippieTripManager Instance { get; private set; }

        private const float PuffDuration = 20f;        // seconds one puff keeps the trip going
        private const int MaxPuffs = 10;
        private const int KeyboardInvertPuffs = 3;
        private const int MouseInvertPuffs = 5;
        private const float MaxAlcohol = 5f;
        private const float AlcoholDecayPerSecond = 0.1f;
        private const float RollDegreesPerPuff = 3f;

        private int puffs;
        private float tripTimeLeft;
        private float alcohol;
        private bool alcoholFull;                      // set when the level fills, cleared once it has worn off
        private float tripClock;

        public int PuffCount => puffs;
        public float AlcoholLevel => alcohol;
        public bool CanDrinkAlcohol => !alcoholFull;
        public bool IsKeyboardInverted => puffs >= KeyboardInvertPuffs;
        public bool IsMouseInverted => puffs >= MouseInvertPuffs;
        public float CurrentCameraRoll
        {
            get
            {
                float amplitude = puffs * RollDegreesPerPuff + alcohol * 2f;
                return amplitude <= 0f ? 0f : Mathf.Sin(tripClock * 1.3f) * amplitude;
            }
        }

        public static void EnsureInstance()
        {
            if (Instance != null) return;
            GameObject go = new GameObject("HippieTripManager");
            Object.DontDestroyOnLoad(go);
            Instance = go.AddComponent<HippieTripManager>();
        }

        private void Awake()
        {
            if (Instance == null) Instance = this;
            else if (Instance != this) Object.Destroy(this);
        }

        public void RegisterPuff()
        {
            puffs = Mathf.Min(puffs + 1, MaxPuffs);
            tripTimeLeft = PuffDuration;
        }

        public void AddAlcoholSip(float amount)
        {
            alcohol = Mathf.Min(alcohol + amount, MaxAlcohol);
            if (alcohol >= MaxAlcohol) alcoholFull = true;
        }

        public void ResetTrip()
        {
            puffs = 0;
            tripTimeLeft = 0f;
            alcohol = 0f;
            alcoholFull = false;
            tripClock = 0f;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            if (alcohol > 0f) alcohol = Mathf.Max(0f, alcohol - AlcoholDecayPerSecond * dt);
            if (alcohol <= 0f) alcoholFull = false;
            if (puffs == 0 && alcohol <= 0f) return;
            tripClock += dt;
            if (puffs > 0)
            {
                tripTimeLeft -= dt;
                // One puff wears off at a time, each giving the next its full duration.
                if (tripTimeLeft <= 0f)
                {
                    puffs--;
                    tripTimeLeft = puffs > 0 ? PuffDuration : 0f;
                }
            }
        }
    }
}
