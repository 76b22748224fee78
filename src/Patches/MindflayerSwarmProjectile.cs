/*
 * Limits how far a hostile projectile can fly. Each frame it adds the distance moved to a running
 * total. Once the straight-line distance from the spawn point or that total reaches maxRange, it
 * spawns the projectile's explosion effect with damage zeroed and destroys the object. Parried
 * projectiles and player bullets skip the check, so they keep flying.
 */
using HarmonyLib;
using UltraSlop.Patches;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltraSlop.Patches
{
    public class MindflayerSwarmProjectile : MonoBehaviour
    {
        public Vector3 spawnPos;
        public float maxRange = 25f;
        private Projectile proj;
        private Vector3 lastPos;
        private float totalDistanceTraveled;

        private void Awake()
        {
            proj = GetComponent<Projectile>();
            // lastPos is captured here, so any move made after Awake but before the first Update
            // is added to the distance total.
            spawnPos = transform.position;
            lastPos = transform.position;
        }

        private void Update()
        {
            if (proj != null && (proj.parried || proj.playerBullet))
            {
                return;
            }

            float moveDist = Vector3.Distance(transform.position, lastPos);
            totalDistanceTraveled += moveDist;
            lastPos = transform.position;

            // While spawnPos stays where Awake put it, path length is at least the displacement,
            // so the total usually trips first. With maxRange 25, a projectile that curved through
            // 30 units but ended 20 from its spawn still expires.
            if (Vector3.Distance(transform.position, spawnPos) >= maxRange || totalDistanceTraveled >= maxRange)
            {
                Expire();
            }
        }

        private void Expire()
        {
            // Trigger explosion effect
            if (proj != null && proj.explosionEffect != null)
            {
                try
                {
                    GameObject explosionInst = Object.Instantiate(proj.explosionEffect, transform.position, Quaternion.identity);
                    Explosion[] explosions = explosionInst.GetComponentsInChildren<Explosion>();
                    if (explosions != null)
                    {
                        foreach (Explosion ex in explosions)
                        {
                            // Zeroing both damage fields on every Explosion child leaves only the
                            // visual effect. Any exception while spawning is swallowed, so the
                            // projectile is still destroyed below.
                            ex.damage = 0;
                            ex.playerDamageOverride = 0;
                        }
                    }
                }
                catch { }
            }

            Destroy(gameObject);
        }
    }
}
