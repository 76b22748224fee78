/*
 * Picks a nearby magnet and pins it to the player. FindReachableMagnet merges the magnets listed
 * by WeaponCharges with those found by a sphere overlap ahead of the origin, drops duplicates,
 * inactive ones and those under the player, and returns the lowest score, favouring close magnets
 * along the aim. AttachMagnetToPlayer frees that magnet, or the harpoon carrying it, from joints
 * and physics, parents it to the player, and stretches harpoon and bomb lifetimes to a configured
 * duration.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltraSlop
{
    public static class MagnetHelper
    {
        /// <summary>
        /// Returns null when no candidate passes the filters. dir is dotted with a unit vector, so
        /// the 0.35 threshold is a cosine only when dir has unit length.
        /// </summary>
        public static Magnet FindReachableMagnet(Vector3 origin, Vector3 dir, float maxRange = 5f)
        {
            Transform player = MonoSingleton<NewMovement>.Instance != null
                ? MonoSingleton<NewMovement>.Instance.transform
                : null;

            Magnet best = null;
            float bestScore = float.MaxValue;
            List<Magnet> candidates = new List<Magnet>();

            if (MonoSingleton<WeaponCharges>.Instance != null && MonoSingleton<WeaponCharges>.Instance.magnets != null)
            {
                foreach (Magnet magnet in MonoSingleton<WeaponCharges>.Instance.magnets)
                {
                    if (magnet != null && !candidates.Contains(magnet))
                    {
                        candidates.Add(magnet);
                    }
                }
            }

            // The sphere is centred 1.5 units ahead along dir but has radius maxRange, so it can
            // reach past the range; the distance test below measures from origin and drops those.
            Collider[] hits = Physics.OverlapSphere(origin + dir * 1.5f, maxRange, LayerMaskDefaults.Get(LMD.EnemiesAndEnvironment) | 16384 | 1024 | 1, QueryTriggerInteraction.Collide);
            foreach (Collider collider in hits)
            {
                if (collider == null) continue;
                Magnet magnet = collider.GetComponentInParent<Magnet>() ?? collider.GetComponent<Magnet>();
                if (magnet != null && !candidates.Contains(magnet))
                {
                    candidates.Add(magnet);
                }
            }

            foreach (Magnet magnet in candidates)
            {
                if (magnet == null || !magnet.gameObject.activeInHierarchy) continue;
                if (player != null && magnet.transform.IsChildOf(player)) continue;

                Vector3 delta = magnet.transform.position - origin;
                float dist = delta.magnitude;
                if (dist > maxRange) continue;

                Vector3 toMagnet = delta.normalized;
                float forward = Vector3.Dot(dir, toMagnet);
                // Magnets behind or far off the aim are rejected unless they are within 2.2 units,
                // where any direction is accepted.
                if (forward < 0.35f && dist > 2.2f) continue;

                // Lower is better, and being dead ahead is worth 2 units of distance. Example: a
                // magnet 3 units straight ahead scores 3-2 = 1, one 2 units directly behind scores
                // 2+2 = 4, so the first wins.
                float score = dist - forward * 2f;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = magnet;
                }
            }
            return best;
        }

        public static void AttachMagnetToPlayer(Magnet magnet)
        {
            if (magnet == null || MonoSingleton<NewMovement>.Instance == null) return;

            Transform player = MonoSingleton<NewMovement>.Instance.transform;
            if (magnet.transform.IsChildOf(player)) return;

            // When the magnet rides a harpoon the whole harpoon is moved, otherwise only the
            // magnet's own object.
            Harpoon harpoon = magnet.GetComponentInParent<Harpoon>() ?? magnet.GetComponent<Harpoon>();
            GameObject root = harpoon != null ? harpoon.gameObject : magnet.gameObject;

            foreach (FixedJoint joint in root.GetComponentsInChildren<FixedJoint>())
            {
                UnityEngine.Object.Destroy(joint);
            }

            // The magnet's sphere collider, found directly or through its private col field, stays
            // enabled while every other collider under the root is turned off.
            SphereCollider col = magnet.GetComponent<SphereCollider>() ?? Traverse.Create(magnet).Field<SphereCollider>("col")?.Value;
            foreach (Collider collider in root.GetComponentsInChildren<Collider>())
            {
                if (collider != col)
                {
                    collider.enabled = false;
                }
            }

            foreach (Rigidbody rb in root.GetComponentsInChildren<Rigidbody>())
            {
                rb.isKinematic = true;
                rb.velocity = Vector3.zero;
            }

            // Lifetime in seconds from config, 18 when the entry is missing; it reschedules the
            // harpoon's MasterDestroy and sets a floor on the bomb timer.
            int life = PluginConfig.SelfMagnetDuration != null ? PluginConfig.SelfMagnetDuration.value : 18;
            if (harpoon != null)
            {
                Traverse t = Traverse.Create(harpoon);
                t.Field<bool>("hit").Value = true;
                t.Field<bool>("stopped").Value = true;
                harpoon.CancelInvoke("MasterDestroy");
                harpoon.Invoke("MasterDestroy", life);
            }

            // Parenting keeps the world pose, but position and rotation are overwritten right
            // after: 1.1 up and 0.25 forward of the player, rolled 90 degrees about the player's
            // forward axis.
            root.transform.SetParent(player, true);
            root.transform.position = player.position + Vector3.up * 1.1f + player.forward * 0.25f;
            root.transform.rotation = player.rotation * Quaternion.Euler(0f, 0f, 90f);

            TimeBomb bomb = root.GetComponentInChildren<TimeBomb>();
            if (bomb != null)
            {
                bomb.timer = Mathf.Max(bomb.timer, life);
                bomb.dontExplode = true;
            }

            magnet.onEnemy = null;

            if (MonoSingleton<TimeController>.Instance != null)
            {
                MonoSingleton<TimeController>.Instance.ParryFlash();
            }

            AudioSource source = root.GetComponentInChildren<AudioSource>();
            if (source != null)
            {
                source.pitch = 1.25f;
                source.Play();
            }
        }
    }
}
