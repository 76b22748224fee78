/*
 * Builds the mod's settings menu with the PluginConfigurator library and exposes each created
 * field through a static property that other code reads. Init must run before anything touches
 * those properties. It creates the root entries and the Weapons, Enemies, LIDAR shop and Hippie
 * viewmodel sub-panels, then wires the change handlers. Picking a preset other than Custom makes
 * ApplyPreset overwrite many fields, while hand-editing a hooked field flips the preset back to
 * Custom; the isApplyingPreset flag keeps those two paths apart. ApplyLanguage rewrites the
 * visible labels for English or Russian, and the LIDAR shop buttons pass purchases to
 * LidarUpgradeManager and redraw their own captions.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using PluginConfig.API;
using PluginConfig.API.Fields;
using PluginConfig.API.Decorators;
using PluginConfig.API.Functionals;
using UnityEngine;

namespace UltraSlop
{
    /// <summary>
    /// Every property below is null until Init or InitLidarShop assigns it. All setters are
    /// private, so only this class can replace a field object; other code only reads the fields'
    /// values. Code that may run before Init, such as the two message helpers at the bottom, checks
    /// Language for null first.
    /// </summary>
    public static class PluginConfig
    {
        /// <summary>
        /// Holds the object returned by PluginConfigurator.Create in Init. Its rootPanel parents
        /// the language selector, the preset and challenge fields, and the four sub-panels.
        /// </summary>
        public static PluginConfigurator Configurator { get; private set; }

        // --- Language Selector ---
        public static EnumField<ModLanguage> Language { get; private set; }

        // --- Presets ---
        public static ConfigHeader PresetHeader { get; private set; }
        /// <summary>
        /// Defaults to Insanity. ApplyPreset is reached through this field's postValueChangeEvent.
        /// OnFieldChanged writes Custom into it when the player edits a watched field, marking the
        /// current values as no longer matching a named preset.
        /// </summary>
        public static EnumField<DifficultyPreset> Preset { get; private set; }

        // --- Challenges ---
        public static ConfigHeader ChallengeHeader { get; private set; }
        /// <summary>
        /// This is a single enum, so at most one challenge is active at once. Each change passes
        /// the new value to ChallengeManager.OnChallengeChanged. This field is not among the
        /// Custom-preset triggers, so switching challenges leaves Preset as it is.
        /// </summary>
        public static EnumField<ChallengeMode> ActiveChallenge { get; private set; }

        // --- Weapons ---
        public static ConfigPanel WeaponsMenu { get; private set; }

        // --- Enemies ---
        public static ConfigPanel EnemiesMenu { get; private set; }

        // --- Coins ---
        public static ConfigHeader CoinsHeader { get; private set; }
        /// <summary>
        /// Offers Instant, EndOfLevel or Both, per the captions ApplyLanguage sets, and defaults to
        /// EndOfLevel. None of the three presets writes it, so a preset switch keeps the player's
        /// choice.
        /// </summary>
        public static EnumField<DeductionMode> Mode { get; private set; }
        /// <summary>
        /// Coin price in P, limited by the field to 1 through 1,000,000. Presets set 100 for
        /// Vanilla+, 500 for Hard and 2000 for Insanity; 2000 is also the constructor default.
        /// </summary>
        public static IntField CostPerCoin { get; private set; }
        /// <summary>
        /// Off in Vanilla+ and on in Hard and Insanity. Editing it by hand switches the preset to
        /// Custom.
        /// </summary>
        public static BoolField BankruptExplosion { get; private set; }
        /// <summary>
        /// True in all three presets and not a Custom trigger, so hand edits keep the preset name
        /// until the next preset pick resets it.
        /// </summary>
        public static BoolField PreventThrowIfBroke { get; private set; }
        /// <summary>
        /// False by default and in every preset.
        /// </summary>
        public static BoolField ShowStyleToast { get; private set; }
        public static BoolField CoinBackfire { get; private set; }
        /// <summary>
        /// Whole percent from 0 to 100, separate from the CoinBackfire on/off switch, which every
        /// preset leaves on. Presets give 1, 25 and 40. Among the numeric coin fields, only this
        /// chance and CostPerCoin switch the preset to Custom when edited.
        /// </summary>
        public static IntField CoinBackfireChance { get; private set; }
        public static BoolField CoinRiding { get; private set; }
        /// <summary>
        /// Seconds from 0 to 3, default 0.5. Hard and Insanity write 0.15. Vanilla+ does not write
        /// it and turns CoinRiding off instead, so the previous value survives a switch to
        /// Vanilla+.
        /// </summary>
        public static FloatField CoinMinFlightTime { get; private set; }
        /// <summary>
        /// Radius in metres from 0.5 to 5. The value 1.8 is both the default and what Hard and
        /// Insanity write.
        /// </summary>
        public static FloatField CoinMountRadius { get; private set; }
        /// <summary>
        /// Vanilla+ writes false together with CoinRiding false; Hard and Insanity write true.
        /// </summary>
        public static BoolField CoinExplosionOnLand { get; private set; }

        // --- Ultra-Leak ---
        public static ConfigHeader LeakHeader { get; private set; }
        public static BoolField UltraLeak { get; private set; }
        /// <summary>
        /// Vanilla+ turns both leak switches off, and Hard and Insanity turn both on. Of the two,
        /// only edits to UltraLeak switch the preset to Custom.
        /// </summary>
        public static BoolField UltraLeakAllShotguns { get; private set; }

        // --- Alternate Shotgun (Jackhammer) ---
        public static ConfigHeader AltShotgunHeader { get; private set; }
        public static BoolField HammerExplodeOnCharge { get; private set; }
        /// <summary>
        /// Float percent from 0 to 100, default 5, paired with HammerExplodeGrowthPerSec, which
        /// ranges 0.5 to 20 per second. The presets pair them as 2 and 2, 5 and 4, then 8 and 6.
        /// Zero is allowed for the base chance but not for the growth, whose floor is 0.5.
        /// </summary>
        public static FloatField HammerExplodeChance { get; private set; }
        public static FloatField HammerExplodeGrowthPerSec { get; private set; }
        /// <summary>
        /// Per-second multiplier from 0.2 to 5, with HammerMaxDamageMultiplier (1.5 to 10) as a
        /// separate ceiling field. Presets set 1.0 with 3.0, 1.25 with 4.5 and 1.5 with 6.0.
        /// Insanity's 6.0 is above the 5.0 constructor default but inside the field's range.
        /// </summary>
        public static FloatField HammerChargeDamageMultiplier { get; private set; }
        public static FloatField HammerMaxDamageMultiplier { get; private set; }

        // --- Railcannon (Charge Shot) ---
        public static ConfigHeader RailcannonChargeHeader { get; private set; }
        /// <summary>
        /// The charge shot stays on in all three presets, Vanilla+ included.
        /// </summary>
        public static BoolField RailcannonCharge { get; private set; }
        /// <summary>
        /// Fraction of vanilla damage from 0.05 to 1.0. Every preset writes 0.25, the same as the
        /// default.
        /// </summary>
        public static FloatField RailcannonBaseDamageFraction { get; private set; }
        /// <summary>
        /// Range 0.1 to 10. The presets run opposite to difficulty: Vanilla+ 2.0, Hard 1.0 and
        /// Insanity 0.5, with 0.5 also the default.
        /// </summary>
        public static FloatField RailcannonChargeDamageMultiplier { get; private set; }
        /// <summary>
        /// Every preset enables the wall explosion.
        /// </summary>
        public static BoolField RailcannonWallExplosion { get; private set; }
        /// <summary>
        /// Seconds from 0.5 to 10. Every preset writes 3, which is also the default.
        /// </summary>
        public static FloatField RailcannonWallExplosionChargeTime { get; private set; }
        /// <summary>
        /// Whole percent from 0 to 100 with default 30. Vanilla+ and Hard write 20 and Insanity 30.
        /// RailcannonExplodeInHandsDamage beside it ranges 1 to 200 and gets 25, 50 and 75.
        /// </summary>
        public static IntField RailcannonExplodeInHandsChance { get; private set; }
        public static IntField RailcannonExplodeInHandsDamage { get; private set; }
        /// <summary>
        /// Explosion sizes in metres, each limited to 5 through 60. Every preset restores 24 for
        /// red and 10.5 for blue, which are the defaults.
        /// </summary>
        public static FloatField RailcannonRedExplosionSize { get; private set; }
        public static FloatField RailcannonBlueExplosionSize { get; private set; }

        // --- Green Railcannon (Screwdriver) ---
        public static ConfigHeader GreenRailcannonHeader { get; private set; }
        public static BoolField GreenRailcannonParryOverheal { get; private set; }
        /// <summary>
        /// Overheal from 1 to 100, default 20. Hard and Insanity write 20. Vanilla+ only turns
        /// GreenRailcannonParryOverheal off and leaves this number alone.
        /// </summary>
        public static IntField DrillParryOverhealAmount { get; private set; }

        // --- Self-Magnet (Knuckleblaster) ---
        public static ConfigHeader MagnetHeader { get; private set; }
        public static BoolField SelfMagnet { get; private set; }
        /// <summary>
        /// Whole seconds from 1 to 60. Hard and Insanity set 18, and Vanilla+ disables SelfMagnet
        /// without touching the duration. Editing SelfMagnet switches the preset to Custom, but
        /// editing this duration does not.
        /// </summary>
        public static IntField SelfMagnetDuration { get; private set; }

        // --- Held Parry (Feedbacker) ---
        public static ConfigHeader HeldParryHeader { get; private set; }
        /// <summary>
        /// All three presets write the same seven held-parry values, equal to the constructor
        /// defaults: enabled, 1.0 s duration, 0.25 animation speed, radius 6, 0.2 s hold threshold,
        /// end on release and 3 s cooldown. None of these fields is a Custom trigger. Editing them
        /// keeps the preset name, and the next preset pick resets them.
        /// </summary>
        public static BoolField HeldParryEnabled { get; private set; }
        public static FloatField HeldParryDuration { get; private set; }
        /// <summary>
        /// Animation speed ranges 0.05 to 1.0. HeldParryRadius below ranges 2 to 20.
        /// </summary>
        public static FloatField HeldParryAnimSpeed { get; private set; }
        public static FloatField HeldParryRadius { get; private set; }
        /// <summary>
        /// Seconds of hold before the parry starts, limited to 0.05 through 0.5.
        /// </summary>
        public static FloatField HeldParryThreshold { get; private set; }
        public static BoolField HeldParryContinuousHold { get; private set; }
        /// <summary>
        /// Cooldown in seconds from 0 to 15. Zero is inside the range.
        /// </summary>
        public static FloatField HeldParryCooldown { get; private set; }

        // --- Soldier ---
        public static ConfigHeader SoldierHeader { get; private set; }
        public static BoolField SoldierWhiplashDualWield { get; private set; }
        /// <summary>
        /// Whole percent from 0 to 100; its caption calls it the chance of the cripple outcome
        /// against dual wield. Hard and Insanity write 50, with 5 seconds for
        /// SoldierDualWieldDuration. Vanilla+ only switches SoldierWhiplashDualWield off.
        /// </summary>
        public static IntField SoldierCrippleChance { get; private set; }
        public static IntField SoldierDualWieldDuration { get; private set; }

        // --- Ankle Sprain ---
        public static ConfigHeader AnkleHeader { get; private set; }
        public static BoolField AnkleSprainMechanic { get; private set; }
        public static FloatField AnkleSprainDuration { get; private set; }
        /// <summary>
        /// The base chance and the on-enemy chance are separate percentages, each 0 to 100. Hard
        /// writes 2 and 6, and Insanity writes 5 and 12, which are the defaults. Vanilla+ turns
        /// AnkleSprainMechanic off and leaves both numbers.
        /// </summary>
        public static IntField AnkleSprainBaseChance { get; private set; }
        public static IntField AnkleSprainEnemyChance { get; private set; }

        // --- Maurice / Mini ---
        public static ConfigHeader MauriceHeader { get; private set; }
        public static BoolField MauriceMiniSplit { get; private set; }
        /// <summary>
        /// Kill window in seconds, 0.1 to 10. Hard shortens it to 1.0 and Insanity uses 2.0, the
        /// default. Vanilla+ disables MauriceMiniSplit and keeps the window.
        /// </summary>
        public static FloatField MauriceMaxKillTime { get; private set; }
        /// <summary>
        /// The three rage switches are off in Vanilla+ and on in both Hard and Insanity. Edits to
        /// any of them switch the preset to Custom.
        /// </summary>
        public static BoolField MauriceRageOnParry { get; private set; }
        public static BoolField MauriceRageOverdrive { get; private set; }
        public static BoolField MauriceRageBabyShoot { get; private set; }

        // --- Red Revolver (Sharpshooter) ---
        public static ConfigHeader RedRevolverHeader { get; private set; }
        public static BoolField RedRevolverSelfDamage { get; private set; }
        /// <summary>
        /// Ranges 0 to 100; per its caption, 0 means the beam's own damage is used, and the range
        /// allows 0. Hard and Insanity write 30.
        /// </summary>
        public static IntField RedRevolverSelfDamageAmount { get; private set; }
        /// <summary>
        /// Off in Vanilla+ and on in Hard and Insanity. Unlike RedRevolverSelfDamage, it is not a
        /// Custom trigger.
        /// </summary>
        public static BoolField RedRevolverAimAssistAtPlayer { get; private set; }

        // --- Projectile / Shotgun Boost Ricochet ---
        public static ConfigHeader ProjBoostHeader { get; private set; }
        public static BoolField ProjBoostRicochet { get; private set; }
        /// <summary>
        /// Bounce limit from 1 to 10: Hard writes 3 and Insanity 5. Hard also turns
        /// ProjBoostAimAssist off, while Insanity turns it on. Neither the count nor aim assist is
        /// a Custom trigger.
        /// </summary>
        public static IntField ProjBoostRicochetCount { get; private set; }
        public static BoolField ProjBoostAimAssist { get; private set; }
        public static BoolField ProjBoostSelfDamageOnHit { get; private set; }

        // --- Virtue ---
        public static ConfigHeader VirtueHeader { get; private set; }
        /// <summary>
        /// Three patterns: Default, Cross and Star. Vanilla+, Hard and Insanity pick them in that
        /// order. This is the one enum field that HookCustomPresetTriggers watches.
        /// </summary>
        public static EnumField<VirtueBeamMode> VirtueBeamAttack { get; private set; }
        public static BoolField VirtueBeamParryable { get; private set; }
        /// <summary>
        /// All three presets keep both VirtueBeamParryable and VirtueCoreDrop on.
        /// </summary>
        public static BoolField VirtueCoreDrop { get; private set; }
        /// <summary>
        /// Pellet count ranges 1 to 300 and per-pellet damage 1 to 50. Hard writes 100 pellets at
        /// 15 and Insanity 150 at 20. Vanilla+ leaves both as they were while keeping
        /// VirtueCoreDrop on.
        /// </summary>
        public static IntField VirtueCorePelletCount { get; private set; }
        public static FloatField VirtueCorePelletDamage { get; private set; }

        // --- Turret ---
        public static ConfigHeader TurretHeader { get; private set; }
        public static BoolField TurretDodgeHook { get; private set; }
        /// <summary>
        /// Cooldown ranges 1 to 10 seconds and speed 15 to 60. Hard writes 3.0 and 35, and Insanity
        /// writes 2.0 and 45. Vanilla+ just turns TurretDodgeHook off.
        /// </summary>
        public static FloatField TurretDodgeCooldown { get; private set; }
        public static FloatField TurretDodgeSpeed { get; private set; }

        // --- Cleaner Mode ---
        public static ConfigHeader CleanerHeader { get; private set; }
        /// <summary>
        /// Hard writes 0.35 tick damage and a 12 m range for the washer, with vacuum pull 42 and
        /// launch 55. Insanity writes 0.5, 15, 60 and 75, all equal to the defaults. Vanilla+
        /// writes none of the cleaner fields.
        /// </summary>
        public static FloatField WasherChainsawDamage { get; private set; }
        public static FloatField WasherChainsawRange { get; private set; }
        public static FloatField VacuumPullStrength { get; private set; }
        public static FloatField VacuumLaunchSpeed { get; private set; }
        /// <summary>
        /// No preset writes FishingRodDamage or FishingRodHookSpeed, so they keep the player's
        /// values through every preset change.
        /// </summary>
        public static FloatField FishingRodDamage { get; private set; }
        public static FloatField FishingRodHookSpeed { get; private set; }
        /// <summary>
        /// The three soap fields are the only cleaner settings that switch the preset to Custom
        /// when edited. Hard writes 4.5, 55 and 30, and Insanity writes 5, 65 and 30.
        /// </summary>
        public static FloatField SoapDamage { get; private set; }
        public static FloatField SoapSpeed { get; private set; }
        public static FloatField SoapAutoReturnTime { get; private set; }

        // --- Rocket Launcher ---
        public static ConfigHeader RocketHeader { get; private set; }
        public static BoolField RocketMisfire { get; private set; }
        /// <summary>
        /// Whole percent from 0 to 100. Hard writes 20 and Insanity 30. Vanilla+ turns
        /// RocketMisfire off and keeps the chance.
        /// </summary>
        public static IntField RocketMisfireChance { get; private set; }

        // --- Sawblade Launcher ---
        public static ConfigHeader SawbladeHeader { get; private set; }
        public static BoolField SawbladeSelfDamage { get; private set; }
        /// <summary>
        /// Self-damage per hit from 1 to 50. Hard writes the minimum of 1 and Insanity writes 5.
        /// </summary>
        public static IntField SawbladeSelfDamageAmount { get; private set; }

        // --- Enemy Buffs ---
        public static ConfigHeader EnemyBuffHeader { get; private set; }
        public static BoolField FilthFastMovement { get; private set; }
        /// <summary>
        /// Hard keeps blood revival on while turning FilthFastMovement off; Insanity turns both on.
        /// </summary>
        public static BoolField FilthBloodRevival { get; private set; }
        /// <summary>
        /// Radius ranges 5 to 100 m and delay 0.5 to 5 s. Every preset writes 25 and 1.5, so these
        /// differ from a preset only after a hand edit.
        /// </summary>
        public static FloatField FilthRevivalRadius { get; private set; }
        public static FloatField FilthRevivalDelay { get; private set; }
        public static BoolField StrayMauriceAttack { get; private set; }
        /// <summary>
        /// Burst size ranges 1 to 10 and interval 0.05 to 0.5 s. Vanilla+ and Hard write 3 shots at
        /// 0.2 s, and Insanity writes 4 at 0.14 s.
        /// </summary>
        public static IntField StrayBurstCount { get; private set; }
        public static FloatField StrayBurstInterval { get; private set; }
        // Boss reworks and blood overcharge: read by their patches, which treat an entry left
        // unset (null) as the rework's default.
        public static BoolField V2ReworkEnabled { get; private set; }
        public static BoolField GabrielReworkExtra { get; private set; }
        public static BoolField GabrielArenaCross { get; private set; }
        public static BoolField GabrielSecondFiveSwords { get; private set; }
        public static BoolField PrimeReworkExtra { get; private set; }
        public static BoolField PrimeOppositeTeleport { get; private set; }
        public static BoolField PrimeHookBreak { get; private set; }
        public static BoolField BloodOverchargeEnabled { get; private set; }
        public static FloatField BloodOverchargeMultiplier { get; private set; }
        /// <summary>
        /// SoldierNineSpread, StreetcleanerDeathFireRing, SchismMauriceBeam and
        /// SwordsMachinePelletRicochet are on only in Insanity.
        /// </summary>
        public static BoolField SoldierNineSpread { get; private set; }
        public static BoolField StreetcleanerDeathFireRing { get; private set; }
        public static BoolField SchismMauriceBeam { get; private set; }
        /// <summary>
        /// The three drone switches are on only in Insanity.
        /// </summary>
        public static BoolField DroneWhiplashDodge { get; private set; }
        public static BoolField DroneFlashbangOnDeath { get; private set; }
        public static BoolField DroneDeathProjectiles { get; private set; }
        /// <summary>
        /// CerberusTripleDash, MauriceLaserDash and MannequinMindflayerBurst are likewise on only
        /// in Insanity.
        /// </summary>
        public static BoolField CerberusTripleDash { get; private set; }
        public static BoolField MauriceLaserDash { get; private set; }
        public static BoolField MannequinMindflayerBurst { get; private set; }
        public static BoolField SwordsMachinePelletRicochet { get; private set; }
        /// <summary>
        /// Bounce count from 1 to 20. Only the Insanity preset writes it (4), so Vanilla+ and Hard
        /// leave it at its current value while turning SwordsMachinePelletRicochet off.
        /// </summary>
        public static IntField SwordsMachinePelletBounces { get; private set; }
        /// <summary>
        /// Off in Vanilla+ and on in Hard and Insanity, matching the Maurice rage switches.
        /// </summary>
        public static BoolField SwordsMachineRageOverdrive { get; private set; }
        /// <summary>
        /// Damage ranges 0.1 to 100 and maximum range 5 to 300. Every preset writes 1.0 and 25.0.
        /// </summary>
        public static FloatField MindflayerSwarmDamage { get; private set; }
        public static FloatField MindflayerSwarmMaxRange { get; private set; }

        // --- Gutterman ---
        public static ConfigHeader GuttermanHeader { get; private set; }
        public static BoolField GuttermanBellyFlop { get; private set; }
        public static BoolField GuttermanCombatBellyFlop { get; private set; }
        /// <summary>
        /// Shockwave damage ranges 1 to 100 and speed 10 to 100, and every preset writes 8 and 35.
        /// Hard enables GuttermanBellyFlop but not the combat leap, while Insanity enables both.
        /// </summary>
        public static IntField GuttermanBellyFlopDamage { get; private set; }
        public static FloatField GuttermanBellyFlopSpeed { get; private set; }

        // --- LIDAR Shop ---
        public static ConfigPanel LidarMenu { get; private set; }
        /// <summary>
        /// Settings header. ApplyLanguage sets its text only after a null check.
        /// </summary>
        public static ConfigHeader LidarGeneralHeader { get; private set; }
        /// <summary>
        /// Highlight time ranges 1 to 30 s and charge cost 0.01 to 1.0 per scan. No preset writes
        /// these, and neither switches the preset to Custom.
        /// </summary>
        public static FloatField LidarHighlightDuration { get; private set; }
        public static FloatField LidarChargeCost { get; private set; }
        public static ConfigHeader LidarShopHeader { get; private set; }
        /// <summary>
        /// Purchased levels, bounded at 4, 4, 4 and 3. InitLidarShop makes them non-interactable so
        /// the player can see but not type a level, and this class never writes their values.
        /// </summary>
        public static IntField LidarMaxPointsLevel { get; private set; }
        public static IntField LidarPointsPerScanLevel { get; private set; }
        public static IntField LidarScanRangeLevel { get; private set; }
        public static IntField LidarColorFidelityLevel { get; private set; }
        /// <summary>
        /// Buttons whose text RefreshLidarShopLabels rebuilds from LidarUpgradeManager's state.
        /// Their click handlers are attached in InitLidarShop.
        /// </summary>
        public static ButtonField LidarBuyMaxPoints { get; private set; }
        public static ButtonField LidarBuyPointsPerScan { get; private set; }
        public static ButtonField LidarBuyScanRange { get; private set; }
        public static ButtonField LidarBuyColorFidelity { get; private set; }
        /// <summary>
        /// Reset button. RefreshLidarShopLabels writes the refund total into its caption.
        /// </summary>
        public static ButtonField LidarResetUpgrades { get; private set; }

        // --- Hippie Viewmodel ---
        public static ConfigPanel HippieViewmodelMenu { get; private set; }
        public static ConfigHeader JointViewmodelHeader { get; private set; }
        /// <summary>
        /// Each of the four items has position X/Y/Z, rotation X/Y/Z and scale sliders. Init hooks
        /// every one to OnViewmodelConfigChanged, so dragging a slider applies at once. None of
        /// these sliders is written by a preset or acts as a Custom trigger.
        /// </summary>
        public static FloatSliderField JointPosX { get; private set; }
        public static FloatSliderField JointPosY { get; private set; }
        public static FloatSliderField JointPosZ { get; private set; }
        public static FloatSliderField JointRotX { get; private set; }
        public static FloatSliderField JointRotY { get; private set; }
        public static FloatSliderField JointRotZ { get; private set; }
        public static FloatSliderField JointScale { get; private set; }

        public static ConfigHeader PillViewmodelHeader { get; private set; }
        public static FloatSliderField PillPosX { get; private set; }
        public static FloatSliderField PillPosY { get; private set; }
        public static FloatSliderField PillPosZ { get; private set; }
        public static FloatSliderField PillRotX { get; private set; }
        public static FloatSliderField PillRotY { get; private set; }
        public static FloatSliderField PillRotZ { get; private set; }
        public static FloatSliderField PillScale { get; private set; }

        /// <summary>
        /// The vodka defaults are zero rotation and scale 1.0, while the joint and pill start
        /// tilted and scaled.
        /// </summary>
        public static ConfigHeader VodkaViewmodelHeader { get; private set; }
        public static FloatSliderField VodkaPosX { get; private set; }
        public static FloatSliderField VodkaPosY { get; private set; }
        public static FloatSliderField VodkaPosZ { get; private set; }
        public static FloatSliderField VodkaRotX { get; private set; }
        public static FloatSliderField VodkaRotY { get; private set; }
        public static FloatSliderField VodkaRotZ { get; private set; }
        public static FloatSliderField VodkaScale { get; private set; }

        public static ConfigHeader MushroomViewmodelHeader { get; private set; }
        public static FloatSliderField MushroomPosX { get; private set; }
        public static FloatSliderField MushroomPosY { get; private set; }
        public static FloatSliderField MushroomPosZ { get; private set; }
        public static FloatSliderField MushroomRotX { get; private set; }
        public static FloatSliderField MushroomRotY { get; private set; }
        public static FloatSliderField MushroomRotZ { get; private set; }
        public static FloatSliderField MushroomScale { get; private set; }

        /// <summary>
        /// True only while ApplyPreset is writing values. OnFieldChanged checks it so that a
        /// handler fired by a preset's own writes cannot flip Preset to Custom.
        /// </summary>
        private static bool isApplyingPreset = false;

        /// <summary>
        /// Order matters here. Every field exists before HookCustomPresetTriggers and ApplyLanguage
        /// run, because both dereference the fields with few null checks. The Preset handler is
        /// attached only after every field a preset writes has been created.
        /// </summary>
        public static void Init()
        {
            // Each field's own string ID, such as cost_per_coin, is the key its saved value is
            // kept under, so a renamed ID starts again from its default.
            Configurator = PluginConfigurator.Create("UltraSlop", "com.lanbedor.ultrakill.ultraslop");

            // Language selector
            Language = new EnumField<ModLanguage>(Configurator.rootPanel, "Language", "mod_language", ModLanguage.English);
            // These two enum captions are set only here, and ApplyLanguage leaves them alone, so
            // each language always appears under its own name whichever language is active.
            Language.SetEnumDisplayName(ModLanguage.English, "English");
            Language.SetEnumDisplayName(ModLanguage.Russian, "Русский");

            // ConfigSpace adds a blank gap of the given height between groups. It holds no value,
            // so it is not kept in a property.
            new ConfigSpace(Configurator.rootPanel, 10f);

            // --- Presets ---
            PresetHeader = new ConfigHeader(Configurator.rootPanel, "Difficulty Preset", 20);
            // Created with Insanity as the default, so a fresh config starts on Insanity. Many
            // constructor defaults below (e.g. CostPerCoin 2000, CoinBackfireChance 40) equal what
            // the Insanity preset writes, but some do not, such as CoinMinFlightTime at 0.5
            // against Insanity's 0.15.
            Preset = new EnumField<DifficultyPreset>(Configurator.rootPanel, "Preset", "difficulty_preset", DifficultyPreset.Insanity);
            Preset.SetEnumDisplayName(DifficultyPreset.VanillaPlus, "Vanilla+");
            Preset.SetEnumDisplayName(DifficultyPreset.Hard, "Hard");
            Preset.SetEnumDisplayName(DifficultyPreset.Insanity, "Insanity");
            Preset.SetEnumDisplayName(DifficultyPreset.Custom, "Custom");

            new ConfigSpace(Configurator.rootPanel, 10f);

            // --- Challenges ---
            ChallengeHeader = new ConfigHeader(Configurator.rootPanel, "Challenges", 20);
            // Defaults to None, captioned Disabled. The captions set here are English and are
            // replaced by ApplyLanguage at the end of Init.
            ActiveChallenge = new EnumField<ChallengeMode>(Configurator.rootPanel, "Active Challenge", "active_challenge", ChallengeMode.None);
            ActiveChallenge.SetEnumDisplayName(ChallengeMode.None, "Disabled");
            ActiveChallenge.SetEnumDisplayName(ChallengeMode.Roomba, "I am a Robot Vacuum");
            ActiveChallenge.SetEnumDisplayName(ChallengeMode.CoinDing, "Coin goes ding-ding");
            ActiveChallenge.SetEnumDisplayName(ChallengeMode.Ricochet, "Ricochet");
            ActiveChallenge.SetEnumDisplayName(ChallengeMode.PlanetarySystem, "Planetary System");
            ActiveChallenge.SetEnumDisplayName(ChallengeMode.Hippie, "Hippie");
            ActiveChallenge.SetEnumDisplayName(ChallengeMode.Lidar, "LIDAR");
            // Fires after each change with the new value. ChallengeManager receives that value
            // directly, without any check of the current preset.
            ActiveChallenge.postValueChangeEvent += (newVal) => ChallengeManager.OnChallengeChanged(newVal);

            new ConfigSpace(Configurator.rootPanel, 10f);

            // --- Menus ---
            WeaponsMenu = new ConfigPanel(Configurator.rootPanel, "Weapons", "weapons_menu");
            // Panels appear in the root in creation order: Weapons, Enemies, LIDAR Shop, then the
            // Hippie viewmodel panel.
            EnemiesMenu = new ConfigPanel(Configurator.rootPanel, "Enemies", "enemies_menu");
            LidarMenu = new ConfigPanel(Configurator.rootPanel, "LIDAR Shop", "lidar_shop_menu");
            // Runs right after LidarMenu exists because every LIDAR field and button is parented
            // to it. Its closing RefreshLidarShopLabels call reads Language, which was created
            // above.
            InitLidarShop();

            // Created with a Russian title. ApplyLanguage replaces it with the English or Russian
            // caption at the end of Init, so this title shows only before that call.
            HippieViewmodelMenu = new ConfigPanel(Configurator.rootPanel, "Положение оружия (Челлендж Хиппи)", "hippie_viewmodel_menu");
            
            // Joint
            JointViewmodelHeader = new ConfigHeader(HippieViewmodelMenu, "Косяк (Joint / Сигарета)", 20);
            // Arguments are parent, caption, save ID, (min, max) tuple, default and decimal
            // places. Positions X and Y span -1.5 to 1.5 with 3 decimals, Z spans 0.05 to 2.0,
            // rotations span -180 to 180 with 1 decimal, and scale spans 0.1 to 4.0 with 2. For
            // example, JointPosX starts at 0.292.
            JointPosX = new FloatSliderField(HippieViewmodelMenu, "Позиция X (Влево/Вправо)", "joint_pos_x", new System.Tuple<float, float>(-1.5f, 1.5f), 0.292f, 3);
            JointPosY = new FloatSliderField(HippieViewmodelMenu, "Позиция Y (Вниз/Вверх)", "joint_pos_y", new System.Tuple<float, float>(-1.5f, 1.5f), -0.2f, 3);
            JointPosZ = new FloatSliderField(HippieViewmodelMenu, "Позиция Z (Ближе/Дальше)", "joint_pos_z", new System.Tuple<float, float>(0.05f, 2.0f), 0.291f, 3);
            JointRotX = new FloatSliderField(HippieViewmodelMenu, "Поворот X (Наклон)", "joint_rot_x", new System.Tuple<float, float>(-180f, 180f), 70.0f, 1);
            JointRotY = new FloatSliderField(HippieViewmodelMenu, "Поворот Y (Рыскание)", "joint_rot_y", new System.Tuple<float, float>(-180f, 180f), -50.4f, 1);
            JointRotZ = new FloatSliderField(HippieViewmodelMenu, "Поворот Z (Крен)", "joint_rot_z", new System.Tuple<float, float>(-180f, 180f), -106.1f, 1);
            // Joint scale starts at 1.23, pill at 2.55, and vodka and mushroom at 1.0, all within
            // 0.1 to 4.0.
            JointScale = new FloatSliderField(HippieViewmodelMenu, "Масштаб (Размер)", "joint_scale", new System.Tuple<float, float>(0.1f, 4.0f), 1.23f, 2);

            // A 15-unit gap separates each item's block of sliders inside the Hippie panel.
            new ConfigSpace(HippieViewmodelMenu, 15f);
            // Pill
            PillViewmodelHeader = new ConfigHeader(HippieViewmodelMenu, "Колёса (Pill / Таблетка)", 20);
            PillPosX = new FloatSliderField(HippieViewmodelMenu, "Позиция X (Влево/Вправо)", "pill_pos_x", new System.Tuple<float, float>(-1.5f, 1.5f), 0.572f, 3);
            PillPosY = new FloatSliderField(HippieViewmodelMenu, "Позиция Y (Вниз/Вверх)", "pill_pos_y", new System.Tuple<float, float>(-1.5f, 1.5f), -0.26f, 3);
            PillPosZ = new FloatSliderField(HippieViewmodelMenu, "Позиция Z (Ближе/Дальше)", "pill_pos_z", new System.Tuple<float, float>(0.05f, 2.0f), 0.5f, 3);
            PillRotX = new FloatSliderField(HippieViewmodelMenu, "Поворот X (Наклон)", "pill_rot_x", new System.Tuple<float, float>(-180f, 180f), 25f, 1);
            PillRotY = new FloatSliderField(HippieViewmodelMenu, "Поворот Y (Рыскание)", "pill_rot_y", new System.Tuple<float, float>(-180f, 180f), -4.2f, 1);
            PillRotZ = new FloatSliderField(HippieViewmodelMenu, "Поворот Z (Крен)", "pill_rot_z", new System.Tuple<float, float>(-180f, 180f), -20f, 1);
            PillScale = new FloatSliderField(HippieViewmodelMenu, "Масштаб (Размер)", "pill_scale", new System.Tuple<float, float>(0.1f, 4.0f), 2.55f, 2);

            new ConfigSpace(HippieViewmodelMenu, 15f);
            // Vodka
            VodkaViewmodelHeader = new ConfigHeader(HippieViewmodelMenu, "Водка (Vodka / Бутылка)", 20);
            VodkaPosX = new FloatSliderField(HippieViewmodelMenu, "Позиция X (Влево/Вправо)", "vodka_pos_x", new System.Tuple<float, float>(-1.5f, 1.5f), 0.26f, 3);
            VodkaPosY = new FloatSliderField(HippieViewmodelMenu, "Позиция Y (Вниз/Вверх)", "vodka_pos_y", new System.Tuple<float, float>(-1.5f, 1.5f), -0.22f, 3);
            VodkaPosZ = new FloatSliderField(HippieViewmodelMenu, "Позиция Z (Ближе/Дальше)", "vodka_pos_z", new System.Tuple<float, float>(0.05f, 2.0f), 0.38f, 3);
            VodkaRotX = new FloatSliderField(HippieViewmodelMenu, "Поворот X (Наклон)", "vodka_rot_x", new System.Tuple<float, float>(-180f, 180f), 0f, 1);
            VodkaRotY = new FloatSliderField(HippieViewmodelMenu, "Поворот Y (Рыскание)", "vodka_rot_y", new System.Tuple<float, float>(-180f, 180f), 0f, 1);
            VodkaRotZ = new FloatSliderField(HippieViewmodelMenu, "Поворот Z (Крен)", "vodka_rot_z", new System.Tuple<float, float>(-180f, 180f), 0f, 1);
            VodkaScale = new FloatSliderField(HippieViewmodelMenu, "Масштаб (Размер)", "vodka_scale", new System.Tuple<float, float>(0.1f, 4.0f), 1.0f, 2);

            new ConfigSpace(HippieViewmodelMenu, 15f);
            // Mushroom
            MushroomViewmodelHeader = new ConfigHeader(HippieViewmodelMenu, "Грибочек (Mushroom / Мухомор)", 20);
            MushroomPosX = new FloatSliderField(HippieViewmodelMenu, "Позиция X (Влево/Вправо)", "mushroom_pos_x", new System.Tuple<float, float>(-1.5f, 1.5f), 0.28f, 3);
            MushroomPosY = new FloatSliderField(HippieViewmodelMenu, "Позиция Y (Вниз/Вверх)", "mushroom_pos_y", new System.Tuple<float, float>(-1.5f, 1.5f), -0.24f, 3);
            MushroomPosZ = new FloatSliderField(HippieViewmodelMenu, "Позиция Z (Ближе/Дальше)", "mushroom_pos_z", new System.Tuple<float, float>(0.05f, 2.0f), 0.42f, 3);
            MushroomRotX = new FloatSliderField(HippieViewmodelMenu, "Поворот X (Наклон)", "mushroom_rot_x", new System.Tuple<float, float>(-180f, 180f), 18f, 1);
            MushroomRotY = new FloatSliderField(HippieViewmodelMenu, "Поворот Y (Рыскание)", "mushroom_rot_y", new System.Tuple<float, float>(-180f, 180f), -15f, 1);
            MushroomRotZ = new FloatSliderField(HippieViewmodelMenu, "Поворот Z (Крен)", "mushroom_rot_z", new System.Tuple<float, float>(-180f, 180f), 12f, 1);
            MushroomScale = new FloatSliderField(HippieViewmodelMenu, "Масштаб (Размер)", "mushroom_scale", new System.Tuple<float, float>(0.1f, 4.0f), 1.0f, 2);

            // Hook live updates
            JointPosX.postValueChangeEvent += (a, b) => OnViewmodelConfigChanged();
            // Both lambda parameters are ignored. All 28 sliders route to the same parameterless
            // OnViewmodelConfigChanged, so the handler never learns which value moved.
            JointPosY.postValueChangeEvent += (a, b) => OnViewmodelConfigChanged();
            JointPosZ.postValueChangeEvent += (a, b) => OnViewmodelConfigChanged();
            JointRotX.postValueChangeEvent += (a, b) => OnViewmodelConfigChanged();
            JointRotY.postValueChangeEvent += (a, b) => OnViewmodelConfigChanged();
            JointRotZ.postValueChangeEvent += (a, b) => OnViewmodelConfigChanged();
            JointScale.postValueChangeEvent += (a, b) => OnViewmodelConfigChanged();

            PillPosX.postValueChangeEvent += (a, b) => OnViewmodelConfigChanged();
            PillPosY.postValueChangeEvent += (a, b) => OnViewmodelConfigChanged();
            PillPosZ.postValueChangeEvent += (a, b) => OnViewmodelConfigChanged();
            PillRotX.postValueChangeEvent += (a, b) => OnViewmodelConfigChanged();
            PillRotY.postValueChangeEvent += (a, b) => OnViewmodelConfigChanged();
            PillRotZ.postValueChangeEvent += (a, b) => OnViewmodelConfigChanged();
            PillScale.postValueChangeEvent += (a, b) => OnViewmodelConfigChanged();

            VodkaPosX.postValueChangeEvent += (a, b) => OnViewmodelConfigChanged();
            VodkaPosY.postValueChangeEvent += (a, b) => OnViewmodelConfigChanged();
            VodkaPosZ.postValueChangeEvent += (a, b) => OnViewmodelConfigChanged();
            VodkaRotX.postValueChangeEvent += (a, b) => OnViewmodelConfigChanged();
            VodkaRotY.postValueChangeEvent += (a, b) => OnViewmodelConfigChanged();
            VodkaRotZ.postValueChangeEvent += (a, b) => OnViewmodelConfigChanged();
            VodkaScale.postValueChangeEvent += (a, b) => OnViewmodelConfigChanged();

            MushroomPosX.postValueChangeEvent += (a, b) => OnViewmodelConfigChanged();
            MushroomPosY.postValueChangeEvent += (a, b) => OnViewmodelConfigChanged();
            MushroomPosZ.postValueChangeEvent += (a, b) => OnViewmodelConfigChanged();
            MushroomRotX.postValueChangeEvent += (a, b) => OnViewmodelConfigChanged();
            MushroomRotY.postValueChangeEvent += (a, b) => OnViewmodelConfigChanged();
            MushroomRotZ.postValueChangeEvent += (a, b) => OnViewmodelConfigChanged();
            MushroomScale.postValueChangeEvent += (a, b) => OnViewmodelConfigChanged();

            // --- Coins ---
            CoinsHeader = new ConfigHeader(WeaponsMenu, "Coins & Explosions", 20);
            // The coin fields go to WeaponsMenu. Their English captions here are overwritten by
            // ApplyLanguage, and Mode gets its enum captions only there.
            Mode = new EnumField<DeductionMode>(WeaponsMenu, "Deduction Mode", "deduction_mode", DeductionMode.EndOfLevel);
            CostPerCoin = new IntField(WeaponsMenu, "Coin Cost (P)", "cost_per_coin", 2000, 1, 1000000);
            BankruptExplosion = new BoolField(WeaponsMenu, "Core Nuke on Zero P", "bankrupt_explosion", true);
            PreventThrowIfBroke = new BoolField(WeaponsMenu, "Block Toss when Broke", "prevent_throw_broke", true);
            ShowStyleToast = new BoolField(WeaponsMenu, "Show Style Toast", "show_style_toast", false);
            CoinBackfire = new BoolField(WeaponsMenu, "Coin Backfire (50/50 Ricochet into Self)", "coin_backfire", true);
            CoinBackfireChance = new IntField(WeaponsMenu, "Backfire Chance (%)", "coin_backfire_chance", 40, 0, 100);
            CoinRiding = new BoolField(WeaponsMenu, "Coin Riding (Ride on Coins like Rockets)", "coin_riding", true);
            // After the save ID, FloatField takes default, min and max: here 0.5 s within 0 to 3
            // s.
            CoinMinFlightTime = new FloatField(WeaponsMenu, "Min Flight Time Before Riding (sec)", "coin_min_flight_time", 0.5f, 0.0f, 3.0f);
            CoinMountRadius = new FloatField(WeaponsMenu, "Coin Mount Hitbox Radius (m)", "coin_mount_radius", 1.8f, 0.5f, 5.0f);
            CoinExplosionOnLand = new BoolField(WeaponsMenu, "Ridden Coin Explodes on Impact", "coin_explosion_on_land", true);

            // --- Ultra-Leak ---
            new ConfigSpace(WeaponsMenu, 15f);
            // Each later weapon section starts with a 15-unit ConfigSpace and a size-20 header,
            // and this layout repeats down the Weapons panel.
            LeakHeader = new ConfigHeader(WeaponsMenu, "Ultra-Leak", 20);
            UltraLeak = new BoolField(WeaponsMenu, "Ultra-Leak", "ultra_leak", true);
            UltraLeakAllShotguns = new BoolField(WeaponsMenu, "Leak on All Shotguns without Saw", "ultra_leak_all_shotguns", false);

            // --- Alternate Shotgun (Jackhammer) ---
            new ConfigSpace(WeaponsMenu, 15f);
            AltShotgunHeader = new ConfigHeader(WeaponsMenu, "Alternate Shotgun (Jackhammer)", 20);
            HammerExplodeOnCharge = new BoolField(WeaponsMenu, "Alt Shotgun Overcharge on Hold (LMB)", "hammer_explode_on_charge", true);
            HammerExplodeChance = new FloatField(WeaponsMenu, "Base Explosion Chance (%)", "hammer_explode_chance", 5.0f, 0f, 100f);
            HammerExplodeGrowthPerSec = new FloatField(WeaponsMenu, "Explosion Chance Growth Per Second (%)", "hammer_explode_growth_per_sec", 4.0f, 0.5f, 20f);
            HammerChargeDamageMultiplier = new FloatField(WeaponsMenu, "Damage Multiplier Per Second", "hammer_charge_damage_mult", 1.5f, 0.2f, 5.0f);
            HammerMaxDamageMultiplier = new FloatField(WeaponsMenu, "Max Damage Multiplier", "hammer_max_damage_mult", 5.0f, 1.5f, 10.0f);

            // --- Railcannon ---
            new ConfigSpace(WeaponsMenu, 15f);
            RailcannonChargeHeader = new ConfigHeader(WeaponsMenu, "Railcannon: Charge Shot (LMB)", 20);
            RailcannonCharge = new BoolField(WeaponsMenu, "Blue & Red: Charge Shot with LMB", "railcannon_charge", true);
            RailcannonBaseDamageFraction = new FloatField(WeaponsMenu, "Starting Damage Fraction (vs Vanilla)", "railcannon_base_damage_fraction", 0.25f, 0.05f, 1.0f);
            RailcannonChargeDamageMultiplier = new FloatField(WeaponsMenu, "Damage Multiplier per Sec of Charge", "railcannon_charge_damage_mult", 0.5f, 0.1f, 10f);
            RailcannonWallExplosion = new BoolField(WeaponsMenu, "Wall Explosion on Long Charge", "railcannon_wall_explosion", true);
            RailcannonWallExplosionChargeTime = new FloatField(WeaponsMenu, "Charge Time for Wall Explosion (sec)", "railcannon_wall_explosion_charge_time", 3.0f, 0.5f, 10.0f);
            RailcannonExplodeInHandsChance = new IntField(WeaponsMenu, "Overcharge Backfire Chance per Sec (>3s) (%)", "railcannon_explode_hands_chance", 30, 0, 100);
            RailcannonExplodeInHandsDamage = new IntField(WeaponsMenu, "Overcharge Backfire Damage to Player", "railcannon_explode_hands_damage", 75, 1, 200);
            RailcannonRedExplosionSize = new FloatField(WeaponsMenu, "Red Railcannon Wall Explosion Size (m)", "railcannon_red_explosion_size", 24f, 5f, 60f);
            RailcannonBlueExplosionSize = new FloatField(WeaponsMenu, "Blue Railcannon Wall Explosion Size (m)", "railcannon_blue_explosion_size", 10.5f, 5f, 60f);

            // --- Green Railcannon (Screwdriver) ---
            new ConfigSpace(WeaponsMenu, 15f);
            GreenRailcannonHeader = new ConfigHeader(WeaponsMenu, "Green Railcannon (Screwdriver)", 20);
            GreenRailcannonParryOverheal = new BoolField(WeaponsMenu, "Drill Parry Overheal", "green_railcannon_parry_overheal", true);
            DrillParryOverhealAmount = new IntField(WeaponsMenu, "Overheal Amount", "drill_parry_overheal_amount", 20, 1, 100);

            // --- Self-Magnet (Knuckleblaster) ---
            new ConfigSpace(WeaponsMenu, 15f);
            MagnetHeader = new ConfigHeader(WeaponsMenu, "Self-Magnet (Knuckleblaster)", 20);
            SelfMagnet = new BoolField(WeaponsMenu, "Self-Magnet via Knuckleblaster", "self_magnet", true);
            SelfMagnetDuration = new IntField(WeaponsMenu, "Self-Magnet Duration (sec)", "self_magnet_duration", 18, 1, 60);

            // --- Held Parry (Feedbacker) ---
            new ConfigSpace(WeaponsMenu, 15f);
            HeldParryHeader = new ConfigHeader(WeaponsMenu, "Held Parry (Feedbacker)", 20);
            HeldParryEnabled = new BoolField(WeaponsMenu, "Held Parry via Feedbacker", "held_parry_enabled", true);
            HeldParryDuration = new FloatField(WeaponsMenu, "Parry Duration (sec)", "held_parry_duration", 1.0f, 0.2f, 5.0f);
            HeldParryAnimSpeed = new FloatField(WeaponsMenu, "Parry Animation Speed", "held_parry_anim_speed", 0.25f, 0.05f, 1.0f);
            HeldParryRadius = new FloatField(WeaponsMenu, "Parry Radius", "held_parry_radius", 6.0f, 2.0f, 20.0f);
            HeldParryThreshold = new FloatField(WeaponsMenu, "Hold Time to Activate (sec)", "held_parry_threshold", 0.2f, 0.05f, 0.5f);
            HeldParryContinuousHold = new BoolField(WeaponsMenu, "End on Button Release", "held_parry_continuous_hold", true);
            HeldParryCooldown = new FloatField(WeaponsMenu, "Held Parry Cooldown (sec)", "held_parry_cooldown", 3.0f, 0f, 15f);

            // --- Red Revolver (Sharpshooter) ---
            new ConfigSpace(WeaponsMenu, 15f);
            RedRevolverHeader = new ConfigHeader(WeaponsMenu, "Red Revolver (Sharpshooter)", 20);
            RedRevolverSelfDamage = new BoolField(WeaponsMenu, "Self-Damage on Ricochet Trajectory", "red_revolver_self_damage", true);
            RedRevolverSelfDamageAmount = new IntField(WeaponsMenu, "Self-Damage Amount (0 = Beam Damage)", "red_revolver_self_damage_amount", 30, 0, 100);
            RedRevolverAimAssistAtPlayer = new BoolField(WeaponsMenu, "Ricochet Aim Assist Targets Player", "red_revolver_aim_assist_player", true);

            // --- Projectile / Shotgun Boost Ricochet ---
            new ConfigSpace(WeaponsMenu, 15f);
            ProjBoostHeader = new ConfigHeader(WeaponsMenu, "Shotgun Projectile Boost Ricochet", 20);
            ProjBoostRicochet = new BoolField(WeaponsMenu, "Projectile Boost Ricochet off Walls", "proj_boost_ricochet", true);
            ProjBoostRicochetCount = new IntField(WeaponsMenu, "Max Ricochets", "proj_boost_ricochet_count", 5, 1, 10);
            ProjBoostAimAssist = new BoolField(WeaponsMenu, "Aim Assist towards Enemies on Ricochet", "proj_boost_aim_assist", true);
            ProjBoostSelfDamageOnHit = new BoolField(WeaponsMenu, "Explode on Player on Self-Hit", "proj_boost_self_damage_on_hit", true);

            // --- Soldier ---
            SoldierHeader = new ConfigHeader(EnemiesMenu, "Soldier: Arm Combo (Dual Wield or Cripple)", 20);
            // Sections in EnemiesMenu follow creation order here: Soldier, Ankle Sprain, Maurice,
            // Virtue, Turret, enemy buffs and Gutterman.
            SoldierWhiplashDualWield = new BoolField(EnemiesMenu, "Green + Blue Arm on Soldier", "soldier_whiplash_cleaner_mode", true);
            SoldierCrippleChance = new IntField(EnemiesMenu, "Cripple Chance (%) [Else Dual Wield]", "soldier_cripple_chance", 50, 0, 100);
            SoldierDualWieldDuration = new IntField(EnemiesMenu, "Dual Wield Duration (sec)", "soldier_dual_wield_duration", 5, 1, 60);

            // --- Ankle Sprain ---
            new ConfigSpace(EnemiesMenu, 15f);
            AnkleHeader = new ConfigHeader(EnemiesMenu, "Slam Landing: Ankle Sprain", 20);
            AnkleSprainMechanic = new BoolField(EnemiesMenu, "Twist Ankle on Slam Landing (Ctrl)", "ankle_sprain_mechanic", true);
            AnkleSprainDuration = new FloatField(EnemiesMenu, "Immobilization Duration (sec)", "ankle_sprain_duration", 1.0f, 0.5f, 10.0f);
            AnkleSprainBaseChance = new IntField(EnemiesMenu, "Base Sprain Chance (%)", "ankle_sprain_base_chance", 5, 0, 100);
            AnkleSprainEnemyChance = new IntField(EnemiesMenu, "Sprain Chance on Enemy Landing (%)", "ankle_sprain_enemy_chance", 12, 0, 100);

            // --- Maurice ---
            new ConfigSpace(EnemiesMenu, 15f);
            MauriceHeader = new ConfigHeader(EnemiesMenu, "Malicious Face (Maurice)", 20);
            MauriceMiniSplit = new BoolField(EnemiesMenu, "Fast Kill -> Mini Maurices", "maurice_mini_split", true);
            MauriceMaxKillTime = new FloatField(EnemiesMenu, "Max Kill Time Window (sec)", "maurice_max_kill_time", 2.0f, 0.1f, 10f);
            MauriceRageOnParry = new BoolField(EnemiesMenu, "Maurice: Enrage on Parry (Beam or Projectile)", "maurice_rage_on_parry", true);
            MauriceRageOverdrive = new BoolField(EnemiesMenu, "Maurice: 2x Attack Speed & Layering in Rage", "maurice_rage_overdrive", true);
            MauriceRageBabyShoot = new BoolField(EnemiesMenu, "Maurice: Shoot Baby in Rage", "maurice_rage_baby_shoot", true);

            // --- Virtue ---
            new ConfigSpace(EnemiesMenu, 15f);
            VirtueHeader = new ConfigHeader(EnemiesMenu, "Virtue (Angel) Attacks", 20);
            // Created with Star as its default, matching Insanity. ApplyLanguage sets its enum
            // captions again, in both languages.
            VirtueBeamAttack = new EnumField<VirtueBeamMode>(EnemiesMenu, "Virtue Beam Attack Pattern", "virtue_beam_attack", VirtueBeamMode.Star);
            VirtueBeamAttack.SetEnumDisplayName(VirtueBeamMode.Default, "Vanilla (Vertical Only)");
            VirtueBeamAttack.SetEnumDisplayName(VirtueBeamMode.Cross, "3D Cross (Horizontal & Vertical)");
            VirtueBeamAttack.SetEnumDisplayName(VirtueBeamMode.Star, "3D Star (Cross + Diagonals)");
            VirtueBeamParryable = new BoolField(EnemiesMenu, "Parry & Redirect Virtue Beams", "virtue_beam_parryable", true);
            VirtueCoreDrop = new BoolField(EnemiesMenu, "Virtue Explodes into Shotgun Pellets", "virtue_core_drop", true);
            VirtueCorePelletCount = new IntField(EnemiesMenu, "Shotgun Pellet Count", "virtue_core_pellet_count", 150, 1, 300);
            VirtueCorePelletDamage = new FloatField(EnemiesMenu, "Pellet Damage", "virtue_core_pellet_damage", 20f, 1f, 50f);

            // --- Turret ---
            new ConfigSpace(EnemiesMenu, 15f);
            TurretHeader = new ConfigHeader(EnemiesMenu, "Turret: Whiplash Dodge", 20);
            TurretDodgeHook = new BoolField(EnemiesMenu, "Turrets Dodge Whiplash", "turret_dodge_hook", true);
            TurretDodgeCooldown = new FloatField(EnemiesMenu, "Dodge Cooldown (sec)", "turret_dodge_cooldown", 2.0f, 1.0f, 10.0f);
            TurretDodgeSpeed = new FloatField(EnemiesMenu, "Dodge Speed", "turret_dodge_speed", 45.0f, 15f, 60f);

            // --- Cleaner Mode ---
            new ConfigSpace(WeaponsMenu, 15f);
            // Created after several enemy sections but parented to WeaponsMenu. Each panel keeps
            // its own creation order, so this lands in Weapons after the projectile boost section
            // and before Rocket.
            CleanerHeader = new ConfigHeader(WeaponsMenu, "Cleaner Mode (Vacuum & Washer)", 20);
            WasherChainsawDamage = new FloatField(WeaponsMenu, "Washer Chainsaw Tick Damage", "washer_chainsaw_damage", 0.5f, 0.05f, 2.0f);
            WasherChainsawRange = new FloatField(WeaponsMenu, "Washer Chainsaw Range (m)", "washer_chainsaw_range", 15f, 3f, 30f);
            VacuumPullStrength = new FloatField(WeaponsMenu, "Vacuum Suction Pull Strength", "vacuum_pull_strength", 60f, 10f, 100f);
            VacuumLaunchSpeed = new FloatField(WeaponsMenu, "Vacuum Repulsion Launch Speed", "vacuum_launch_speed", 75f, 15f, 120f);
            FishingRodDamage = new FloatField(WeaponsMenu, "Fishing Rod Tick Damage", "fishing_rod_damage", 0.14f, 0.01f, 5f);
            FishingRodHookSpeed = new FloatField(WeaponsMenu, "Fishing Rod Hook Speed", "fishing_rod_hook_speed", 85f, 20f, 200f);
            SoapDamage = new FloatField(WeaponsMenu, "Soap Damage (Red Revolver +)", "soap_damage", 4.5f, 1f, 20f);
            SoapSpeed = new FloatField(WeaponsMenu, "Soap Flight Speed", "soap_flight_speed", 55f, 20f, 120f);
            SoapAutoReturnTime = new FloatField(WeaponsMenu, "Soap Auto Return Time (sec)", "soap_auto_return_time", 30f, 5f, 120f);

            // --- Rocket Launcher Misfire ---
            new ConfigSpace(WeaponsMenu, 15f);
            RocketHeader = new ConfigHeader(WeaponsMenu, "Rocket Launcher: Misfire", 20);
            RocketMisfire = new BoolField(WeaponsMenu, "Rocket Launcher Misfire", "rocket_misfire", true);
            RocketMisfireChance = new IntField(WeaponsMenu, "Misfire Chance (%)", "rocket_misfire_chance", 30, 0, 100);

            // --- Sawblade Launcher Self-Damage ---
            new ConfigSpace(WeaponsMenu, 15f);
            SawbladeHeader = new ConfigHeader(WeaponsMenu, "Sawblade Launcher: Self-Damage", 20);
            SawbladeSelfDamage = new BoolField(WeaponsMenu, "Sawblades Damage Player", "sawblade_self_damage", true);
            SawbladeSelfDamageAmount = new IntField(WeaponsMenu, "Self-Damage per Saw Hit", "sawblade_self_damage_amount", 5, 1, 50);

            // --- Enemy Buffs ---
            new ConfigSpace(EnemiesMenu, 15f);
            // Most enemy buff toggles default to true, matching Insanity, and Vanilla+ and Hard
            // turn most of them off.
            EnemyBuffHeader = new ConfigHeader(EnemiesMenu, "Insanity: Enemy Buffs", 20);
            FilthFastMovement = new BoolField(EnemiesMenu, "Filth 4x Movement Speed", "filth_fast_movement", true);
            FilthBloodRevival = new BoolField(EnemiesMenu, "Filth Blood Revival", "filth_blood_revival", true);
            FilthRevivalRadius = new FloatField(EnemiesMenu, "Filth Revival Radius (m)", "filth_revival_radius", 25f, 5f, 100f);
            FilthRevivalDelay = new FloatField(EnemiesMenu, "Filth Revival Delay (s)", "filth_revival_delay", 1.5f, 0.5f, 5f);
            StrayMauriceAttack = new BoolField(EnemiesMenu, "Stray: Rapid Projectile Burst", "stray_maurice_attack", true);
            StrayBurstCount = new IntField(EnemiesMenu, "Stray: Burst Projectiles", "stray_burst_count", 4, 1, 10);
            StrayBurstInterval = new FloatField(EnemiesMenu, "Stray: Burst Fire Delay", "stray_burst_delay", 0.14f, 0.05f, 0.5f);
            // SoldierNineSpread and the toggles after it have no header of their own; they sit
            // under the enemy buff header.
            SoldierNineSpread = new BoolField(EnemiesMenu, "Soldier: 9 Projectiles Around Center", "soldier_nine_spread", true);
            StreetcleanerDeathFireRing = new BoolField(EnemiesMenu, "Streetcleaner: Flame Ring on Death", "streetcleaner_death_fire_ring", true);
            SchismMauriceBeam = new BoolField(EnemiesMenu, "Schism: Maurice Beam Chance", "schism_maurice_beam", true);
            DroneWhiplashDodge = new BoolField(EnemiesMenu, "Drone: Dodge Whiplash Hook", "drone_whiplash_dodge", true);
            DroneFlashbangOnDeath = new BoolField(EnemiesMenu, "Drone: Flashbang Blind on Death", "drone_flashbang_on_death", true);
            DroneDeathProjectiles = new BoolField(EnemiesMenu, "Drone: Parriable Projectiles on Death", "drone_death_projectiles", true);
            CerberusTripleDash = new BoolField(EnemiesMenu, "Cerberus: 3x Fast Triple Dash & 3x Fireballs", "cerberus_triple_dash", true);
            MauriceLaserDash = new BoolField(EnemiesMenu, "Maurice: Dash Before Laser Beam", "maurice_laser_dash", true);
            MannequinMindflayerBurst = new BoolField(EnemiesMenu, "Mannequin: 5-Shot Burst (like Mindflayer)", "mannequin_mindflayer_burst", true);
            SwordsMachinePelletRicochet = new BoolField(EnemiesMenu, "Swordsmachine: Shotgun Pellets Ricochet off Walls", "swordsmachine_pellet_ricochet", true);
            SwordsMachinePelletBounces = new IntField(EnemiesMenu, "Swordsmachine: Pellet Wall Bounces Count", "swordsmachine_pellet_bounces", 4, 1, 20);
            SwordsMachineRageOverdrive = new BoolField(EnemiesMenu, "Swordsmachine: 2x Speed & Attack Layering in Rage", "swordsmachine_rage_overdrive", true);
            MindflayerSwarmDamage = new FloatField(EnemiesMenu, "Mindflayer: 30-Swarm Ball Damage", "mindflayer_swarm_damage", 1.0f, 0.1f, 100.0f);
            MindflayerSwarmMaxRange = new FloatField(EnemiesMenu, "Mindflayer: 30-Swarm Ball Max Flight Distance", "mindflayer_swarm_max_range", 25.0f, 5.0f, 300.0f);

            // --- Gutterman ---
            new ConfigSpace(EnemiesMenu, 15f);
            GuttermanHeader = new ConfigHeader(EnemiesMenu, "Gutterman: Belly Flop Shockwave", 20);
            GuttermanBellyFlop = new BoolField(EnemiesMenu, "Shockwave on Belly Fall (Death)", "gutterman_belly_flop", true);
            GuttermanCombatBellyFlop = new BoolField(EnemiesMenu, "Combat Belly Flop Leap Attack", "gutterman_combat_belly_flop", true);
            GuttermanBellyFlopDamage = new IntField(EnemiesMenu, "Shockwave Damage", "gutterman_belly_flop_damage", 8, 1, 100);
            GuttermanBellyFlopSpeed = new FloatField(EnemiesMenu, "Shockwave Speed", "gutterman_belly_flop_speed", 35f, 10f, 100f);

            // --- Wire automatic setting to "Custom" ---
            Preset.postValueChangeEvent += (newVal) =>
            {
                // Selecting Custom does nothing, so the current values stay and become the custom
                // set. Any other choice overwrites the fields that preset writes.
                if (newVal != DifficultyPreset.Custom)
                {
                    // Automatically change UI
                    ApplyPreset(newVal);
                }
            };

            // Runs after the Preset handler is attached and after every hooked field exists, since
            // it dereferences each one.
            HookCustomPresetTriggers();

            // Relabels the menu on each language change.
            Language.postValueChangeEvent += (newVal) => ApplyLanguage(newVal);
            // Applies the saved language at startup, because the constructors above used fixed
            // English or Russian captions.
            ApplyLanguage(Language.value);
        }

        /// <summary>
        /// Switches a named preset to Custom once the player edits a watched field. It does nothing
        /// while ApplyPreset runs, while Preset is still null, or when Custom is already selected,
        /// so repeated edits do not write Preset again.
        /// </summary>
        private static void OnFieldChanged()
        {
            if (!isApplyingPreset && Preset != null && Preset.value != DifficultyPreset.Custom)
            {
                // Whether or not this write raises Preset's change event, the handler there
                // ignores Custom, so no values are overwritten.
                Preset.value = DifficultyPreset.Custom;
            }
        }

        /// <summary>
        /// Single funnel for all viewmodel sliders. The factory call takes no arguments, so the
        /// changed value is not passed along.
        /// </summary>
        private static void OnViewmodelConfigChanged()
        {
            HippieWeaponFactory.ApplyViewmodelTransforms();
        }

        /// <summary>
        /// Only fields subscribed here switch the preset to Custom when edited. A field that a
        /// preset writes but that is missing here, such as CoinBackfire or HeldParryDuration, keeps
        /// the preset name after a hand edit. A new preset-controlled field needs a line here to
        /// join.
        /// </summary>
        private static void HookCustomPresetTriggers()
        {
            // Coins & Explosions
            CostPerCoin.postValueChangeEvent += (v) => OnFieldChanged();
            CoinBackfireChance.postValueChangeEvent += (v) => OnFieldChanged();

            // Alt Shotgun
            HammerExplodeChance.postValueChangeEvent += (v) => OnFieldChanged();
            HammerExplodeGrowthPerSec.postValueChangeEvent += (v) => OnFieldChanged();
            HammerChargeDamageMultiplier.postValueChangeEvent += (v) => OnFieldChanged();
            HammerMaxDamageMultiplier.postValueChangeEvent += (v) => OnFieldChanged();

            // Green Railcannon
            GreenRailcannonParryOverheal.postValueChangeEvent += (v) => OnFieldChanged();
            // BoolField, IntField, FloatField and EnumField subscriptions all use a one-argument
            // lambda and discard the new value. The Hippie sliders instead take two arguments.
            DrillParryOverhealAmount.postValueChangeEvent += (v) => OnFieldChanged();

            // Railcannon
            RailcannonCharge.postValueChangeEvent += (v) => OnFieldChanged();
            RailcannonBaseDamageFraction.postValueChangeEvent += (v) => OnFieldChanged();
            RailcannonChargeDamageMultiplier.postValueChangeEvent += (v) => OnFieldChanged();
            RailcannonWallExplosion.postValueChangeEvent += (v) => OnFieldChanged();
            RailcannonWallExplosionChargeTime.postValueChangeEvent += (v) => OnFieldChanged();
            RailcannonExplodeInHandsChance.postValueChangeEvent += (v) => OnFieldChanged();
            RailcannonExplodeInHandsDamage.postValueChangeEvent += (v) => OnFieldChanged();
            RailcannonRedExplosionSize.postValueChangeEvent += (v) => OnFieldChanged();
            RailcannonBlueExplosionSize.postValueChangeEvent += (v) => OnFieldChanged();

            // Soldier
            SoldierCrippleChance.postValueChangeEvent += (v) => OnFieldChanged();

            // Ankle
            AnkleSprainBaseChance.postValueChangeEvent += (v) => OnFieldChanged();
            AnkleSprainEnemyChance.postValueChangeEvent += (v) => OnFieldChanged();

            // Boolean Toggles
            BankruptExplosion.postValueChangeEvent += (v) => OnFieldChanged();
            // These three soap entries are float fields grouped with the toggles. The grouping has
            // no effect, because every entry calls the same OnFieldChanged.
            SoapDamage.postValueChangeEvent += (v) => OnFieldChanged();
            SoapSpeed.postValueChangeEvent += (v) => OnFieldChanged();
            SoapAutoReturnTime.postValueChangeEvent += (v) => OnFieldChanged();
            CoinRiding.postValueChangeEvent += (v) => OnFieldChanged();
            UltraLeak.postValueChangeEvent += (v) => OnFieldChanged();
            MauriceMiniSplit.postValueChangeEvent += (v) => OnFieldChanged();
            SelfMagnet.postValueChangeEvent += (v) => OnFieldChanged();
            RedRevolverSelfDamage.postValueChangeEvent += (v) => OnFieldChanged();
            ProjBoostRicochet.postValueChangeEvent += (v) => OnFieldChanged();
            // VirtueBeamAttack is the one enum field among the triggers.
            VirtueBeamAttack.postValueChangeEvent += (v) => OnFieldChanged();
            VirtueBeamParryable.postValueChangeEvent += (v) => OnFieldChanged();
            VirtueCoreDrop.postValueChangeEvent += (v) => OnFieldChanged();
            TurretDodgeHook.postValueChangeEvent += (v) => OnFieldChanged();
            RocketMisfire.postValueChangeEvent += (v) => OnFieldChanged();
            RocketMisfireChance.postValueChangeEvent += (v) => OnFieldChanged();
            SawbladeSelfDamage.postValueChangeEvent += (v) => OnFieldChanged();
            SawbladeSelfDamageAmount.postValueChangeEvent += (v) => OnFieldChanged();

            // Enemy Buffs
            FilthFastMovement.postValueChangeEvent += (v) => OnFieldChanged();
            FilthBloodRevival.postValueChangeEvent += (v) => OnFieldChanged();
            FilthRevivalRadius.postValueChangeEvent += (v) => OnFieldChanged();
            FilthRevivalDelay.postValueChangeEvent += (v) => OnFieldChanged();
            StrayMauriceAttack.postValueChangeEvent += (v) => OnFieldChanged();
            StrayBurstCount.postValueChangeEvent += (v) => OnFieldChanged();
            StrayBurstInterval.postValueChangeEvent += (v) => OnFieldChanged();
            SoldierNineSpread.postValueChangeEvent += (v) => OnFieldChanged();
            StreetcleanerDeathFireRing.postValueChangeEvent += (v) => OnFieldChanged();
            SchismMauriceBeam.postValueChangeEvent += (v) => OnFieldChanged();
            DroneWhiplashDodge.postValueChangeEvent += (v) => OnFieldChanged();
            DroneFlashbangOnDeath.postValueChangeEvent += (v) => OnFieldChanged();
            DroneDeathProjectiles.postValueChangeEvent += (v) => OnFieldChanged();
            CerberusTripleDash.postValueChangeEvent += (v) => OnFieldChanged();
            MauriceLaserDash.postValueChangeEvent += (v) => OnFieldChanged();
            MauriceRageOnParry.postValueChangeEvent += (v) => OnFieldChanged();
            MauriceRageOverdrive.postValueChangeEvent += (v) => OnFieldChanged();
            MauriceRageBabyShoot.postValueChangeEvent += (v) => OnFieldChanged();
            MannequinMindflayerBurst.postValueChangeEvent += (v) => OnFieldChanged();
            SwordsMachinePelletRicochet.postValueChangeEvent += (v) => OnFieldChanged();
            SwordsMachinePelletBounces.postValueChangeEvent += (v) => OnFieldChanged();
            SwordsMachineRageOverdrive.postValueChangeEvent += (v) => OnFieldChanged();
            MindflayerSwarmDamage.postValueChangeEvent += (v) => OnFieldChanged();
            MindflayerSwarmMaxRange.postValueChangeEvent += (v) => OnFieldChanged();
            GuttermanBellyFlop.postValueChangeEvent += (v) => OnFieldChanged();
            GuttermanCombatBellyFlop.postValueChangeEvent += (v) => OnFieldChanged();
            GuttermanBellyFlopDamage.postValueChangeEvent += (v) => OnFieldChanged();
            GuttermanBellyFlopSpeed.postValueChangeEvent += (v) => OnFieldChanged();
        }

        /// <summary>
        /// Public, so other code can apply a preset directly; Custom returns at once. Fields a
        /// branch does not write keep their current values, so the result depends on earlier state.
        /// For example, switching from Insanity to Vanilla+ leaves SoldierCrippleChance at 50 and
        /// MauriceMaxKillTime at 2.0.
        /// </summary>
        public static void ApplyPreset(DifficultyPreset preset)
        {
            if (preset == DifficultyPreset.Custom) return;

            // Set before any write and cleared in the finally block, so OnFieldChanged stays
            // silent for every assignment below. If an assignment throws, the flag is still
            // cleared and later edits can flip the preset again.
            isApplyingPreset = true;
            try
            {
                // Vanilla+ switches most features off. It keeps the railcannon charge shot with
                // 2.0 per-second growth, the held parry, and Virtue beam parrying and pellet burst
                // on.
                if (preset == DifficultyPreset.VanillaPlus)
                {
                    // Coins & Money
                    CostPerCoin.value = 100;
                    BankruptExplosion.value = false;
                    PreventThrowIfBroke.value = true;
                    ShowStyleToast.value = false;
                    CoinBackfire.value = true;
                    // Vanilla+ sets a 1% backfire and leaves CoinBackfire on rather than switching
                    // backfire off.
                    CoinBackfireChance.value = 1;
                    CoinRiding.value = false;
                    CoinExplosionOnLand.value = false;

                    // Ultra-Leak
                    UltraLeak.value = false;
                    UltraLeakAllShotguns.value = false;

                    // Alt Shotgun
                    HammerExplodeOnCharge.value = false;
                    HammerExplodeChance.value = 2f;
                    HammerExplodeGrowthPerSec.value = 2f;
                    HammerChargeDamageMultiplier.value = 1.0f;
                    HammerMaxDamageMultiplier.value = 3.0f;

                    // Green Railcannon
                    GreenRailcannonParryOverheal.value = false;

                    // Railcannon
                    RailcannonCharge.value = true;
                    RailcannonBaseDamageFraction.value = 0.25f;
                    RailcannonChargeDamageMultiplier.value = 2.0f;
                    RailcannonWallExplosion.value = true;
                    RailcannonWallExplosionChargeTime.value = 3f;
                    RailcannonExplodeInHandsChance.value = 20;
                    RailcannonExplodeInHandsDamage.value = 25;
                    RailcannonRedExplosionSize.value = 24f;
                    RailcannonBlueExplosionSize.value = 10.5f;

                    // Magnet
                    SelfMagnet.value = false;

                    // Held Parry
                    HeldParryEnabled.value = true;
                    HeldParryDuration.value = 1.0f;
                    HeldParryAnimSpeed.value = 0.25f;
                    HeldParryRadius.value = 6.0f;
                    HeldParryThreshold.value = 0.2f;
                    HeldParryContinuousHold.value = true;
                    HeldParryCooldown.value = 3.0f;

                    // Soldier
                    SoldierWhiplashDualWield.value = false;

                    // Ankle Sprain
                    AnkleSprainMechanic.value = false;

                    // Maurice
                    MauriceMiniSplit.value = false;

                    // Red Revolver
                    RedRevolverSelfDamage.value = false;
                    RedRevolverAimAssistAtPlayer.value = false;

                    // Shotgun boost
                    ProjBoostRicochet.value = false;
                    ProjBoostAimAssist.value = false;
                    ProjBoostSelfDamageOnHit.value = false;

                    // Virtue
                    VirtueBeamAttack.value = VirtueBeamMode.Default;
                    VirtueBeamParryable.value = true;
                    VirtueCoreDrop.value = true;

                    // Turret
                    TurretDodgeHook.value = false;

                    // Rocket/Sawblade
                    RocketMisfire.value = false;
                    SawbladeSelfDamage.value = false;

                    // Enemies base
                    FilthFastMovement.value = false;
                    FilthBloodRevival.value = false;
                    // Filth revival numbers are written even though revival is off in this preset,
                    // so turning revival back on by hand starts from 25 m and 1.5 s.
                    FilthRevivalRadius.value = 25f;
                    FilthRevivalDelay.value = 1.5f;
                    StrayMauriceAttack.value = false;
                    // Stray burst values are likewise written while StrayMauriceAttack is off: 3
                    // shots at 0.2 s.
                    StrayBurstCount.value = 3;
                    StrayBurstInterval.value = 0.2f;
                    SoldierNineSpread.value = false;
                    StreetcleanerDeathFireRing.value = false;
                    SchismMauriceBeam.value = false;
                    DroneWhiplashDodge.value = false;
                    DroneFlashbangOnDeath.value = false;
                    DroneDeathProjectiles.value = false;
                    CerberusTripleDash.value = false;
                    MauriceLaserDash.value = false;
                    MauriceRageOnParry.value = false;
                    MauriceRageOverdrive.value = false;
                    MauriceRageBabyShoot.value = false;
                    MannequinMindflayerBurst.value = false;
                    SwordsMachinePelletRicochet.value = false;
                    SwordsMachineRageOverdrive.value = false;
                    MindflayerSwarmDamage.value = 1.0f;
                    MindflayerSwarmMaxRange.value = 25.0f;
                    GuttermanBellyFlop.value = false;
                    GuttermanCombatBellyFlop.value = false;
                    GuttermanBellyFlopDamage.value = 8;
                    GuttermanBellyFlopSpeed.value = 35f;
                }
                else if (preset == DifficultyPreset.Hard)
                {
                    // Coins & Money
                    CostPerCoin.value = 500;
                    // Hard charges 500 P per coin, with the bankrupt explosion, a 25% backfire and
                    // riding allowed after 0.15 s of flight.
                    BankruptExplosion.value = true;
                    PreventThrowIfBroke.value = true;
                    ShowStyleToast.value = false;
                    CoinBackfire.value = true;
                    CoinBackfireChance.value = 25;
                    CoinRiding.value = true;
                    CoinMinFlightTime.value = 0.15f;
                    CoinMountRadius.value = 1.8f;
                    CoinExplosionOnLand.value = true;

                    // Ultra-Leak
                    UltraLeak.value = true;
                    UltraLeakAllShotguns.value = true;

                    // Alt Shotgun
                    HammerExplodeOnCharge.value = true;
                    HammerExplodeChance.value = 5f;
                    HammerExplodeGrowthPerSec.value = 4f;
                    HammerChargeDamageMultiplier.value = 1.25f;
                    HammerMaxDamageMultiplier.value = 4.5f;

                    // Green Railcannon
                    GreenRailcannonParryOverheal.value = true;
                    DrillParryOverhealAmount.value = 20;

                    // Railcannon
                    RailcannonCharge.value = true;
                    RailcannonBaseDamageFraction.value = 0.25f;
                    RailcannonChargeDamageMultiplier.value = 1.0f;
                    RailcannonWallExplosion.value = true;
                    RailcannonWallExplosionChargeTime.value = 3f;
                    RailcannonExplodeInHandsChance.value = 20;
                    RailcannonExplodeInHandsDamage.value = 50;
                    RailcannonRedExplosionSize.value = 24f;
                    RailcannonBlueExplosionSize.value = 10.5f;

                    // Magnet
                    SelfMagnet.value = true;
                    SelfMagnetDuration.value = 18;

                    // Held Parry
                    HeldParryEnabled.value = true;
                    HeldParryDuration.value = 1.0f;
                    HeldParryAnimSpeed.value = 0.25f;
                    HeldParryRadius.value = 6.0f;
                    HeldParryThreshold.value = 0.2f;
                    HeldParryContinuousHold.value = true;
                    HeldParryCooldown.value = 3.0f;

                    // Soldier
                    SoldierWhiplashDualWield.value = true; // Выдача обоих рук by default
                    // Hard and Insanity both give an even 50% cripple chance and a 5 s dual wield.
                    SoldierCrippleChance.value = 50;
                    SoldierDualWieldDuration.value = 5;

                    // Ankle Sprain
                    AnkleSprainMechanic.value = true;
                    AnkleSprainDuration.value = 1.0f;
                    AnkleSprainBaseChance.value = 2;
                    AnkleSprainEnemyChance.value = 6;

                    // Maurice Split
                    MauriceMiniSplit.value = true;
                    MauriceMaxKillTime.value = 1.0f;

                    // Red Revolver Self-Ricochet
                    RedRevolverSelfDamage.value = true;
                    RedRevolverSelfDamageAmount.value = 30;
                    RedRevolverAimAssistAtPlayer.value = true;

                    // Projectile Boost Ricochet
                    ProjBoostRicochet.value = true;
                    ProjBoostRicochetCount.value = 3;
                    // Hard keeps the ricochet and self-hit explosions but turns aim assist off.
                    // Insanity turns all three on.
                    ProjBoostAimAssist.value = false;
                    ProjBoostSelfDamageOnHit.value = true;

                    // Virtue
                    VirtueBeamAttack.value = VirtueBeamMode.Cross;
                    VirtueBeamParryable.value = true;
                    VirtueCoreDrop.value = true;
                    VirtueCorePelletCount.value = 100;
                    VirtueCorePelletDamage.value = 15f;

                    // Turret Dodge
                    TurretDodgeHook.value = true;
                    TurretDodgeCooldown.value = 3.0f;
                    TurretDodgeSpeed.value = 35.0f;

                    // Cleaner Mode
                    WasherChainsawDamage.value = 0.35f;
                    WasherChainsawRange.value = 12f;
                    VacuumPullStrength.value = 42f;
                    VacuumLaunchSpeed.value = 55f;
                    SoapDamage.value = 4.5f;
                    SoapSpeed.value = 55f;
                    SoapAutoReturnTime.value = 30f;

                    // Rocket & Sawblade
                    RocketMisfire.value = true;
                    RocketMisfireChance.value = 20;
                    SawbladeSelfDamage.value = true;
                    // Hard sets the minimum self-damage of 1 per saw hit, against 5 on Insanity.
                    SawbladeSelfDamageAmount.value = 1;

                    // Enemies base
                    FilthFastMovement.value = false;
                    FilthBloodRevival.value = true;
                    FilthRevivalRadius.value = 25f;
                    FilthRevivalDelay.value = 1.5f;
                    StrayMauriceAttack.value = false;
                    StrayBurstCount.value = 3;
                    StrayBurstInterval.value = 0.2f;
                    SoldierNineSpread.value = false;
                    StreetcleanerDeathFireRing.value = false;
                    SchismMauriceBeam.value = false;
                    DroneWhiplashDodge.value = false;
                    DroneFlashbangOnDeath.value = false;
                    DroneDeathProjectiles.value = false;
                    CerberusTripleDash.value = false;
                    MauriceLaserDash.value = false;
                    MauriceRageOnParry.value = true;
                    MauriceRageOverdrive.value = true;
                    MauriceRageBabyShoot.value = true;
                    MannequinMindflayerBurst.value = false;
                    SwordsMachinePelletRicochet.value = false;
                    SwordsMachineRageOverdrive.value = true;
                    MindflayerSwarmDamage.value = 1.0f;
                    MindflayerSwarmMaxRange.value = 25.0f;
                    GuttermanBellyFlop.value = true;
                    GuttermanCombatBellyFlop.value = false;
                    GuttermanBellyFlopDamage.value = 8;
                    GuttermanBellyFlopSpeed.value = 35f;
                }
                else if (preset == DifficultyPreset.Insanity)
                {
                    // Coins & Money (зеркально Hard, только сложнее)
                    CostPerCoin.value = 2000;
                    // Many Insanity values equal the field constructor defaults. Exceptions
                    // include HammerExplodeChance 8 against a default of 5,
                    // HammerExplodeGrowthPerSec 6 against 4, HammerMaxDamageMultiplier 6.0 against
                    // 5.0, CoinMinFlightTime 0.15 against 0.5, and soap damage 5 and speed 65
                    // against 4.5 and 55.
                    BankruptExplosion.value = true;
                    PreventThrowIfBroke.value = true;
                    ShowStyleToast.value = false;
                    CoinBackfire.value = true;
                    CoinBackfireChance.value = 40;
                    CoinRiding.value = true;
                    CoinMinFlightTime.value = 0.15f;
                    CoinMountRadius.value = 1.8f;
                    CoinExplosionOnLand.value = true;

                    // Ultra-Leak
                    UltraLeak.value = true;
                    UltraLeakAllShotguns.value = true;

                    // Alt Shotgun
                    HammerExplodeOnCharge.value = true;
                    HammerExplodeChance.value = 8f;
                    HammerExplodeGrowthPerSec.value = 6f;
                    HammerChargeDamageMultiplier.value = 1.5f;
                    HammerMaxDamageMultiplier.value = 6.0f;

                    // Green Railcannon
                    GreenRailcannonParryOverheal.value = true;
                    DrillParryOverhealAmount.value = 20;

                    // Railcannon
                    RailcannonCharge.value = true;
                    RailcannonBaseDamageFraction.value = 0.25f;
                    RailcannonChargeDamageMultiplier.value = 0.5f;
                    RailcannonWallExplosion.value = true;
                    RailcannonWallExplosionChargeTime.value = 3f;
                    RailcannonExplodeInHandsChance.value = 30;
                    RailcannonExplodeInHandsDamage.value = 75;
                    RailcannonRedExplosionSize.value = 24f;
                    RailcannonBlueExplosionSize.value = 10.5f;

                    // Magnet
                    SelfMagnet.value = true;
                    SelfMagnetDuration.value = 18;

                    // Held Parry
                    HeldParryEnabled.value = true;
                    HeldParryDuration.value = 1.0f;
                    HeldParryAnimSpeed.value = 0.25f;
                    HeldParryRadius.value = 6.0f;
                    HeldParryThreshold.value = 0.2f;
                    HeldParryContinuousHold.value = true;
                    HeldParryCooldown.value = 3.0f;

                    // Soldier
                    SoldierWhiplashDualWield.value = true; // Выдача обоих рук by default
                    SoldierCrippleChance.value = 50;
                    SoldierDualWieldDuration.value = 5;

                    // Ankle Sprain
                    AnkleSprainMechanic.value = true;
                    AnkleSprainDuration.value = 1.0f;
                    AnkleSprainBaseChance.value = 5;
                    AnkleSprainEnemyChance.value = 12;

                    // Maurice Split
                    MauriceMiniSplit.value = true;
                    MauriceMaxKillTime.value = 2.0f;

                    // Red Revolver Self-Ricochet
                    RedRevolverSelfDamage.value = true;
                    RedRevolverSelfDamageAmount.value = 30;
                    RedRevolverAimAssistAtPlayer.value = true;

                    // Projectile Boost Ricochet
                    ProjBoostRicochet.value = true;
                    ProjBoostRicochetCount.value = 5;
                    ProjBoostAimAssist.value = true;
                    ProjBoostSelfDamageOnHit.value = true;

                    // Virtue
                    VirtueBeamAttack.value = VirtueBeamMode.Star;
                    VirtueBeamParryable.value = true;
                    VirtueCoreDrop.value = true;
                    VirtueCorePelletCount.value = 150;
                    VirtueCorePelletDamage.value = 20f;

                    // Turret Dodge
                    TurretDodgeHook.value = true;
                    TurretDodgeCooldown.value = 2.0f;
                    TurretDodgeSpeed.value = 45.0f;

                    // Cleaner Mode
                    WasherChainsawDamage.value = 0.5f;
                    WasherChainsawRange.value = 15f;
                    VacuumPullStrength.value = 60f;
                    VacuumLaunchSpeed.value = 75f;
                    SoapDamage.value = 5f;
                    SoapSpeed.value = 65f;
                    SoapAutoReturnTime.value = 30f;

                    // Rocket & Sawblade
                    RocketMisfire.value = true;
                    RocketMisfireChance.value = 30;
                    SawbladeSelfDamage.value = true;
                    SawbladeSelfDamageAmount.value = 5;

                    // Enemies base
                    FilthFastMovement.value = true;
                    FilthBloodRevival.value = true;
                    FilthRevivalRadius.value = 25f;
                    FilthRevivalDelay.value = 1.5f;
                    StrayMauriceAttack.value = true;
                    StrayBurstCount.value = 4;
                    StrayBurstInterval.value = 0.14f;
                    SoldierNineSpread.value = true;
                    StreetcleanerDeathFireRing.value = true;
                    SchismMauriceBeam.value = true;
                    DroneWhiplashDodge.value = true;
                    DroneFlashbangOnDeath.value = true;
                    DroneDeathProjectiles.value = true;
                    CerberusTripleDash.value = true;
                    MauriceLaserDash.value = true;
                    MauriceRageOnParry.value = true;
                    MauriceRageOverdrive.value = true;
                    MauriceRageBabyShoot.value = true;
                    MannequinMindflayerBurst.value = true;
                    SwordsMachinePelletRicochet.value = true;
                    // This is the only branch that writes SwordsMachinePelletBounces.
                    SwordsMachinePelletBounces.value = 4;
                    SwordsMachineRageOverdrive.value = true;
                    MindflayerSwarmDamage.value = 1.0f;
                    MindflayerSwarmMaxRange.value = 25.0f;
                    GuttermanBellyFlop.value = true;
                    GuttermanCombatBellyFlop.value = true;
                    GuttermanBellyFlopDamage.value = 8;
                    GuttermanBellyFlopSpeed.value = 35f;
                }
            }
            finally
            {
                isApplyingPreset = false;
            }
        }

        /// <summary>
        /// Rewrites displayName or text for most fields. Only ModLanguage.Russian selects Russian;
        /// any other value gives English. Most fields are dereferenced without null checks, so it
        /// must not run before Init has created them; only the Hippie and LIDAR blocks are guarded.
        /// SwordsMachineRageOverdrive and the four LIDAR level counters are among the fields not
        /// relabelled, so they keep their constructor captions.
        /// </summary>
        public static void ApplyLanguage(ModLanguage lang)
        {
            bool isRu = (lang == ModLanguage.Russian);

            // Language selector itself
            Language.displayName = isRu ? "Язык интерфейса" : "Language";

            // Presets
            PresetHeader.text = isRu ? "Пресеты сложности" : "Difficulty Presets";
            // Enum captions are set again on each call, so switching languages swaps them in
            // place. The underlying enum values and the saved choice are unaffected.
            Preset.displayName = isRu ? "Выбор пресета" : "Preset";
            Preset.SetEnumDisplayName(DifficultyPreset.VanillaPlus, isRu ? "Ванила+" : "Vanilla+");
            Preset.SetEnumDisplayName(DifficultyPreset.Hard, isRu ? "Сложный" : "Hard");
            Preset.SetEnumDisplayName(DifficultyPreset.Insanity, isRu ? "Безумие" : "Insanity");
            Preset.SetEnumDisplayName(DifficultyPreset.Custom, isRu ? "Пользовательский" : "Custom");

            // Challenges
            ChallengeHeader.text = isRu ? "Челленджи" : "Challenges";
            ActiveChallenge.displayName = isRu ? "Активный челлендж" : "Active Challenge";
            ActiveChallenge.SetEnumDisplayName(ChallengeMode.None, isRu ? "Отключен" : "Disabled");
            ActiveChallenge.SetEnumDisplayName(ChallengeMode.Roomba, isRu ? "Я робот-пылесос" : "I am a Robot Vacuum");
            ActiveChallenge.SetEnumDisplayName(ChallengeMode.CoinDing, isRu ? "Монетка делает динь-динь" : "Coin goes ding-ding");
            ActiveChallenge.SetEnumDisplayName(ChallengeMode.Ricochet, isRu ? "Рикошет" : "Ricochet");
            ActiveChallenge.SetEnumDisplayName(ChallengeMode.PlanetarySystem, isRu ? "Планетарная система" : "Planetary System");
            ActiveChallenge.SetEnumDisplayName(ChallengeMode.Hippie, isRu ? "Хиппи" : "Hippie");
            // The LIDAR challenge caption here has extra words in both languages compared with the
            // one set in Init.
            ActiveChallenge.SetEnumDisplayName(ChallengeMode.Lidar, isRu ? "Лидар (Считай свои глаза)" : "LIDAR (Count Your Eyes)");

            // Menus
            WeaponsMenu.displayName = isRu ? "Оружие" : "Weapons";
            EnemiesMenu.displayName = isRu ? "Враги" : "Enemies";

            // Coins
            CoinsHeader.text = isRu ? "Монеты и взрывы" : "Coins & Explosions";
            // Init sets no enum captions for Mode, so its three option captions come only from
            // here.
            Mode.displayName = isRu ? "Режим списания очков" : "Deduction Mode";
            Mode.SetEnumDisplayName(DeductionMode.Instant, isRu ? "Мгновенно (кошелёк P)" : "Instant (Wallet P)");
            Mode.SetEnumDisplayName(DeductionMode.EndOfLevel, isRu ? "В конце уровня (из награды)" : "End of Level (Reward)");
            Mode.SetEnumDisplayName(DeductionMode.Both, isRu ? "Оба режима сразу" : "Both (Instant & End of Level)");
            CostPerCoin.displayName = isRu ? "Стоимость монетки (P)" : "Coin Cost (P)";
            BankruptExplosion.displayName = isRu ? "Взрыв от корнюка при нехватке P" : "Core Nuke on Zero P";
            PreventThrowIfBroke.displayName = isRu ? "Блокировать бросок при нехватке P" : "Block Toss when Broke";
            ShowStyleToast.displayName = isRu ? "Тост в ленте стиля" : "Show Style Toast";
            CoinBackfire.displayName = isRu ? "Рикошет монетки в себя (50/50)" : "Coin Backfire (50/50 Ricochet into Self)";
            CoinBackfireChance.displayName = isRu ? "Шанс рикошета в себя (%)" : "Backfire Chance (%)";
            CoinRiding.displayName = isRu ? "Верхом на монетке (как на ракете)" : "Coin Riding (Ride on Coins like Rockets)";
            CoinMinFlightTime.displayName = isRu ? "Мин. время полёта до оседлания (сек)" : "Min Flight Time Before Riding (sec)";
            CoinMountRadius.displayName = isRu ? "Хитбокс посадки на монетку (м)" : "Coin Mount Hitbox Radius (m)";
            CoinExplosionOnLand.displayName = isRu ? "Взрыв оседланной монетки при ударе" : "Ridden Coin Explodes on Impact";

            // Ultra-Leak
            LeakHeader.text = isRu ? "Ультра-подтёк" : "Ultra-Leak";
            UltraLeak.displayName = isRu ? "Ультра-подтёк" : "Ultra-Leak";
            UltraLeakAllShotguns.displayName = isRu ? "Подтёк на всех дробовиках без пилы" : "Leak on All Shotguns without Saw";

            // Alt Shotgun
            AltShotgunHeader.text = isRu ? "Альт. дробовик (Отбойник)" : "Alternate Shotgun (Jackhammer)";
            HammerExplodeOnCharge.displayName = isRu ? "Зарядка при зажатии ЛКМ (Урон и риск взрыва)" : "Alt Shotgun Overcharge on Hold (LMB)";
            HammerExplodeChance.displayName = isRu ? "Базовый шанс взрыва в руках (%)" : "Base Explosion Chance (%)";
            HammerExplodeGrowthPerSec.displayName = isRu ? "Прирост шанса взрыва в секунду (%)" : "Explosion Chance Growth Per Second (%)";
            HammerChargeDamageMultiplier.displayName = isRu ? "Прирост урона за секунду (как Railgun)" : "Damage Multiplier per Sec of Charge";
            HammerMaxDamageMultiplier.displayName = isRu ? "Максимальный множитель урона" : "Max Damage Multiplier";

            // Railcannon
            RailcannonChargeHeader.text = isRu ? "Рельсотрон: Зарядка (ЛКМ)" : "Railcannon: Charge Shot (LMB)";
            RailcannonCharge.displayName = isRu ? "Зарядка синего и красного рельсотрона (ЛКМ)" : "Blue & Red: Charge Shot with LMB";
            RailcannonBaseDamageFraction.displayName = isRu ? "Базовый урон без зарядки (% от ванильного)" : "Starting Damage Fraction (vs Vanilla)";
            RailcannonChargeDamageMultiplier.displayName = isRu ? "Прирост урона за секунду зарядки (x)" : "Damage Multiplier per Sec of Charge";
            RailcannonWallExplosion.displayName = isRu ? "Взрыв о стену при долгой зарядке" : "Wall Explosion on Long Charge";
            RailcannonWallExplosionChargeTime.displayName = isRu ? "Время зарядки для взрыва о стену (сек)" : "Charge Time for Wall Explosion (sec)";
            RailcannonExplodeInHandsChance.displayName = isRu ? "Шанс взрыва в руках за секунду (>3 сек) (%)" : "Overcharge Backfire Chance per Sec (>3s) (%)";
            RailcannonExplodeInHandsDamage.displayName = isRu ? "Урон игроку при взрыве в руках" : "Overcharge Backfire Damage to Player";
            RailcannonRedExplosionSize.displayName = isRu ? "Размер взрыва красного рейлкана (м)" : "Red Railcannon Wall Explosion Size (m)";
            RailcannonBlueExplosionSize.displayName = isRu ? "Размер взрыва синего рейлкана (м)" : "Blue Railcannon Wall Explosion Size (m)";

            GreenRailcannonHeader.text = isRu ? "Зелёный рельсотрон (Отвёртка)" : "Green Railcannon (Screwdriver)";
            GreenRailcannonParryOverheal.displayName = isRu ? "Оверхил за парирование бура" : "Drill Parry Overheal";
            DrillParryOverhealAmount.displayName = isRu ? "Количество оверхила" : "Overheal Amount";

            MagnetHeader.text = isRu ? "Магнит на себе (Красный кулак)" : "Self-Magnet (Knuckleblaster)";
            SelfMagnet.displayName = isRu ? "Самомагнитизация красным кулаком" : "Self-Magnet via Knuckleblaster";
            SelfMagnetDuration.displayName = isRu ? "Длительность магнита на себе (сек)" : "Self-Magnet Duration (sec)";

            HeldParryHeader.text = isRu ? "Удержанное парирование (Синий кулак)" : "Held Parry (Feedbacker)";
            HeldParryEnabled.displayName = isRu ? "Удержанное парирование синей рукой" : "Held Parry via Feedbacker";
            HeldParryDuration.displayName = isRu ? "Длительность отражения (сек)" : "Parry Duration (sec)";
            HeldParryAnimSpeed.displayName = isRu ? "Скорость замедленной анимации" : "Parry Animation Speed";
            HeldParryRadius.displayName = isRu ? "Радиус парирования снарядов" : "Parry Radius";
            HeldParryThreshold.displayName = isRu ? "Время зажатия для активации (сек)" : "Hold Time to Activate (sec)";
            HeldParryContinuousHold.displayName = isRu ? "Завершать при отпускании кнопки" : "End on Button Release";
            HeldParryCooldown.displayName = isRu ? "Перезарядка удержанного парирования (сек)" : "Held Parry Cooldown (sec)";

            SoldierHeader.text = isRu ? "Солдат: Комбинация рук (Вторая рука или Калека)" : "Soldier: Arm Combo (Dual Wield or Cripple)";
            // The English caption here is longer than the one given at creation. After Init, the
            // text from this method is what the player sees.
            SoldierWhiplashDualWield.displayName = isRu ? "Зелёная + синяя рука на солдате (Рука / Калека)" : "Green + Blue Arm on Soldier (Dual Wield / Cripple)";
            SoldierCrippleChance.displayName = isRu ? "Шанс стать калекой (пылесос) вместо второй руки (%)" : "Chance to become Cripple (Vacuum) vs Dual Wield (%)";
            SoldierDualWieldDuration.displayName = isRu ? "Длительность второй руки (сек)" : "Dual Wield Duration (sec)";

            AnkleHeader.text = isRu ? "Приземление слэма: Подворачивание лодыжки" : "Slam Landing: Ankle Sprain";
            AnkleSprainMechanic.displayName = isRu ? "Шанс подвернуть лодыжку при дэше вниз (Ctrl)" : "Twist Ankle on Slam Landing (Ctrl)";
            AnkleSprainDuration.displayName = isRu ? "Время обездвиживания (сек)" : "Immobilization Duration (sec)";
            AnkleSprainBaseChance.displayName = isRu ? "Базовый шанс (%)" : "Base Sprain Chance (%)";
            AnkleSprainEnemyChance.displayName = isRu ? "Шанс при приземлении на врага (%)" : "Sprain Chance on Enemy Landing (%)";

            MauriceHeader.text = isRu ? "Злобное Лицо (Морис)" : "Malicious Face (Maurice)";
            MauriceMiniSplit.displayName = isRu ? "Быстрое убийство -> мини-Морисы" : "Fast Kill -> Mini Maurices";
            MauriceMaxKillTime.displayName = isRu ? "Макс. время на убийство (сек)" : "Max Kill Time Window (sec)";
            MauriceRageOnParry.displayName = isRu ? "Морис: впадает в ярость при парировании" : "Maurice: Enrage on Parry (Beam or Projectile)";
            MauriceRageOverdrive.displayName = isRu ? "Морис: двойная скорость атаки и стрельба при зарядке в ярости" : "Maurice: 2x Attack Speed & Layering in Rage";
            MauriceRageBabyShoot.displayName = isRu ? "Морис: в ярости стреляет мини-Морисом вместо лазера" : "Maurice: Shoot Baby in Rage Instead of Laser";

            RedRevolverHeader.text = isRu ? "Красный револьвер (Снайпер)" : "Red Revolver (Sharpshooter)";
            RedRevolverSelfDamage.displayName = isRu ? "Самоурон от луча при отскоке" : "Self-Damage on Ricochet Trajectory";
            RedRevolverSelfDamageAmount.displayName = isRu ? "Количество урона себе (0 = урон луча)" : "Self-Damage Amount (0 = Beam Damage)";
            RedRevolverAimAssistAtPlayer.displayName = isRu ? "Аим-ассист отскока целится в игрока" : "Ricochet Aim Assist Targets Player";

            ProjBoostHeader.text = isRu ? "Рикошет прожектил-буста дробовика" : "Shotgun Projectile Boost Ricochet";
            ProjBoostRicochet.displayName = isRu ? "Рикошет прожектил-буста от стен" : "Projectile Boost Ricochet off Walls";
            ProjBoostRicochetCount.displayName = isRu ? "Количество рикошетов" : "Max Ricochets";
            ProjBoostAimAssist.displayName = isRu ? "Автонаведение рикошета на врагов" : "Aim Assist towards Enemies on Ricochet";
            ProjBoostSelfDamageOnHit.displayName = isRu ? "Взрыв об игрока при отскоке в себя" : "Explode on Player on Self-Hit";

            VirtueHeader.text = isRu ? "Добродетель (Ангелочек): Атаки и взрыв" : "Virtue (Angel) Attacks & Explosion";
            VirtueBeamAttack.displayName = isRu ? "Форма атаки лучом" : "Beam Attack Pattern";
            VirtueBeamAttack.SetEnumDisplayName(VirtueBeamMode.Default, isRu ? "Обычная (Только вертикаль)" : "Vanilla (Vertical Only)");
            VirtueBeamAttack.SetEnumDisplayName(VirtueBeamMode.Cross, isRu ? "3D Крест (_|_)" : "3D Cross (Horizontal & Vertical)");
            // Backslashes are doubled because this is a regular C# string literal, so the
            // displayed caption shows single backslashes.
            VirtueBeamAttack.SetEnumDisplayName(VirtueBeamMode.Star, isRu ? "3D Звезда (_\\|/_ / /|\\)" : "3D Star (Cross + Diagonals)");
            VirtueBeamParryable.displayName = isRu ? "Парирование и отражение лучей во врагов" : "Parry & Redirect Beams into Enemies";
            VirtueCoreDrop.displayName = isRu ? "Дробь мечника при взрыве падающей сферы" : "Swordsmachine Pellets on Sphere Explosion";
            VirtueCorePelletCount.displayName = isRu ? "Количество дробинок" : "Shotgun Pellet Count";
            VirtueCorePelletDamage.displayName = isRu ? "Урон дробинки" : "Pellet Damage";

            TurretHeader.text = isRu ? "Турель: Уклонение от хука" : "Turret: Whiplash Dodge";
            TurretDodgeHook.displayName = isRu ? "Турели уворачиваются от хука (Whiplash)" : "Turrets Dodge Whiplash";
            TurretDodgeCooldown.displayName = isRu ? "Перезарядка уклонения (сек)" : "Dodge Cooldown (sec)";
            TurretDodgeSpeed.displayName = isRu ? "Скорость уклонения" : "Dodge Speed";

            CleanerHeader.text = isRu ? "Оружие уборщика (Пылесос, Мойка, Удочка и Мыло)" : "Cleaner Mode (Vacuum, Washer, Fishing Rod & Soap)";
            WasherChainsawDamage.displayName = isRu ? "Урон за тик струи-пилы очистителя" : "Washer Chainsaw Tick Damage";
            WasherChainsawRange.displayName = isRu ? "Дальность струи-пилы очистителя (м)" : "Washer Chainsaw Range (m)";
            VacuumPullStrength.displayName = isRu ? "Сила притягивания пылесоса (Лёгкие враги / к тяжелым)" : "Vacuum Suction Pull Strength";
            VacuumLaunchSpeed.displayName = isRu ? "Сила отталкивания пылесоса (Отталкивание врагов / отскок)" : "Vacuum Repulsion Launch Speed";
            FishingRodDamage.displayName = isRu ? "Урон за тик удочки (1/3 рельсотрона)" : "Fishing Rod Tick Damage (1/3 Screwdriver)";
            FishingRodHookSpeed.displayName = isRu ? "Скорость полета крючка удочки" : "Fishing Rod Hook Speed";
            SoapDamage.displayName = isRu ? "Урон от мыла (больше красного револьвера)" : "Soap Damage (Red Revolver +)";
            SoapSpeed.displayName = isRu ? "Скорость полета мыла" : "Soap Flight Speed";
            SoapAutoReturnTime.displayName = isRu ? "Время автовозврата мыла в руку (сек)" : "Soap Auto Return Time (sec)";

            RocketHeader.text = isRu ? "Ракетница: Осечка" : "Rocket Launcher: Misfire";
            RocketMisfire.displayName = isRu ? "Осечка ракетницы (может не выстрелить)" : "Rocket Launcher Misfire";
            RocketMisfireChance.displayName = isRu ? "Шанс осечки ракетницы (%)" : "Misfire Chance (%)";

            SawbladeHeader.text = isRu ? "Пиломёт: Урон по себе" : "Sawblade Launcher: Self-Damage";
            SawbladeSelfDamage.displayName = isRu ? "Пилы наносят урон игроку" : "Sawblades Damage Player";
            SawbladeSelfDamageAmount.displayName = isRu ? "Урон за попадание пилы" : "Self-Damage per Saw Hit";

            EnemyBuffHeader.text = isRu ? "Безумие: Усиления врагов" : "Insanity: Enemy Buffs";
            FilthFastMovement.displayName = isRu ? "Филфы бегают в 4 раза быстрее" : "Filth 4x Movement Speed";
            FilthBloodRevival.displayName = isRu ? "Кровавые марионетки филифов (7-3 возрождение)" : "Filth 7-3 Blood Puppet Revival";
            FilthRevivalRadius.displayName = isRu ? "Радиус возрождения филифов (м)" : "Filth Revival Radius (m)";
            FilthRevivalDelay.displayName = isRu ? "Задержка возрождения филифов (сек)" : "Filth Revival Delay (sec)";
            StrayMauriceAttack.displayName = isRu ? "Стреи: быстрая очередь снарядов" : "Stray: Rapid Projectile Burst";
            StrayBurstCount.displayName = isRu ? "Стрей: количество снарядов в очереди" : "Stray: Burst Projectiles";
            StrayBurstInterval.displayName = isRu ? "Стрей: задержка между выстрелами очереди" : "Stray: Burst Fire Delay";
            SoldierNineSpread.displayName = isRu ? "Солдат: 9 снарядов вокруг одного" : "Soldier: 9 Projectiles Around Center";
            StreetcleanerDeathFireRing.displayName = isRu ? "Огнемётчик: круг пламени при смерти" : "Streetcleaner: Flame Ring on Death";
            SchismMauriceBeam.displayName = isRu ? "Скизм: случайный выстрел заменяется лучом Мориса" : "Schism: Maurice Beam Chance";
            DroneWhiplashDodge.displayName = isRu ? "Дрон: уворачивается от хука, как огнемётчик" : "Drone: Dodge Whiplash Hook";
            DroneFlashbangOnDeath.displayName = isRu ? "Дрон: взрыв ослепляет белым экраном (если смотреть)" : "Drone: White Screen Flashbang on Death";
            DroneDeathProjectiles.displayName = isRu ? "Дрон: кольцо парируемых снарядов при смерти" : "Drone: Parriable Projectiles on Death";
            CerberusTripleDash.displayName = isRu ? "Цербер: тройной дэш + 3 шара" : "Cerberus: 3x Consecutive Dash & 3x Fireballs";
            MauriceLaserDash.displayName = isRu ? "Морис: дэш перед лазером (как дрон)" : "Maurice: Dash Before Laser Beam";
            MannequinMindflayerBurst.displayName = isRu ? "Манекен: стреляет 5 снарядами веером (как Mindflayer)" : "Mannequin: 5-Shot Fan Burst (like Mindflayer)";
            SwordsMachinePelletRicochet.displayName = isRu ? "Меч-Машина: дробинки отскакивают от стен" : "Swordsmachine: Pellets Ricochet off Walls";
            SwordsMachinePelletBounces.displayName = isRu ? "Меч-Машина: количество отскоков дробинок" : "Swordsmachine: Pellet Wall Bounces Count";
            MindflayerSwarmDamage.displayName = isRu ? "Майндфлэйр: урон шариков вихря (30 шт)" : "Mindflayer: 30-Swarm Ball Damage";
            MindflayerSwarmMaxRange.displayName = isRu ? "Майндфлэйр: макс. дальность шариков вихря" : "Mindflayer: 30-Swarm Ball Max Flight Distance";

            GuttermanHeader.text = isRu ? "Гаттерман: удар пузом и взрывная волна" : "Gutterman: Belly Flop Shockwave";
            GuttermanBellyFlop.displayName = isRu ? "Взрывная волна при падении на пузо (при смерти)" : "Shockwave on Belly Fall (Death)";
            GuttermanCombatBellyFlop.displayName = isRu ? "Прыжок на пузо со взрывной волной в бою" : "Combat Belly Flop Leap Attack";
            GuttermanBellyFlopDamage.displayName = isRu ? "Урон взрывной волны" : "Shockwave Damage";
            GuttermanBellyFlopSpeed.displayName = isRu ? "Скорость взрывной волны" : "Shockwave Speed";

            // Hippie Viewmodel Panel
            if (HippieViewmodelMenu != null)
            {
                // Guarded on the panel property only. The headers and sliders inside are not
                // checked separately, because Init creates them right after the panel.
                HippieViewmodelMenu.displayName = isRu ? "Настройка положения (Оружие Хиппи)" : "Hippie Weapons Viewmodel Alignment";

                JointViewmodelHeader.text = isRu ? "Косяк (Joint / Сигарета)" : "Joint (Cigarette)";
                JointPosX.displayName = isRu ? "Позиция X (Влево / Вправо)" : "Position X (Left / Right)";
                JointPosY.displayName = isRu ? "Позиция Y (Вниз / Вверх)" : "Position Y (Down / Up)";
                JointPosZ.displayName = isRu ? "Позиция Z (Ближе / Дальше)" : "Position Z (Near / Far)";
                JointRotX.displayName = isRu ? "Поворот X (Наклон)" : "Rotation X (Pitch)";
                JointRotY.displayName = isRu ? "Поворот Y (Рыскание)" : "Rotation Y (Yaw)";
                JointRotZ.displayName = isRu ? "Поворот Z (Крен)" : "Rotation Z (Roll)";
                JointScale.displayName = isRu ? "Масштаб (Размер)" : "Scale (Size)";

                PillViewmodelHeader.text = isRu ? "Колёса (Pill / Таблетка)" : "Pill (Tablet)";
                PillPosX.displayName = isRu ? "Позиция X (Влево / Вправо)" : "Position X (Left / Right)";
                PillPosY.displayName = isRu ? "Позиция Y (Вниз / Вверх)" : "Position Y (Down / Up)";
                PillPosZ.displayName = isRu ? "Позиция Z (Ближе / Дальше)" : "Position Z (Near / Far)";
                PillRotX.displayName = isRu ? "Поворот X (Наклон)" : "Rotation X (Pitch)";
                PillRotY.displayName = isRu ? "Поворот Y (Рыскание)" : "Rotation Y (Yaw)";
                PillRotZ.displayName = isRu ? "Поворот Z (Крен)" : "Rotation Z (Roll)";
                PillScale.displayName = isRu ? "Масштаб (Размер)" : "Scale (Size)";

                VodkaViewmodelHeader.text = isRu ? "Водка (Vodka / Бутылка)" : "Vodka (Bottle)";
                VodkaPosX.displayName = isRu ? "Позиция X (Влево / Вправо)" : "Position X (Left / Right)";
                VodkaPosY.displayName = isRu ? "Позиция Y (Вниз / Вверх)" : "Position Y (Down / Up)";
                VodkaPosZ.displayName = isRu ? "Позиция Z (Ближе / Дальше)" : "Position Z (Near / Far)";
                VodkaRotX.displayName = isRu ? "Поворот X (Наклон)" : "Rotation X (Pitch)";
                VodkaRotY.displayName = isRu ? "Поворот Y (Рыскание)" : "Rotation Y (Yaw)";
                VodkaRotZ.displayName = isRu ? "Поворот Z (Крен)" : "Rotation Z (Roll)";
                VodkaScale.displayName = isRu ? "Масштаб (Размер)" : "Scale (Size)";

                MushroomViewmodelHeader.text = isRu ? "Грибочек (Mushroom / Мухомор)" : "Mushroom (Amanita)";
                MushroomPosX.displayName = isRu ? "Позиция X (Влево / Вправо)" : "Position X (Left / Right)";
                MushroomPosY.displayName = isRu ? "Позиция Y (Вниз / Вверх)" : "Position Y (Down / Up)";
                MushroomPosZ.displayName = isRu ? "Позиция Z (Ближе / Дальше)" : "Position Z (Near / Far)";
                MushroomRotX.displayName = isRu ? "Поворот X (Наклон)" : "Rotation X (Pitch)";
                MushroomRotY.displayName = isRu ? "Поворот Y (Рыскание)" : "Rotation Y (Yaw)";
                MushroomRotZ.displayName = isRu ? "Поворот Z (Крен)" : "Rotation Z (Roll)";
                MushroomScale.displayName = isRu ? "Масштаб (Размер)" : "Scale (Size)";
            }

            // LIDAR shop labels
            if (LidarMenu != null)
            {
                // The LIDAR headers and the two settings fields are each checked for null. The buy
                // and reset buttons are then relabelled through RefreshLidarShopLabels, which uses
                // Language.value rather than the lang argument.
                LidarMenu.displayName = isRu ? "Магазин Лидара" : "LIDAR Shop";
                if (LidarGeneralHeader != null)
                {
                    LidarGeneralHeader.text = isRu ? "Настройки руки Лидар" : "LIDAR Arm Settings";
                }
                if (LidarHighlightDuration != null)
                {
                    LidarHighlightDuration.displayName = isRu ? "Длительность подсветки врагов (сек)" : "Enemy Highlight Duration (sec)";
                }
                if (LidarChargeCost != null)
                {
                    LidarChargeCost.displayName = isRu ? "Расход заряда рельсотрона за скан" : "Railcannon Charge Cost per Scan";
                }
                if (LidarShopHeader != null)
                {
                    LidarShopHeader.text = isRu ? "Улучшения Лидара (Покупка за P)" : "LIDAR Upgrades (Buy with P)";
                }

                // Update buttons dynamic text
                RefreshLidarShopLabels();
            }
        }

        /// <summary>
        /// Builds the LIDAR panel: two settings, four read-only level counters, four buy buttons
        /// and a reset button, then labels the buttons. Init calls it right after LidarMenu is
        /// created, and every item attaches to LidarMenu.
        /// </summary>
        private static void InitLidarShop()
        {
            // Settings
            LidarGeneralHeader = new ConfigHeader(LidarMenu, "LIDAR Arm Settings", 20);
            // Highlight duration is 5 s within 1 to 30, and charge cost is 0.15 within 0.01 to
            // 1.0.
            LidarHighlightDuration = new FloatField(LidarMenu, "Enemy Highlight Duration (sec)", "lidar_highlight_duration", 5f, 1f, 30f);
            LidarChargeCost = new FloatField(LidarMenu, "Railcannon Charge Cost per Scan", "lidar_charge_cost", 0.15f, 0.01f, 1.0f);

            new ConfigSpace(LidarMenu, 15f);

            // Upgrade level tracking fields (read-only)
            LidarMaxPointsLevel = new IntField(LidarMenu, "Max Points Level", "lidar_lvl_max_points", 0, 0, 4);
            // The counters start at 0. Their maxima of 4, 4, 4 and 3 only bound what each field
            // accepts; whether a purchase counts as maxed is decided by
            // LidarUpgradeManager.IsMaxed.
            LidarPointsPerScanLevel = new IntField(LidarMenu, "Points/Scan Level", "lidar_lvl_points_per_scan", 0, 0, 4);
            LidarScanRangeLevel = new IntField(LidarMenu, "Scan Range Level", "lidar_lvl_scan_range", 0, 0, 4);
            LidarColorFidelityLevel = new IntField(LidarMenu, "Color Fidelity Level", "lidar_lvl_color_fidelity", 0, 0, 3);

            // With interactable false, the player cannot edit a level directly.
            LidarMaxPointsLevel.interactable = false;
            LidarPointsPerScanLevel.interactable = false;
            LidarScanRangeLevel.interactable = false;
            LidarColorFidelityLevel.interactable = false;

            new ConfigSpace(LidarMenu, 15f);

            // Shop
            LidarShopHeader = new ConfigHeader(LidarMenu, "LIDAR Upgrades (Buy with P)", 24);

            // These captions are replaced by RefreshLidarShopLabels at the end of this method,
            // which adds the level description and price.
            LidarBuyMaxPoints = new ButtonField(LidarMenu, "BUY: Max Points", "lidar_buy_max_points");
            LidarBuyPointsPerScan = new ButtonField(LidarMenu, "BUY: Points per Scan", "lidar_buy_points_per_scan");
            LidarBuyScanRange = new ButtonField(LidarMenu, "BUY: Scan Range", "lidar_buy_scan_range");
            LidarBuyColorFidelity = new ButtonField(LidarMenu, "BUY: Color Fidelity", "lidar_buy_color_fidelity");

            LidarBuyMaxPoints.onClick += () =>
            {
                // Only this purchase has a follow-up. On success, the point cloud is asked to
                // refresh its capacity, and the ?. operator skips that call when no instance
                // exists.
                if (LidarUpgradeManager.TryBuy(LidarUpgradeType.MaxPoints))
                {
                    LidarPointCloud.Instance?.RefreshCapacity();
                }
                // Labels are refreshed whether or not the purchase succeeded, so a failed buy
                // still redraws the current price and level.
                RefreshLidarShopLabels();
            };

            LidarBuyPointsPerScan.onClick += () =>
            {
                // For the other three upgrades the result of TryBuy is ignored, and only the
                // labels are refreshed.
                LidarUpgradeManager.TryBuy(LidarUpgradeType.PointsPerScan);
                RefreshLidarShopLabels();
            };

            LidarBuyScanRange.onClick += () =>
            {
                LidarUpgradeManager.TryBuy(LidarUpgradeType.ScanRange);
                RefreshLidarShopLabels();
            };

            LidarBuyColorFidelity.onClick += () =>
            {
                LidarUpgradeManager.TryBuy(LidarUpgradeType.ColorFidelity);
                RefreshLidarShopLabels();
            };

            new ConfigSpace(LidarMenu, 15f);

            LidarResetUpgrades = new ButtonField(LidarMenu, "Reset LIDAR Upgrades", "lidar_reset_upgrades");
            LidarResetUpgrades.onClick += () =>
            {
                // Passes refundMoney: true, so the reset is asked to give back the spent P.
                LidarUpgradeManager.ResetUpgrades(refundMoney: true);
            };

            // Sets the initial captions. Language already exists at this point, so the language
            // check inside works.
            RefreshLidarShopLabels();
        }

        /// <summary>
        /// Rebuilds the four buy captions and the reset caption from LidarUpgradeManager. Once
        /// IsMaxed reports true, a buy button shows fixed MAXED text; otherwise it shows the value
        /// description and the next cost, so a cost of 1500 gives "Max Points [desc] → BUY (1500P)"
        /// in English. Each button is null-checked, so the method can run before InitLidarShop has
        /// created it.
        /// </summary>
        public static void RefreshLidarShopLabels()
        {
            // Language is read here rather than passed in. If ApplyLanguage is called with a
            // language other than the stored one, the buttons still follow the stored one.
            bool isRu = Language != null && Language.value == ModLanguage.Russian;

            if (LidarBuyMaxPoints != null)
            {
                if (LidarUpgradeManager.IsMaxed(LidarUpgradeType.MaxPoints))
                {
                    LidarBuyMaxPoints.text = isRu ? "Ёмкость: МАКС" : "Max Points: MAXED";
                }
                else
                {
                    // Cost and description are fetched only for upgrades that are not maxed.
                    int cost = LidarUpgradeManager.GetNextUpgradeCost(LidarUpgradeType.MaxPoints);
                    string desc = LidarUpgradeManager.GetValueDescription(LidarUpgradeType.MaxPoints, isRu);
                    LidarBuyMaxPoints.text = isRu ? $"Ёмкость [{desc}] → КУПИТЬ ({cost}P)" : $"Max Points [{desc}] → BUY ({cost}P)";
                }
            }

            if (LidarBuyPointsPerScan != null)
            {
                if (LidarUpgradeManager.IsMaxed(LidarUpgradeType.PointsPerScan))
                {
                    LidarBuyPointsPerScan.text = isRu ? "Точек/Скан: МАКС" : "Points/Scan: MAXED";
                }
                else
                {
                    int cost = LidarUpgradeManager.GetNextUpgradeCost(LidarUpgradeType.PointsPerScan);
                    string desc = LidarUpgradeManager.GetValueDescription(LidarUpgradeType.PointsPerScan, isRu);
                    LidarBuyPointsPerScan.text = isRu ? $"Точек/Скан [{desc}] → КУПИТЬ ({cost}P)" : $"Points/Scan [{desc}] → BUY ({cost}P)";
                }
            }

            if (LidarBuyScanRange != null)
            {
                if (LidarUpgradeManager.IsMaxed(LidarUpgradeType.ScanRange))
                {
                    LidarBuyScanRange.text = isRu ? "Дальность: МАКС" : "Scan Range: MAXED";
                }
                else
                {
                    int cost = LidarUpgradeManager.GetNextUpgradeCost(LidarUpgradeType.ScanRange);
                    string desc = LidarUpgradeManager.GetValueDescription(LidarUpgradeType.ScanRange, isRu);
                    LidarBuyScanRange.text = isRu ? $"Дальность [{desc}] → КУПИТЬ ({cost}P)" : $"Scan Range [{desc}] → BUY ({cost}P)";
                }
            }

            if (LidarBuyColorFidelity != null)
            {
                if (LidarUpgradeManager.IsMaxed(LidarUpgradeType.ColorFidelity))
                {
                    LidarBuyColorFidelity.text = isRu ? "Цвет: МАКС" : "Color: MAXED";
                }
                else
                {
                    int cost = LidarUpgradeManager.GetNextUpgradeCost(LidarUpgradeType.ColorFidelity);
                    string desc = LidarUpgradeManager.GetValueDescription(LidarUpgradeType.ColorFidelity, isRu);
                    LidarBuyColorFidelity.text = isRu ? $"Цвет [{desc}] → КУПИТЬ ({cost}P)" : $"Color [{desc}] → BUY ({cost}P)";
                }
            }

            if (LidarResetUpgrades != null)
            {
                // The total spent is formatted through MoneyText.DivideMoney and shown as the
                // refund amount.
                int spent = LidarUpgradeManager.GetTotalSpentMoney();
                LidarResetUpgrades.text = isRu 
                    ? $"Сбросить прокачку Лидара (Возврат: {MoneyText.DivideMoney(spent)} P)" 
                    : $"Reset LIDAR Upgrades (Refund: {MoneyText.DivideMoney(spent)} P)";
            }
        }

        // Language-aware text retrieval
        public static string GetBrokeMessage(int cost, int balance)
        {
            // Returns Russian only when Language exists and is set to Russian; otherwise,
            // including before Init, it returns English. With cost 2000 and balance 350, the
            // English text is "<color=red>NOT ENOUGH P!</color> (2000P needed, balance: 350P)",
            // where the tag colours the first part red as Unity rich text.
            if (Language != null && Language.value == ModLanguage.Russian)
            {
                return $"<color=red>НЕ ХВАТАЕТ P!</color> (нужно {cost}P, баланс: {balance}P)";
            }
            return $"<color=red>NOT ENOUGH P!</color> ({cost}P needed, balance: {balance}P)";
        }

        /// <summary>
        /// Uses the same language rule as GetBrokeMessage. The cost is printed after a minus sign
        /// inside a colour tag, so a cost of 2000 shows as "COIN TOSS (-2000P)".
        /// </summary>
        public static string GetStyleToastText(int cost)
        {
            if (Language != null && Language.value == ModLanguage.Russian)
            {
                return $"<color=#FFD700>БРОСОК МОНЕТКИ (-{cost}P)</color>";
            }
            return $"<color=#FFD700>COIN TOSS (-{cost}P)</color>";
        }
    }
}
