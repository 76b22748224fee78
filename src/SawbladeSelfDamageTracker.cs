/*
 * Makes the player's own sawblades hurt the player. A Harmony postfix on Nail.Awake adds a tracker
 * to every nail. The tracker acts only for player sawblades that have not hit anything, and only
 * while the config toggle is on. Each physics step it tests the blade against the player's
 * collider, or against a cylinder around the player when there is no collider. It deals damage at
 * most once every 0.22 seconds and spawns the nail's saw hit effect each time.
 */
using HarmonyLib;
using UnityEngine;

namespace UltraSlop
{
    public class SawbladeSelfDamageTracker : MonoBehaviour
    {
        private Nail nail;
        private float spawnTime;
        private float nextDamageTime = 0f;
        private Vector3 spawnPos;

        private void Awake()
        {
            nail = GetComponent<Nail>();
            spawnTime = Time.time;
            spawnPos = transform.position;
        }

        private void FixedUpdate()
        {
            // Enemy nails, ordinary nails and blades that have already hit are ignored, so only
            // live player sawblades count.
            if (nail == null || !nail.sawblade || nail.enemy || nail.hit) return;

            if (PluginConfig.SawbladeSelfDamage == null || PluginConfig.SawbladeSelfDamage.value == false) return;

            NewMovement player = MonoSingleton<NewMovement>.Instance;
            if (player == null || player.dead) return;

            // Skips only while both conditions hold, within 0.15 seconds and within 1.8 units of
            // spawn, so a freshly thrown blade does not hit the thrower.
            if (Time.time - spawnTime < 0.15f && Vector3.Distance(transform.position, spawnPos) < 1.8f)
                return;

            if (Time.time < nextDamageTime) return;

            Vector3 projPos = transform.position;
            bool intersectsPlayer = false;

            if (player.playerCollider != null)
            {
                // bounds is an axis-aligned box, so this is a coarse inside test; the 0.85
                // closest-point distance below catches blades just outside the collider.
                if (player.playerCollider.bounds.Contains(projPos))
                {
                    intersectsPlayer = true;
                }
                else
                {
                    Vector3 closestPoint = player.playerCollider.ClosestPoint(projPos);
                    if (Vector3.Distance(closestPoint, projPos) <= 0.85f)
                    {
                        intersectsPlayer = true;
                    }
                }
            }
            else
            {
                Vector3 playerPos = player.transform.position;
                Vector2 diffXZ = new Vector2(playerPos.x - projPos.x, playerPos.z - projPos.z);
                float diffY = Mathf.Abs(playerPos.y - projPos.y);
                // 1.44 is a squared distance, so the cylinder is 1.2 units in radius and reaches
                // 2.5 units above and below the player's position.
                if (diffXZ.sqrMagnitude <= 1.44f && diffY <= 2.5f)
                {
                    intersectsPlayer = true;
                }
            }

            if (intersectsPlayer)
            {
                nextDamageTime = Time.time + 0.22f;

                // Uses the configured amount, or 1 when no setting exists.
                int selfDmgAmount = (PluginConfig.SawbladeSelfDamageAmount != null) ? PluginConfig.SawbladeSelfDamageAmount.value : 1;
                player.GetHurt(selfDmgAmount, false, 1f, false, false, 0.35f, false);

                // sawHitEffect is private and read by name; nothing is spawned if it is unset.
                GameObject hitEffect = Traverse.Create(nail).Field<GameObject>("sawHitEffect").Value;
                if (hitEffect != null)
                {
                    Object.Instantiate(hitEffect, projPos, Quaternion.identity);
                }
            }
        }
    }

    [HarmonyPatch(typeof(Nail), "Awake")]
    public static class Nail_Awake_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(Nail __instance)
        {
            if (__instance != null)
            {
                __instance.gameObject.AddComponent<SawbladeSelfDamageTracker>();
            }
        }
    }
}
