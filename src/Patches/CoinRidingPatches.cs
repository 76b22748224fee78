/*
 * Harmony hooks behind the coin backfire and coin riding features. When backfire is enabled, the
 * ReflectRevolver prefix may take over a player-shot coin that has no other coin to chain to. On a
 * chance roll it fires the beam back at the player, hurts them, and then either re-runs reflection
 * for queued beam hits or retires the coin. Start postfixes attach a CoinRider to the player and a
 * CoinFlightTracker to each coin. The hook-arm postfix uses the tracked flight time and a mount
 * radius to stop the hook and mount a nearby coin. GetDeleted decides whether a ridden coin's
 * explosion fires, and a standard punch while riding parries the ridden coin.
 */
using HarmonyLib;
using UnityEngine;

namespace UltraSlop.Patches
{
    [HarmonyPatch(typeof(Coin), "ReflectRevolver")]
    public static class CoinReflectRevolverPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Coin __instance)
        {
            if (__instance == null)
            {
                return true;
            }

            if (PluginConfig.CoinBackfire == null || !PluginConfig.CoinBackfire.value)
            {
                return true;
            }

            var traverse = Traverse.Create(__instance);
            // shotByEnemy is read through Traverse, and an unreadable field counts as false, so
            // the coin is treated as player-shot. Enemy-shot coins always reflect normally.
            bool shotByEnemy = traverse.Field<bool>("shotByEnemy")?.Value ?? false;

            if (shotByEnemy)
            {
                return true;
            }

            // A shot that can continue to another coin is never turned into a backfire, so
            // ricochet chains are left to the original method.
            if (CanChainToAnotherCoin(__instance))
            {
                return true;
            }

            // The roll is 0 to 99 and a backfire happens when roll is less than chance. With the
            // default 50, rolls 0 to 49 backfire, about half the time. A chance of 0 never
            // backfires and 100 always does.
            int chance = PluginConfig.CoinBackfireChance != null ? PluginConfig.CoinBackfireChance.value : 50;
            int roll = Random.Range(0, 100);

            if (roll >= chance)
            {
                return true;
            }

            // Returning false skips the original ReflectRevolver, so this shot is handled only by
            // ExecuteBackfire.
            ExecuteBackfire(__instance, traverse);
            return false;
        }

        public static bool CanChainToAnotherCoin(Coin coin)
        {
            // Returns true only when the coin's own vision query sees a different unshot coin. The
            // list scan is a cheap pre-check: a list of one coin, or one holding only null, shot
            // or inactive others, returns false without querying.
            CoinTracker tracker = MonoSingleton<CoinTracker>.Instance;
            if (tracker == null || tracker.revolverCoinsList == null || tracker.revolverCoinsList.Count <= 1)
            {
                return false;
            }

            bool hasOtherCoin = false;
            foreach (var otherCoin in tracker.revolverCoinsList)
            {
                if (otherCoin != null && otherCoin != coin && !otherCoin.shot && otherCoin.gameObject.activeInHierarchy)
                {
                    hasOtherCoin = true;
                    break;
                }
            }

            if (!hasOtherCoin)
            {
                return false;
            }

            try
            {
                var traverse = Traverse.Create(coin);
                var vision = traverse.Field<ULTRAKILL.Enemy.Vision>("vision")?.Value;
                var coinQuery = traverse.Field<ULTRAKILL.Enemy.VisionQuery>("coinQuery")?.Value;

                if (vision != null && coinQuery != null)
                {
                    // A zero or unreadable hitPoint falls back to the coin's position, so the
                    // vision search starts from where the coin actually is.
                    Vector3 hitPoint = traverse.Field<Vector3>("hitPoint")?.Value ?? Vector3.zero;
                    if (hitPoint == Vector3.zero)
                    {
                        hitPoint = coin.transform.position;
                    }
                    vision.UpdateSourcePos(hitPoint);

                    ULTRAKILL.Enemy.TargetDataRef result = default;
                    if (vision.TrySee(coinQuery, ref result) &&
                        result.target != null && result.target.GameObject != null)
                    {
                        Coin nextCoin = result.target.GameObject.GetComponent<Coin>();
                        if (nextCoin != null && nextCoin != coin && !nextCoin.shot)
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
                // If the vision lookup throws, the scan result decides. It is always true at this
                // point, so an error counts as chainable and lets the original reflection run.
                return hasOtherCoin;
            }

            // Reached when vision or the query is missing, or when what was seen is not another
            // unshot coin.
            return false;
        }

        private static void ExecuteBackfire(Coin coin, Traverse trav)
        {
            // pendingBeamHits is read reflectively as a queue. Its first entry is dequeued and its
            // hitPoint and altBeam are copied onto the coin, so this backfire consumes that hit.
            var beamHits = trav.Field("pendingBeamHits")?.GetValue();

            if (beamHits != null)
            {
                int count = (int)(beamHits.GetType().GetProperty("Count")?.GetValue(beamHits) ?? 0);
                if (count > 0)
                {
                    var firstHit = beamHits.GetType().GetMethod("Dequeue")?.Invoke(beamHits, null);
                    if (firstHit != null)
                    {
                        var hitTrav = Traverse.Create(firstHit);
                        trav.Field<Vector3>("hitPoint").Value = hitTrav.Field<Vector3>("hitPoint").Value;
                        trav.Field<GameObject>("altBeam").Value = hitTrav.Field<GameObject>("altBeam").Value;
                    }
                }
            }

            var collider = coin.GetComponent<SphereCollider>();
            if (collider != null)
            {
                // Disabling the collider keeps further shots from hitting the coin while it
                // backfires.
                collider.enabled = false;
            }

            trav.Method("UntrackCoin").GetValue();

            Vector3 coinPos = trav.Field<Vector3>("hitPoint")?.Value ?? Vector3.zero;
            if (coinPos == Vector3.zero)
            {
                coinPos = coin.transform.position;
            }

            // The target is the camera's default position, then the player's body raised 1.2
            // units, and as a last resort one unit forward of the coin, so fireDirection never
            // normalizes a zero vector.
            Vector3 playerPos;
            if (MonoSingleton<CameraController>.Instance != null)
            {
                playerPos = MonoSingleton<CameraController>.Instance.GetDefaultPos();
            }
            else if (MonoSingleton<NewMovement>.Instance != null)
            {
                playerPos = MonoSingleton<NewMovement>.Instance.transform.position + Vector3.up * 1.2f;
            }
            else
            {
                playerPos = coinPos + Vector3.forward;
            }

            Vector3 fireDirection = (playerPos - coinPos).normalized;
            GameObject altBeam = trav.Field<GameObject>("altBeam")?.Value;
            GameObject refBeam = trav.Field<GameObject>("refBeam")?.Value;

            GameObject backfireBeam = null;
            float shotDamage = 2f;
            // power defaults to 2, and a quarter of it is added to the beam. For example, power 4
            // adds 1 to addedDamage and 1 times coinDamageBonusMultiplier to damage. The beam's
            // resulting damage then replaces the 2 used for the player hit.
            float trueBeamDamage = trav.Field<float>("power")?.Value ?? 2f;

            // An existing altBeam is moved and reused, and otherwise refBeam is cloned at the coin
            // aimed at the player. With neither, only a line visual is drawn for 0.4 seconds and
            // shotDamage stays 2.
            if (altBeam != null)
            {
                backfireBeam = altBeam;
                backfireBeam.transform.position = coinPos;
                backfireBeam.transform.rotation = Quaternion.LookRotation(fireDirection);
            }
            else if (refBeam != null)
            {
                backfireBeam = Object.Instantiate(refBeam, coinPos, Quaternion.LookRotation(fireDirection));
            }

            if (backfireBeam != null)
            {
                RevolverBeam beamComp = backfireBeam.GetComponent<RevolverBeam>();
                if (beamComp != null)
                {
                    beamComp.addedDamage += trueBeamDamage / 4f;
                    beamComp.damage += (trueBeamDamage / 4f) * beamComp.coinDamageBonusMultiplier;
                    shotDamage = beamComp.damage;
                }
                backfireBeam.SetActive(true);
            }
            else
            {
                GameObject debugBeam = new GameObject("CoinBackfireBeam");
                LineRenderer lr = debugBeam.AddComponent<LineRenderer>();
                lr.positionCount = 2;
                lr.SetPosition(0, coinPos);
                lr.SetPosition(1, playerPos);
                lr.startWidth = 0.15f;
                lr.endWidth = 0.15f;
                Object.Destroy(debugBeam, 0.4f);
            }

            // Player damage is the beam damage times 10, rounded, with a floor of 5. shotDamage 2
            // gives 20, while 0.3 gives 3 and is raised to 5. A player already dead is not hurt
            // again.
            int damage = Mathf.Max(5, Mathf.RoundToInt(shotDamage * 10f));

            if (MonoSingleton<NewMovement>.Instance != null && !MonoSingleton<NewMovement>.Instance.dead)
            {
                MonoSingleton<NewMovement>.Instance.GetHurt(damage, true, 1f, false, false, 0.35f);
            }

            GameObject hitSoundObj = trav.Field<GameObject>("coinHitSound")?.Value;
            if (hitSoundObj != null)
            {
                GameObject soundInstance = Object.Instantiate(hitSoundObj, coinPos, Quaternion.identity);
                AudioSource[] sources = soundInstance.GetComponents<AudioSource>();

                // Sources are played only when power exceeds 2, pitched up by a fifth per point
                // above 2, so power 4.5 gives pitch 1.5.
                if (trueBeamDamage > 2f)
                {
                    float pitchMultiplier = 1f + (trueBeamDamage - 2f) / 5f;
                    foreach (AudioSource source in sources)
                    {
                        if (source != null)
                        {
                            source.pitch = pitchMultiplier;
                            source.Play();
                        }
                    }
                }
            }

            if (MonoSingleton<StyleHUD>.Instance != null)
            {
                // Zero style points are added only to show the damage text, which uses the Russian
                // string when that language is selected.
                string styleText = PluginConfig.Language != null && PluginConfig.Language.value == ModLanguage.Russian
                    ? $"<color=red>РИКОШЕТ В СЕБЯ (-{damage} HP)</color>"
                    : $"<color=red>COIN BACKFIRE (-{damage} HP)</color>";
                MonoSingleton<StyleHUD>.Instance.AddPoints(0, styleText, null, null, -1, "", "");
            }

            // Remaining queued hits make the coin reflect again after 0.05 seconds. That call goes
            // through this prefix again, so each remaining hit gets its own chain check and
            // backfire roll.
            bool shouldContinue = false;
            if (beamHits != null)
            {
                int count = (int)(beamHits.GetType().GetProperty("Count")?.GetValue(beamHits) ?? 0);
                shouldContinue = count > 0;
            }

            if (shouldContinue)
            {
                coin.Invoke("ReflectRevolver", 0.05f);
                return;
            }
            else
            {
                // With nothing queued, the coin is hidden and handed to a new CoinCollector, and
                // its pending GetDeleted invocation is cancelled.
                coin.gameObject.SetActive(false);
                GameObject collectorObj = new GameObject("CoinCollectorTemp");
                CoinCollector collector = collectorObj.AddComponent<CoinCollector>();
                collector.coin = coin.gameObject;
                coin.CancelInvoke("GetDeleted");
            }
        }
    }

    [HarmonyPatch(typeof(NewMovement), "Start")]
    public static class NewMovementCoinRiderPatch
    {
        [HarmonyPostfix]
        public static void Postfix(NewMovement __instance)
        {
            if (__instance == null)
            {
                return;
            }

            // Resets the same player flags and rotation-only constraints as the respawn hooks. The
            // null check adds at most one CoinRider, so a repeated Start does not add a duplicate.
            __instance.levelOver = false;
            __instance.gameObject.layer = 2;
            if (__instance.rb != null)
            {
                __instance.rb.constraints =
                    RigidbodyConstraints.FreezeRotationX |
                    RigidbodyConstraints.FreezeRotationY |
                    RigidbodyConstraints.FreezeRotationZ;
            }

            if (__instance.GetComponent<CoinRider>() == null)
            {
                __instance.gameObject.AddComponent<CoinRider>();
            }
        }
    }

    [HarmonyPatch(typeof(Coin), "Start")]
    public static class CoinSpawnFlightTrackerPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Coin __instance)
        {
            if (__instance == null)
            {
                return;
            }

            // Each coin gets one CoinFlightTracker. The hook-catch postfix reads its FlightTime
            // and treats a coin without a tracker as 0 seconds old.
            if (__instance.GetComponent<CoinFlightTracker>() == null)
            {
                __instance.gameObject.AddComponent<CoinFlightTracker>();
            }
        }
    }

    [HarmonyPatch(typeof(HookArm), "Update")]
    public static class HookArmCoinCatchPatch
    {
        [HarmonyPostfix]
        public static void Postfix(HookArm __instance)
        {
            if (__instance == null || __instance.hook == null)
            {
                return;
            }

            if (PluginConfig.CoinRiding == null || !PluginConfig.CoinRiding.value)
            {
                return;
            }

            // Coins are caught only while the hook is being thrown or pulling.
            if (__instance.state != HookState.Throwing && __instance.state != HookState.Pulling)
            {
                return;
            }

            CoinTracker tracker = MonoSingleton<CoinTracker>.Instance;
            if (tracker == null || tracker.revolverCoinsList == null)
            {
                return;
            }

            Vector3 hookPos = __instance.hook.position;

            foreach (var coin in tracker.revolverCoinsList)
            {
                if (coin == null || coin.shot || !coin.gameObject.activeInHierarchy)
                {
                    continue;
                }

                CoinFlightTracker flightTracker = coin.GetComponent<CoinFlightTracker>();
                float flightTime = flightTracker != null ? flightTracker.FlightTime : 0f;
                // Coins younger than the minimum flight time, 0.5 seconds when unconfigured, are
                // skipped.
                float minFlightTime = PluginConfig.CoinMinFlightTime != null ? PluginConfig.CoinMinFlightTime.value : 0.5f;

                if (flightTime < minFlightTime)
                {
                    continue;
                }

                // The configured radius is scaled by 1.25 with a floor of 2.0, so 1.0 gives 2.0
                // and 3.0 gives 3.75. With no config the radius is 2.2.
                float mountRadius = PluginConfig.CoinMountRadius != null
                    ? Mathf.Max(2.0f, PluginConfig.CoinMountRadius.value * 1.25f)
                    : 2.2f;

                float dist = Vector3.Distance(hookPos, coin.transform.position);
                if (dist <= mountRadius)
                {
                    // Stops the hook and mounts the first coin in list order within range, adding
                    // a CoinRider if the player lacks one. The break means at most one coin is
                    // mounted per frame.
                    __instance.StopThrow(0f, false);

                    NewMovement player = MonoSingleton<NewMovement>.Instance;
                    if (player != null)
                    {
                        CoinRider rider = player.GetComponent<CoinRider>() ?? player.gameObject.AddComponent<CoinRider>();
                        rider.MountCoin(coin);
                    }
                    break;
                }
            }
        }
    }

    [HarmonyPatch(typeof(Coin), "GetDeleted")]
    public static class CoinGetDeletedExplosionPatch
    {
        [HarmonyPrefix]
        public static void Prefix(Coin __instance)
        {
            if (__instance == null)
            {
                return;
            }

            RiddenCoinExplosion explosion = __instance.GetComponent<RiddenCoinExplosion>();
            if (explosion != null)
            {
                // The prefix returns void, so GetDeleted always runs afterwards. A ridden coin
                // shot by the player or an enemy has its explosion disarmed, while one expiring
                // unshot explodes.
                if (__instance.shot || __instance.shotByEnemy)
                {
                    explosion.Disarm();
                }
                else
                {
                    explosion.TriggerExplosion();
                }
            }
        }
    }

    [HarmonyPatch(typeof(Punch), "PunchStart")]
    public static class PunchCoinRidingParryPatch
    {
        [HarmonyPrefix]
        public static void Prefix(Punch __instance)
        {
            // Only a Standard punch while riding an active, unshot coin parries it, and every
            // other punch passes through unchanged.
            if (__instance == null || __instance.type != FistType.Standard)
                return;

            if (CoinRider.Instance == null || !CoinRider.Instance.IsRiding || CoinRider.Instance.CurrentCoin == null)
                return;

            Coin ridingCoin = CoinRider.Instance.CurrentCoin;

            if (ridingCoin != null && !ridingCoin.shot && ridingCoin.gameObject.activeInHierarchy)
            {
                // The coin and punch flags are set before the original PunchStart runs, so the
                // original sees the punch as already having hit a coin and parried. The coin is
                // then deflected by the punch.
                ridingCoin.doubled = true;

                var animator = __instance.anim;
                if (animator != null)
                {
                    animator.Play("Hook", 0, 0.065f);
                }

                __instance.alreadyHitCoin = true;
                __instance.parriedSomething = true;

                if (MonoSingleton<TimeController>.Instance != null)
                {
                    MonoSingleton<TimeController>.Instance.ParryFlash();
                }

                ridingCoin.DelayedPunchflection();
            }
        }
    }
}
