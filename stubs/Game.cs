// Stand-in for the game's own types that the plug-in reaches (the first-person shooter's assembly):
// fields and methods with the names and signatures the plug-in uses, private ones included where
// it reaches them by name. Plain data and simple behaviour, enough for the plug-in's code to run.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.InputSystem;

/// <summary>The game's singleton base: Instance is the live component of type T, set in Awake.</summary>
public partial class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
    private static T _instance;
    public static T Instance
    {
        get
        {
            if (_instance == null) _instance = FindObjectOfType<T>();
            return _instance;
        }
        set => _instance = value;
    }
    protected virtual void Awake() { if (_instance == null) _instance = (T)this; }
}

public partial class GunControl : MonoSingleton<GunControl> 
{
    /// <summary>Gathers slot1..slot6 into slots.</summary>
    public void Start() { UpdateWeaponList(true); }
    public void SwitchWeapon() { }
    public void Update() { }
}
public partial class GunSetter : MonoSingleton<GunSetter> 
{
    public void ResetWeapons(bool firstTime = false) { }
}
/// <summary>The player's arms: Start spawns the blue and red arms; ArmChange and ForceArm switch between the spawned arms.</summary>
public partial class FistControl : MonoSingleton<FistControl> 
{
    public void ArmChange(int orderNum)
    {
        if (orderNum < 0 || orderNum >= spawnedArms.Count) return;
        if (currentArmObject != null) currentArmObject.SetActive(false);
        currentArmObject = spawnedArms[orderNum];
        currentArmObject.SetActive(true);
        currentPunch = currentArmObject.GetComponentInChildren<Punch>(true);
        currentVarNum = spawnedArmNums[orderNum];
    }
    public void CheckFist(string name) { }
    public bool ForceArm(int varNum, bool animation = false)
    {
        int orderNum = spawnedArmNums.IndexOf(varNum);
        if (orderNum < 0) return false;
        ArmChange(orderNum);
        return true;
    }
    public void ResetFists() { }
    public void ScrollArm() { }
    public void Start()
    {
        if (spawnedArms.Count > 0) return;
        AssetReference[] arms = { blueArm, redArm };
        for (int varNum = 0; varNum < arms.Length; varNum++)
        {
            GameObject arm = arms[varNum] != null ? arms[varNum].ToAsset() : null;
            if (arm == null) continue;
            spawnedArms.Add(Instantiate(arm, transform));
            spawnedArmNums.Add(varNum);
        }
        if (spawnedArms.Count > 0) ArmChange(0);
    }
    public void Update() { }
}
public partial class NewMovement : MonoSingleton<NewMovement> 
{
    public void CheckLanding() { }
    public void Dodge() { }
    public void FixedUpdate() { }
    public void GetHurt(int damage, bool invincible, float scoreLossMultiplier = 1f, bool explosion = false, bool instablack = false, float hardDamageMultiplier = 0.35f, bool ignoreInvincibility = false)
    {
        if (dead) return;
        // Only hp and dead change in this stub, and every other argument is ignored, whereas the
        // game's own GetHurt also handles invincibility and hard damage; damage above the
        // remaining hp stops at 0, so hp 30 and damage 50 give hp 0 and dead true.
        hp = Math.Max(0, hp - damage);
        dead = hp == 0;
    }
    public void Jump() { }
    public void LandingImpact() { }
    public void Respawn() { }
    public void Start() { }
    public void StartSlide() { }
    public void TryStartSlam() { }
    public void Update() { }
}
public partial class EnemyIdentifier : MonoBehaviour 
{
    /// <summary>
    /// Only multiplier reaches SimpleDamage in this stub, and the target, force, hit point, crit
    /// multiplier and source weapon are ignored, whereas the game's own DeliverDamage also uses the
    /// hit target and the crit multiplier.
    /// </summary>
    public void DeliverDamage(GameObject target, Vector3 force, Vector3 hitPoint, float multiplier, bool tryForExplode, float critMultiplier = 0f, GameObject sourceWeapon = null, bool ignoreTotalDamageTakenMultiplier = false, bool fromExplosion = false) { if (!dead) SimpleDamage(multiplier); }
    public void ProcessDeath(bool fromExplosion = false) { }
    public void Death(bool fromExplosion) { }
}
public partial class ZombieProjectiles : MonoBehaviour 
{
    public void CancelAttack() { }
    public void OnGoLimp() { }
    /// <summary>Fires the enemy's projectile from its shoot point, as the game does.</summary>
    public void ShootProjectile()
    {
        if (projectile == null) return;
        Transform from = shootPos != null ? shootPos : transform;
        currentProjectile = Instantiate(projectile, from.position, from.rotation);
    }
    public void Swing() { }
    public void SwingEnd() { }
    public void ThrowProjectile() { }
    public void Update() { }
}
public partial class Turret : MonoBehaviour { }
public partial class ShopZone : MonoBehaviour 
{
    public void TurnOn() { }
}
public partial class CameraController : MonoSingleton<CameraController> 
{
    public void ApplyRotations() { }
    public void Start() { }
}
public partial class CoinTracker : MonoSingleton<CoinTracker> { }
public partial class DefaultReferenceManager : MonoSingleton<DefaultReferenceManager> { }
public partial class DelayedActivationManager : MonoSingleton<DelayedActivationManager> { }
public partial class EndlessGrid : MonoSingleton<EndlessGrid> { }
public partial class EnemyTracker : MonoSingleton<EnemyTracker> { }
public partial class FireObjectPool : MonoSingleton<FireObjectPool> { }
public partial class HookArm : MonoSingleton<HookArm> 
{
    public void FixedUpdate() { }
    public void Update() { }
}
public partial class HudMessageReceiver : MonoSingleton<HudMessageReceiver> { }
public partial class InputManager : MonoSingleton<InputManager> { }
public partial class OptionsManager : MonoSingleton<OptionsManager> { }
public partial class PlatformerMovement : MonoSingleton<PlatformerMovement> { }
public partial class PlayerTracker : MonoSingleton<PlayerTracker> { }
public partial class PostProcessV2_Handler : MonoSingleton<PostProcessV2_Handler> 
{
    public void RenderLimboSkyboxes() { }
    public void RenderSkyboxes() { }
    public void RenderSpaceSky() { }
}
public partial class StainVoxelManager : MonoSingleton<StainVoxelManager> { }
public partial class StyleHUD : MonoSingleton<StyleHUD> 
{
    public void Start() { }
}
public partial class TimeController : MonoSingleton<TimeController> { }
public partial class WeaponCharges : MonoSingleton<WeaponCharges> 
{
    public void Update() { }
}
public partial class WeaponHUD : MonoSingleton<WeaponHUD> 
{
    /// <summary>Shows the icon on the HUD's image.</summary>
    public void UpdateImage(Sprite icon, Sprite glowIcon, int variation) { var image = GetComponent<UnityEngine.UI.Image>(); if (image != null) image.sprite = icon; }
}
public partial class SceneHelper : MonoSingleton<SceneHelper> 
{
    public static string CurrentScene = "";
    /// <summary>
    /// Only records the name in CurrentScene and loads no scene, unlike the game's SceneHelper,
    /// which loads the named scene.
    /// </summary>
    public static void LoadScene(string sceneName, bool noBlocker = false) { CurrentScene = sceneName; }
    public static void LoadSceneAsync(string sceneName, bool noSplash = false) { CurrentScene = sceneName; }
    public void OnSceneLoaded() { }
}
public partial class PrefsManager : MonoSingleton<PrefsManager> 
{
    public void Initialize() { }
}
public partial class StatsManager : MonoSingleton<StatsManager> 
{
    public void Awake() { }
    public void GetCheckPoint() { }
    public void Restart() { }
}
public partial class GameStateManager : MonoSingleton<GameStateManager> { }
public partial class Bloodsplatter : MonoBehaviour 
{
    public void Collide(Collider other) { }
}
public partial class CameraFrustumTargeter : MonoBehaviour 
{
    public void LateUpdate() { }
    public void Update() { }
}
public partial class Coin : MonoBehaviour 
{
    public void DelayedReflectRevolver(GameObject beam) { }
    public void GetDeleted() { }
    public void Punchflection() { }
    public void ReflectRevolver() { }
    public void Start() { }
}
public partial class DifficultySelectButton : MonoBehaviour 
{
    public void SetDifficulty() { }
    public void Start() { }
}
public partial class DifficultyTitle : MonoBehaviour 
{
    public void Check() { }
}
public partial class Drone : MonoBehaviour 
{
    public bool CanBeHooked() => true;
    public void Death() { }
    public void Explode() { }
}
/// <summary>Fires the shotgun's bullet from its shoot point, as the game does.</summary>
public partial class EnemyShotgun : MonoBehaviour 
{
    public void Fire() { if (bullet != null) Instantiate(bullet, shootPoint != null ? shootPoint.position : transform.position, transform.rotation); }
}
public partial class Explosion : MonoBehaviour 
{
    public void Start() { }
}
public partial class FinalCyberRank : MonoBehaviour 
{
    public void GameOver() { }
}
public partial class FinalRank : MonoBehaviour 
{
    public void SetInfo() { }
}
public partial class Gabriel : MonoBehaviour 
{
    public void ChooseAttack() { }
    public void ThrowWeapon(GameObject projectile) { }
}
public partial class GabrielSecond : MonoBehaviour 
{
    public void ChooseAttack() { }
}
public partial class Gutterman : MonoBehaviour 
{
    public void Death() { }
    public void FallOver() { }
    public void Start() { }
}
public partial class HudController : MonoBehaviour 
{
    public void UpdateFistIcon(int current) { }
}
public partial class LayerSelect : MonoBehaviour 
{
    public void CheckScore() { }
    public void Setup() { }
}
public partial class LevelSelectPanel : MonoBehaviour 
{
    /// <summary>Set by Setup, as the game does: a level past the saved progress is locked.</summary>
    public bool locked;
    public void CheckScore() { }
    public void Setup() { locked = levelNumber > GameProgressSaver.GetProgress(0); }
}
public partial class Magnet : MonoBehaviour { }
public partial class MaliciousFace : MonoBehaviour 
{
    public void BeamChargeUpdate() { }
    public void BeamFire() { }
    public void ChargeBeam() { }
    public void OnParry() { }
    public void ShootProj(ULTRAKILL.Enemy.TargetData target) { }
    public void Start() { }
    public void Die(bool fromExplosion) { }
}
public partial class Mannequin : MonoBehaviour 
{
    public void ShootProjectile() { }
}
public partial class MenuActSelect : MonoBehaviour 
{
    public void OnEnable() { }
}
public partial class Mindflayer : MonoBehaviour 
{
    public void DamageEnd() { }
    public void MeleeAttack() { }
    public void ShootProjectiles() { }
    public void StartBeam() { }
    public void StopBeam() { }
}
public partial class MinosPrime : MonoBehaviour 
{
    public void DamageStart() { }
    public void DropAttackActivate() { }
    public void SnakeSwingStart() { }
    public void Teleport(Vector3 teleportTarget) { }
}
public partial class Nail : MonoBehaviour 
{
    public void Awake() { }
}
public partial class Nailgun : MonoBehaviour 
{
    public void Update() { }
}
public partial class Projectile : MonoBehaviour 
{
    public void Awake() { }
    public void Collided(Collider other) { }
    public void Start() { }
}
public partial class Punch : MonoBehaviour 
{
    public void ActiveFrame(bool firstFrame) { }
    public void ParryProjectile(Projectile proj) { }
    public void PunchStart() { }
    public void PunchSuccess(Vector3 point, Transform target) { }
    /// <summary>
    /// Always false in this stub, so nothing is ever parried through it, unlike the game's method,
    /// which tries to parry the projectile at the target.
    /// </summary>
    public bool TryParryProjectile(Transform target, bool canProjectileBoost = false) => false;
    public void Parry(bool hook = false, EnemyIdentifier eid = null, string customParryText = "") { }
}
/// <summary>Fires a railcannon beam on the frame Fire1 is performed.</summary>
public partial class Railcannon : MonoBehaviour 
{
    public void OnDisable() { }
    private void Update()
    {
        InputManager im = MonoSingleton<InputManager>.Instance;
        if (im == null || !im.InputSource.Fire1.WasPerformedThisFrame) return;
        var beam = new GameObject("Railcannon Beam").AddComponent<RevolverBeam>();
        beam.transform.position = transform.position;
        beam.beamType = BeamType.Railcannon;
        beam.damage = 8f;
        beam.sourceWeapon = gameObject;
        beam.Shoot();
    }
}
public partial class Revolver : MonoBehaviour 
{
    public void Shoot(int shotType) { }
    public void ThrowCoin() { }
    public void Update() { }
}
public partial class RevolverBeam : MonoBehaviour 
{
    public void ExecuteHits(PhysicsCastResult currentHit) { }
    public void HitSomething(PhysicsCastResult hit) { }
    public void PiercingShotCheck() { }
    public void PiercingShotOrder(ref PhysicsCastResult[] allHits, PhysicsCastResult rayHit) { }
    public void RicochetAimAssist(GameObject beam, bool aimAtHead) { }
    public void Shoot() { }
    public void Start() { }
}
public partial class RocketLauncher : MonoBehaviour 
{
    public void Shoot() { }
    public void ShootCannonball() { }
}
public partial class Shotgun : MonoBehaviour 
{
    public void Update() { }
}
public partial class ShotgunHammer : MonoBehaviour 
{
    public void DeliverDamage() { }
    public void Impact() { }
    public void Update() { }
}
public partial class SisyphusPrime : MonoBehaviour 
{
    public void ClapStart() { }
    public void ExplodeAttack() { }
    public void PickAnyAttack() { }
    public void Teleport(Vector3 teleportTarget, Vector3 startPos) { }
}
public partial class SpiderBody : MonoBehaviour 
{
    public void BeamChargeUpdate() { }
    public void BeamFire() { }
    public void ChargeBeam() { }
    public void Die() { }
    public void GetHurt() { }
    public void ShootProj() { }
    public void Start() { }
}
public partial class StatueBoss : MonoBehaviour 
{
    public void Dash() { }
    public void StopAction() { }
    public void StopDash() { }
    public void Tackle() { }
    public void Throw() { }
}
public partial class Streetcleaner : MonoBehaviour 
{
    public void CanisterExplosion() { }
    public void OnGoLimp() { }
}
public partial class SwordsMachine : MonoBehaviour 
{
    public void CancelShotgunShot() { }
    public void Enrage() { }
    public void SetSpeed() { }
    public void ShootGun() { }
    public void StopAction() { }
    public void UnEnrage() { }
}
public partial class V2 : MonoBehaviour 
{
    public void Slide() { }
    public void Start() { }
}
public partial class Vacuum : MonoBehaviour { }
public partial class VirtueInsignia : MonoBehaviour 
{
    public void Explode() { }
    public void OnTriggerEnter(Collider other) { }
    public void Start() { }
}
public partial class Washer : MonoBehaviour { }
public partial class WeaponIcon : MonoBehaviour 
{
    public void UpdateIcon() { }
}
public enum HookState { Ready, Throwing, Caught, Pulling }
public partial class EnemyTarget { }
public partial struct PhysicsCastResult { }
public static partial class GameProgressSaver 
{
    /// <summary>
    /// Always 0 in this stub, whereas the game reads the saved progress for that difficulty; so
    /// LevelSelectPanel.Setup here locks every level whose number is above 0.
    /// </summary>
    public static int GetProgress(int difficulty) => 0;
}
namespace ULTRAKILL.Enemy
{
    public partial struct TargetData { }
    public partial class Vision { }
    public partial class VisionQuery { }
}
/// <summary>The game's wrapper around an input action: the value and this frame's press state.</summary>
public partial class InputActionState
{
    public InputAction Action;
    public object Value;
    public bool IsPressed { get; set; }
    public bool WasPerformedThisFrame { get; set; }
    public T ReadValue<T>() where T : struct => Value is T v ? v : default;
}
