/*
 * Gives a Gutterman a combat belly flop: when the player is near, it leaps at them and falls on its
 * belly. The fall is marked as a combat flop, so GuttermanPatches spawns the combat shockwave and
 * lets it get up again (OnLanded) instead of dying. Death ends the attacks, and the death fall is
 * an ordinary flop.
 */
using HarmonyLib;
using UnityEngine;

namespace UltraSlop.Patches
{
    public class GuttermanBellyFlopController : MonoBehaviour
    {
        private const float LeapRange = 20f;
        private const float LeapCooldown = 10f;
        private const float LeapTime = 0.6f;

        public bool IsCombatFlop { get; private set; }

        private Gutterman gutterman;
        private EnemyIdentifier eid;
        private bool dead;
        private float cooldown = LeapCooldown;

        private void Awake()
        {
            gutterman = GetComponent<Gutterman>();
            eid = GetComponent<EnemyIdentifier>();
        }

        private void Update()
        {
            if (dead || IsCombatFlop || gutterman == null) return;
            if (eid != null && eid.dead) return;
            if (PluginConfig.GuttermanCombatBellyFlop == null || !PluginConfig.GuttermanCombatBellyFlop.value) return;

            cooldown -= Time.deltaTime;
            if (cooldown > 0f) return;

            NewMovement player = MonoSingleton<NewMovement>.Instance;
            if (player == null || player.dead) return;
            Vector3 toPlayer = player.transform.position - transform.position;
            if (toPlayer.magnitude > LeapRange) return;

            IsCombatFlop = true;
            Rigidbody rb = GetComponent<Rigidbody>();
            if (rb != null)
            {
                // Reaches the player's spot in LeapTime, rising on the way.
                rb.velocity = toPlayer / LeapTime + Vector3.up * 8f;
            }
            Invoke(nameof(Flop), LeapTime);
        }

        private void Flop()
        {
            if (dead || gutterman == null) return;
            Traverse.Create(gutterman).Method("FallOver").GetValue();
        }

        /// <summary>The combat flop has landed and the Gutterman is up again.</summary>
        public void OnLanded()
        {
            IsCombatFlop = false;
            cooldown = LeapCooldown;
        }

        public void OnDeath()
        {
            dead = true;
            IsCombatFlop = false;
            CancelInvoke(nameof(Flop));
        }
    }
}
