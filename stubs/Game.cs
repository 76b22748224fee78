// Stand-in for the game's own types that the plug-in reaches (the first-person shooter's assembly):
// fields and methods with the names and signatures the plug-in uses, private ones included where
// it reaches them by name. Plain data and simple behaviour, enough for the plug-in's code to run.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>The game's singleton base: Instance is the live component of type T, set in Awake.</summary>
public class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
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

public class GunControl : MonoSingleton<GunControl> 
{
    public void Start() { }
    public void SwitchWeapon() { }
    public void Update() { }
}
public class GunSetter : MonoSingleton<GunSetter> 
{
    public void ResetWeapons() { }
}
public class FistControl : MonoSingleton<FistControl> 
{
    public void ArmChange(int orderNum) { }
    public void CheckFist(string name) { }
    public void ForceArm(int varNum) { }
    public void ResetFists() { }
    public void ScrollArm() { }
    public void Start() { }
    public void Update() { }
}
public class NewMovement : MonoSingleton<NewMovement> 
{
    public void CheckLanding() { }
    public void Dodge() { }
    public void FixedUpdate() { }
    public void GetHealth(int health) { }
    public void GetHurt(int damage, bool invincible, float scoreLossMultiplier = 1f, bool explosion = false, bool instablack = false, float hardDamageMultiplier = 0.35f, bool ignoreInvincibility = false) { }
    public void Jump() { }
    public void LandingImpact() { }
    public void Respawn() { }
    public void Start() { }
    public void StartSlide() { }
    public void TryStartSlam() { }
    public void Update() { }
}
public class EnemyIdentifier : MonoBehaviour 
{
    public void DeliverDamage(GameObject target, Vector3 force, Vector3 hitPoint, float multiplier, bool tryForExplode, float critMultiplier = 0f, GameObject sourceWeapon = null, bool ignoreTotalDamageTakenMultiplier = false, bool fromExplosion = false) { }
    public void ProcessDeath(bool fromExplosion = false) { }
    public void Death(bool fromExplosion) { }
}
public class ZombieProjectiles : MonoBehaviour 
{
    public void CancelAttack() { }
    public void OnGoLimp() { }
    public void ShootProjectile() { }
    public void Swing() { }
    public void SwingEnd() { }
    public void ThrowProjectile() { }
    public void Update() { }
}
public class Turret : MonoBehaviour { }
public class ShopZone : MonoBehaviour 
{
    public void TurnOn() { }
}
public class CameraController : MonoSingleton<CameraController> 
{
    public void ApplyRotations() { }
    public void Start() { }
}
public class CoinTracker : MonoSingleton<CoinTracker> { }
public class DefaultReferenceManager : MonoSingleton<DefaultReferenceManager> { }
public class DelayedActivationManager : MonoSingleton<DelayedActivationManager> { }
public class EndlessGrid : MonoSingleton<EndlessGrid> { }
public class EnemyTracker : MonoSingleton<EnemyTracker> { }
public class FireObjectPool : MonoSingleton<FireObjectPool> { }
public class HookArm : MonoSingleton<HookArm> 
{
    public void FixedUpdate() { }
    public void Update() { }
}
public class HudMessageReceiver : MonoSingleton<HudMessageReceiver> { }
public class InputManager : MonoSingleton<InputManager> { }
public class OptionsManager : MonoSingleton<OptionsManager> { }
public class PlatformerMovement : MonoSingleton<PlatformerMovement> { }
public class PlayerTracker : MonoSingleton<PlayerTracker> { }
public class PostProcessV2_Handler : MonoSingleton<PostProcessV2_Handler> 
{
    public void RenderLimboSkyboxes() { }
    public void RenderSkyboxes() { }
    public void RenderSpaceSky() { }
}
public class StainVoxelManager : MonoSingleton<StainVoxelManager> { }
public class StyleHUD : MonoSingleton<StyleHUD> 
{
    public void Start() { }
}
public class TimeController : MonoSingleton<TimeController> { }
public class WeaponCharges : MonoSingleton<WeaponCharges> 
{
    public void Update() { }
}
public class WeaponHUD : MonoSingleton<WeaponHUD> 
{
    public void UpdateImage(Sprite icon, Sprite glowIcon, int variation) { }
}
public class SceneHelper : MonoSingleton<SceneHelper> 
{
    public static string CurrentScene = "";
    public static void LoadScene(string sceneName, bool noBlocker = false) { CurrentScene = sceneName; }
    public static void LoadSceneAsync(string sceneName, bool noSplash = false) { CurrentScene = sceneName; }
    public void OnSceneLoaded() { }
}
public class PrefsManager : MonoSingleton<PrefsManager> 
{
    public void Initialize() { }
}
public class StatsManager : MonoSingleton<StatsManager> 
{
    public void Awake() { }
    public void GetCheckPoint() { }
    public void Restart() { }
}
public class GameStateManager : MonoSingleton<GameStateManager> { }
public class Bloodsplatter : MonoBehaviour 
{
    public void Collide(Collider other) { }
}
public class CameraFrustumTargeter : MonoBehaviour 
{
    public void LateUpdate() { }
    public void Update() { }
}
public class Coin : MonoBehaviour 
{
    public void DelayedReflectRevolver(GameObject beam) { }
    public void GetDeleted() { }
    public void Punchflection() { }
    public void ReflectRevolver() { }
    public void Start() { }
}
public class DifficultySelectButton : MonoBehaviour 
{
    public void SetDifficulty() { }
    public void Start() { }
}
public class DifficultyTitle : MonoBehaviour 
{
    public void Check() { }
}
public class Drone : MonoBehaviour 
{
    public bool CanBeHooked() => true;
    public void Death() { }
    public void Explode() { }
}
public class EnemyShotgun : MonoBehaviour 
{
    public void Fire() { }
}
public class Explosion : MonoBehaviour 
{
    public void Start() { }
}
public class FinalCyberRank : MonoBehaviour 
{
    public void GameOver() { }
}
public class FinalRank : MonoBehaviour 
{
    public void SetInfo() { }
}
public class Gabriel : MonoBehaviour 
{
    public void ChooseAttack() { }
    public void ThrowWeapon(GameObject projectile) { }
}
public class GabrielSecond : MonoBehaviour 
{
    public void ChooseAttack() { }
}
public class Gutterman : MonoBehaviour 
{
    public void Death() { }
    public void FallOver() { }
    public void Start() { }
}
public class HudController : MonoBehaviour 
{
    public void UpdateFistIcon(int current) { }
}
public class LayerSelect : MonoBehaviour 
{
    public void CheckScore() { }
    public void Setup() { }
}
public class LevelSelectPanel : MonoBehaviour 
{
    public void CheckScore() { }
    public void Setup() { }
}
public class Magnet : MonoBehaviour { }
public class MaliciousFace : MonoBehaviour 
{
    public void BeamChargeUpdate() { }
    public void BeamFire() { }
    public void ChargeBeam() { }
    public void OnParry() { }
    public void ShootProj() { }
    public void Start() { }
    public void Die(bool fromExplosion) { }
}
public class Mannequin : MonoBehaviour 
{
    public void ShootProjectile() { }
}
public class MenuActSelect : MonoBehaviour 
{
    public void OnEnable() { }
}
public class Mindflayer : MonoBehaviour 
{
    public void DamageEnd() { }
    public void MeleeAttack() { }
    public void ShootProjectiles() { }
    public void StartBeam() { }
    public void StopBeam() { }
}
public class MinosPrime : MonoBehaviour 
{
    public void DamageStart() { }
    public void DropAttackActivate() { }
    public void SnakeSwingStart() { }
    public void Teleport(Vector3 teleportTarget) { }
}
public class Nail : MonoBehaviour 
{
    public void Awake() { }
}
public class Nailgun : MonoBehaviour 
{
    public void Update() { }
}
public class Projectile : MonoBehaviour 
{
    public void Awake() { }
    public void Collided(Collider other) { }
    public void Start() { }
}
public class Punch : MonoBehaviour 
{
    public void ActiveFrame(bool firstFrame) { }
    public void Parry() { }
    public void ParryProjectile(Projectile proj) { }
    public void PunchStart() { }
    public void PunchSuccess(Vector3 point, Transform target) { }
    public bool TryParryProjectile(Transform target, bool canProjectileBoost = false) => false;
    public void Parry(bool hook = false, EnemyIdentifier eid = null, string customParryText = "") { }
}
public class Railcannon : MonoBehaviour 
{
    public void OnDisable() { }
    private void Update() { }
}
public class Revolver : MonoBehaviour 
{
    public void Shoot(int shotType) { }
    public void ThrowCoin() { }
    public void Update() { }
}
public class RevolverBeam : MonoBehaviour 
{
    public void ExecuteHits(PhysicsCastResult currentHit) { }
    public void HitSomething(PhysicsCastResult hit) { }
    public void PiercingShotCheck() { }
    public void PiercingShotOrder(ref PhysicsCastResult[] allHits, PhysicsCastResult rayHit) { }
    public void RicochetAimAssist(GameObject beam, bool aimAtHead) { }
    public void Shoot() { }
    public void Start() { }
}
public class RocketLauncher : MonoBehaviour 
{
    public void Shoot() { }
    public void ShootCannonball() { }
}
public class Shotgun : MonoBehaviour 
{
    public void Update() { }
}
public class ShotgunHammer : MonoBehaviour 
{
    public void DeliverDamage() { }
    public void Impact() { }
    public void Update() { }
}
public class SisyphusPrime : MonoBehaviour 
{
    public void ClapStart() { }
    public void ExplodeAttack() { }
    public void PickAnyAttack() { }
    public void Teleport(Vector3 teleportTarget, Vector3 startPos) { }
}
public class SpiderBody : MonoBehaviour 
{
    public void BeamChargeUpdate() { }
    public void BeamFire() { }
    public void ChargeBeam() { }
    public void Die() { }
    public void GetHurt() { }
    public void ShootProj() { }
    public void Start() { }
}
public class StatueBoss : MonoBehaviour 
{
    public void Dash() { }
    public void StopAction() { }
    public void StopDash() { }
    public void Tackle() { }
    public void Throw() { }
}
public class Streetcleaner : MonoBehaviour 
{
    public void CanisterExplosion() { }
    public void OnGoLimp() { }
}
public class SwordsMachine : MonoBehaviour 
{
    public void CancelShotgunShot() { }
    public void Enrage() { }
    public void SetSpeed() { }
    public void ShootGun() { }
    public void StopAction() { }
    public void UnEnrage() { }
}
public class V2 : MonoBehaviour 
{
    public void Slide() { }
    public void Start() { }
}
public class Vacuum : MonoBehaviour { }
public class VirtueInsignia : MonoBehaviour 
{
    public void Explode() { }
    public void OnTriggerEnter(Collider other) { }
    public void Start() { }
}
public class Washer : MonoBehaviour { }
public class WeaponIcon : MonoBehaviour 
{
    public void UpdateIcon() { }
}
public enum HookState { Ready, Throwing, Caught, Pulling }
public class EnemyTarget { }
public class Vision { }
public class VisionQuery { }
public struct PhysicsCastResult { }
public static class GameProgressSaver 
{
    public static int GetProgress(int difficulty) => 0;
}
namespace ULTRAKILL.Enemy
{
    public struct TargetData { }
}
/// <summary>The game's wrapper around an input action: the value and this frame's press state.</summary>
public class InputActionState
{
    public InputAction Action;
    public object Value;
    public bool IsPressed;
    public bool WasPerformedThisFrame;
    public T ReadValue<T>() where T : struct => Value is T v ? v : default;
}
