/*
 * Drives an enraged Swordsmachine each frame while overdrive is on: it drains its attack cooldowns
 * faster, fires the shotgun on its own timer and punches targets close by while its sword is
 * thrown. The Enrage postfix adds this component and sets sm. After UnEnrage it stays attached but
 * returns early. It keeps two timers of its own and writes private machine state through
 * SwordsMachineRefHelper.
 */
using UnityEngine;

namespace UltraSlop.Patches
{
    public class SwordsMachineRageController : MonoBehaviour
    {
        public SwordsMachine sm;

        /// <summary>
        /// Each timer is reset only when its punch or shot fires, so time built up earlier carries
        /// over.
        /// </summary>
        private float thrownSwordAggressionTimer;
        private float shotgunFireTimer;

        private void Update()
        {
            if (sm == null) return;

            EnemyIdentifier eid = SwordsMachineRefHelper.GetEid(sm);
            if (eid != null && eid.dead) return;

            if (!sm.isEnraged) return;
            if (PluginConfig.SwordsMachineRageOverdrive == null || !PluginConfig.SwordsMachineRageOverdrive.value) return;

            float speedMod = eid != null ? eid.totalSpeedModifier : 1f;

            // Overdrive the melee attack cooldown rate
            ref float runningCooldown = ref SwordsMachineRefHelper.RunningAttackCooldownRef(sm);
            // Each frame subtracts an extra 1.5 × deltaTime × speedMod and clamps at zero. At 60
            // fps and speedMod 1, that is about 0.025 per frame.
            if (runningCooldown > 0f)
            {
                runningCooldown -= Time.deltaTime * 1.5f * speedMod;
                if (runningCooldown < 0f) runningCooldown = 0f;
            }

            // Overdrive the sword throw charge cooldown rate
            ref float swordCooldown = ref SwordsMachineRefHelper.SwordThrowChargeRef(sm);
            if (swordCooldown > 0f)
            {
                swordCooldown -= Time.deltaTime * 1.5f * speedMod;
                if (swordCooldown < 0f) swordCooldown = 0f;
            }

            // Overdrive shotgun fire rate continuous barrage
            EnemyTarget target = SwordsMachineRefHelper.GetTarget(sm);
            if (SwordsMachineRefHelper.UsingShotgunRef(sm) && target != null && target.isValid)
            {
                float dist = Vector3.Distance(sm.transform.position, target.position);
                shotgunFireTimer += Time.deltaTime;

                // A 0.9 s interval divided by speedMod, so speedMod 1.5 gives 0.6 s. A speedMod of
                // zero or less keeps 0.9 and avoids dividing by zero.
                float shotgunInterval = 0.9f;
                if (speedMod > 0f)
                {
                    shotgunInterval = shotgunInterval / speedMod;
                }

                // The timer keeps growing while the target is out of range or sight, so a shot
                // fires as soon as both conditions hold.
                if (shotgunFireTimer >= shotgunInterval)
                {
                    if (dist < 22f && SwordsMachineRefHelper.GetHasVision(sm))
                    {
                        shotgunFireTimer = 0f;
                        // gunDelay is cleared before the call. The ShootGun prefix also clears
                        // inAction for the duration of the call.
                        SwordsMachineRefHelper.GunDelayRef(sm) = false;
                        SwordsMachineRefHelper.ShootGunMethod(sm);
                    }
                }
            }

            // Overdrive high aggression punch attacks while waiting for the thrown sword
            if (SwordsMachineRefHelper.WaitingForSwordRef(sm) && target != null && target.isValid)
            {
                thrownSwordAggressionTimer += Time.deltaTime;
                float distToTarget = Vector3.Distance(sm.transform.position, target.position);

                // At most one punch every 0.5 s within 6.5 units: damage starts, the Slap
                // animation plays, and damage stops 0.35 s later.
                if (thrownSwordAggressionTimer > 0.5f && distToTarget < 6.5f)
                {
                    thrownSwordAggressionTimer = 0f;
                    SwordsMachineRefHelper.DamageStartMethod(sm);

                    Animator anim = SwordsMachineRefHelper.AnimRef(sm);
                    if (anim != null)
                    {
                        anim.Play("Slap");
                    }

                    Invoke(nameof(StopPunchDamage), 0.35f);
                }
            }
        }

        /// <summary>
        /// Checked against null because the machine can be destroyed within the 0.35 s delay.
        /// </summary>
        private void StopPunchDamage()
        {
            if (sm != null)
            {
                SwordsMachineRefHelper.DamageStopMethod(sm);
            }
        }
    }
}
