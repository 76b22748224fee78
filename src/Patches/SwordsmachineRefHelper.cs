/*
 * Gives the patches and the rage controller access to private SwordsMachine state through Harmony
 * field references and delegates. All of these are built once, when the class is first used. A
 * field reference returns the field by ref, so callers can both read and assign it. The method and
 * getter delegates call private members directly, with no reflection on each call.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace UltraSlop.Patches
{
    public static class SwordsMachineRefHelper
    {
        /// <summary>
        /// Null-tolerant. A null machine gives a null identifier, and callers then fall back to
        /// speedMod 1.
        /// </summary>
        public static EnemyIdentifier GetEid(SwordsMachine sm)
        {
            if (sm == null) return null;
            return sm.GetComponent<EnemyIdentifier>();
        }

        /// <summary>
        /// Null for a null machine. Otherwise the private target property is read through its
        /// getter delegate.
        /// </summary>
        public static EnemyTarget GetTarget(SwordsMachine sm)
        {
            if (sm == null) return null;
            return TargetGetter(sm);
        }

        /// <summary>
        /// A null machine is reported as having no vision, so the controller never fires at it.
        /// </summary>
        public static bool GetHasVision(SwordsMachine sm)
        {
            if (sm == null) return false;
            return HasVisionGetter(sm);
        }

        /// <summary>
        /// Each FieldRef takes the instance and returns the named private field by ref. For
        /// example, SwordsMachineRefHelper.GunDelayRef(sm) = false writes the field directly.
        /// </summary>
        public static readonly AccessTools.FieldRef<SwordsMachine, Animator> AnimRef = AccessTools.FieldRefAccess<SwordsMachine, Animator>("anim");
        public static readonly AccessTools.FieldRef<SwordsMachine, NavMeshAgent> NmaRef = AccessTools.FieldRefAccess<SwordsMachine, NavMeshAgent>("nma");
        public static readonly AccessTools.FieldRef<SwordsMachine, float> NormalAnimSpeedRef = AccessTools.FieldRefAccess<SwordsMachine, float>("normalAnimSpeed");
        public static readonly AccessTools.FieldRef<SwordsMachine, float> NormalMovSpeedRef = AccessTools.FieldRefAccess<SwordsMachine, float>("normalMovSpeed");
        public static readonly AccessTools.FieldRef<SwordsMachine, bool> InActionRef = AccessTools.FieldRefAccess<SwordsMachine, bool>("inAction");
        public static readonly AccessTools.FieldRef<SwordsMachine, float> RunningAttackCooldownRef = AccessTools.FieldRefAccess<SwordsMachine, float>("runningAttackCooldown");
        public static readonly AccessTools.FieldRef<SwordsMachine, float> SwordThrowChargeRef = AccessTools.FieldRefAccess<SwordsMachine, float>("swordThrowCharge");
        public static readonly AccessTools.FieldRef<SwordsMachine, bool> UsingShotgunRef = AccessTools.FieldRefAccess<SwordsMachine, bool>("usingShotgun");
        public static readonly AccessTools.FieldRef<SwordsMachine, bool> GunDelayRef = AccessTools.FieldRefAccess<SwordsMachine, bool>("gunDelay");
        public static readonly AccessTools.FieldRef<SwordsMachine, bool> WaitingForSwordRef = AccessTools.FieldRefAccess<SwordsMachine, bool>("waitingForSword");

        /// <summary>
        /// Open-instance delegates: the SwordsMachine passed in becomes the instance the private
        /// method runs on.
        /// </summary>
        public static readonly Action<SwordsMachine> CheckToAttackMethod = (Action<SwordsMachine>)Delegate.CreateDelegate(typeof(Action<SwordsMachine>), AccessTools.Method(typeof(SwordsMachine), "CheckToAttack"));
        public static readonly Action<SwordsMachine> ShootGunMethod = (Action<SwordsMachine>)Delegate.CreateDelegate(typeof(Action<SwordsMachine>), AccessTools.Method(typeof(SwordsMachine), "ShootGun"));
        public static readonly Action<SwordsMachine> DamageStartMethod = (Action<SwordsMachine>)Delegate.CreateDelegate(typeof(Action<SwordsMachine>), AccessTools.Method(typeof(SwordsMachine), "DamageStart"));
        public static readonly Action<SwordsMachine> DamageStopMethod = (Action<SwordsMachine>)Delegate.CreateDelegate(typeof(Action<SwordsMachine>), AccessTools.Method(typeof(SwordsMachine), "DamageStop"));

        /// <summary>
        /// Property getters bound the same way, used only by GetTarget and GetHasVision.
        /// </summary>
        private static readonly Func<SwordsMachine, EnemyTarget> TargetGetter = (Func<SwordsMachine, EnemyTarget>)Delegate.CreateDelegate(typeof(Func<SwordsMachine, EnemyTarget>), AccessTools.PropertyGetter(typeof(SwordsMachine), "target"));
        private static readonly Func<SwordsMachine, bool> HasVisionGetter = (Func<SwordsMachine, bool>)Delegate.CreateDelegate(typeof(Func<SwordsMachine, bool>), AccessTools.PropertyGetter(typeof(SwordsMachine), "hasVision"));
    }
}
