// Stand-in for the game's own types (continued): the fields, references and small behaviours of the
// game's components that the plug-in reads and writes, and the game's helper types. Plain data; the
// few methods do the obvious bookkeeping (money, health, charges) so the plug-in's code can run.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

/// <summary>
/// Declares the game's enums and partial classes as public fields with default values. The few
/// methods here only change those fields (money, health, charges, enemy lists) or pass calls on to
/// Unity, and the static helpers are built on Unity's raycast and addressable loading.
/// </summary>
public enum EnemyType
{
    Cerberus, Drone, Hideous_Mass, Mindflayer, Streetcleaner, Swordsmachine, V2, Virtue, MaliciousFace, Stray,
    Schism, Soldier, Stalker, Gabriel, GabrielSecond, Gutterman, Guttertank, Mannequin, MinosPrime,
    SisyphusPrime, V2Second
}
public enum FistType { Standard, Heavy }
public enum AffectedSubjects { All, PlayerOnly, EnemiesOnly }
public enum PlayerType { FPS, Platformer }
public enum BeamType { Revolver, Railcannon, MaliciousFace, Enemy }
public enum WeaponVariant { BlueVariant, GreenVariant, RedVariant, GoldVariant }
/// <summary>The game's named layer masks; flags, so they combine.</summary>
[Flags]
public enum LMD { Environment = 1, Enemies = 2, EnemiesAndEnvironment = 3, ShotMask = 4 }
public static class LayerMaskDefaults
{
    public static LayerMask Get(LMD lmd)
    {
        int mask = 0;
        if ((lmd & LMD.Environment) != 0) mask |= (1 << 8) | (1 << 24);
        if ((lmd & LMD.Enemies) != 0) mask |= (1 << 10) | (1 << 11);
        if ((lmd & LMD.ShotMask) != 0) mask |= (1 << 8) | (1 << 10) | (1 << 11) | (1 << 24);
        return mask;
    }
    public static bool IsMatchingLayer(int layer, LMD lmd) => (Get(lmd) & (1 << layer)) != 0;
}

public partial class GunControl
{
    public List<List<GameObject>> slots = new List<List<GameObject>>();
    public List<GameObject> slot1 = new List<GameObject>(), slot2 = new List<GameObject>(), slot3 = new List<GameObject>(),
        slot4 = new List<GameObject>(), slot5 = new List<GameObject>(), slot6 = new List<GameObject>();
    public List<GameObject> allWeapons = new List<GameObject>();
    public Dictionary<GameObject, int> slotDict = new Dictionary<GameObject, int>();
    public GameObject currentWeapon;
    public int currentSlotIndex, currentVariationIndex;
    public bool noWeapons = true, activated = true;
    public void ForceWeapon(GameObject weapon, bool setActive = true)
    {
        if (currentWeapon != null && currentWeapon != weapon) currentWeapon.SetActive(false);
        currentWeapon = weapon;
        if (setActive && weapon != null) weapon.SetActive(true);
    }
    public void UpdateWeaponList(bool firstTime = false)
    {
        slots = new List<List<GameObject>> { slot1, slot2, slot3, slot4, slot5, slot6 };
        allWeapons.Clear();
        foreach (var slot in slots) allWeapons.AddRange(slot);
        noWeapons = allWeapons.Count == 0;
    }
    public void YesWeapon() { noWeapons = false; }
}
public partial class GunSetter
{
    public AssetReference[] revolverRicochet, revolverTwirl, shotgunGrenade, nailMagnet;
}
public partial class FistControl
{
    public bool activated = true;
    public float fistCooldown;
    public Color fistIconColor = Color.white;
    public GameObject[] fistPanels = new GameObject[0];
    public GameObject currentArmObject;
    public Punch currentPunch;
    public AssetReference blueArm, redArm;
    public void UpdateFistIcon() { }
    public void YesFist() { activated = true; }
}
public partial class NewMovement
{
    public int hp = 100;
    public float antiHp, boostCharge = 300f, walkSpeed = 750f, hurtInvincibility, modForcedFrictionMultip = 1f;
    public bool dead, activated = true, boost, falling, sliding, levelOver;
    public Rigidbody rb;
    public CameraController cc;
    public GroundCheck gc;
    public Collider playerCollider;
    public ParticleSystem oilSlideEffect;
    public UIFlash hpFlash;
    public Grenade ridingRocket;
    public GroundCheck slopeCheck;
    public void GetHealth(int health, bool silent = false, bool fromExplosion = false, bool bloodsplatter = true) { if (!dead) hp = Math.Min(100, hp + health); }
    public void FakeHurt(bool silent = false) { }
    public void FullStamina() { boostCharge = 300f; }
    public void LaunchFromPoint(Vector3 position, float strength, float maxDistance = 1f) { }
}
public class UIFlash : MonoBehaviour { public void Flash(float amount) { } }
public partial class EnemyIdentifier
{
    public EnemyType enemyType;
    public float health = 10f, radianceTier = 1f, totalDamageModifier = 1f, totalSpeedModifier = 1f;
    public bool dead, bigEnemy, isBoss, unbounceable, blessed, speedBuff, damageBuff, healthBuff, dontCountAsKills, harpooned, hookIgnore;
    public string hitter = "";
    public GameObject weakPoint;
    public EnemyTarget target;
    public void BuffAll() { speedBuff = damageBuff = healthBuff = true; }
    public void InstaKill() { health = 0f; dead = true; }
    public void SimpleDamage(float amount) { health -= amount; if (health <= 0f) dead = true; }
}
public partial class CameraController
{
    public Camera cam;
    public bool activated = true;
    public float tiltRotationZ;
    public void CameraShake(float amount) { }
    public Vector3 GetDefaultPos() => transform.position;
}
public partial class CameraFrustumTargeter
{
    public bool IsAutoAimed { get; set; }
    public Collider CurrentTarget { get; set; }
}
public partial class Coin
{
    public Rigidbody rb;
    public bool shot, shotByEnemy, doubled;
    public float power = 1f;
    public GameObject sourceWeapon, coinHitSound, flash;
    public void DelayedPunchflection() { }
    public void UntrackCoin() { CoinTracker.Instance?.revolverCoinsList.Remove(this); }
}
public partial class CoinTracker { public List<Coin> revolverCoinsList = new List<Coin>(); }
public partial class DefaultReferenceManager
{
    public GameObject explosion, superExplosion, projectile, unparryableFlash, cerberus, gabriel, maliciousFace, minotaur,
        streetcleaner, swordsmachine, virtue;
    public Material blankMaterial;
}
public partial class DelayedActivationManager
{
    public void Add(GameObject target, float delay) { if (target != null) target.SetActive(true); }
}
public partial class DifficultySelectButton { public int difficulty; }
public partial class DifficultyTitle { public bool lines; }
public partial class Drone
{
    public bool crashing, fleshDrone;
    public AssetReference projectile;
    public void Dodge(Vector3 direction) { transform.position += direction * Time.fixedDeltaTime; }
    public void DodgeLaugh() { }
}
public partial class EnemyShotgun
{
    public GameObject bullet;
    public AudioClip shootSound;
    public Transform shootPoint;
}
public partial class EnemyTarget
{
    public Transform targetTransform;
    public bool isPlayer;
    public EnemyIdentifier enemyIdentifier;
    public EnemyTarget(Transform target)
    {
        targetTransform = target;
        enemyIdentifier = target != null ? target.GetComponent<EnemyIdentifier>() : null;
        isPlayer = enemyIdentifier == null;
    }
    public bool isValid => targetTransform != null;
    public Vector3 position => targetTransform != null ? targetTransform.position : Vector3.zero;
    public GameObject GameObject => targetTransform != null ? targetTransform.gameObject : null;
    public EnemyIdentifier EID => enemyIdentifier;
    public ULTRAKILL.Enemy.TargetHandle handle => new ULTRAKILL.Enemy.TargetHandle { target = this };
}
public partial class EnemyTracker
{
    public List<EnemyIdentifier> enemies = new List<EnemyIdentifier>();
    public List<EnemyIdentifier> GetCurrentEnemies() { enemies.RemoveAll(e => e == null || e.dead); return enemies; }
    public void RemoveEnemy(EnemyIdentifier eid) => enemies.Remove(eid);
}
public partial class Explosion
{
    public AffectedSubjects canHit;
    public int damage, playerDamageOverride = -1;
    public bool electric, enemy, friendlyFire, unblockable;
    public float enemyDamageMultiplier = 1f, maxSize = 1f, speed = 1f;
    public GameObject explosionChunk, sourceWeapon;
    public string hitterWeapon;
}
public partial class FinalCyberRank { public int totalPoints; }
public partial class FinalRank { public int totalPoints; }
public partial class FireObjectPool
{
    private readonly Stack<GameObject> _pool = new Stack<GameObject>();
    public GameObject GetFire(bool isSimple) { var fire = _pool.Count > 0 ? _pool.Pop() : new GameObject("Fire"); fire.SetActive(true); return fire; }
    public void ReturnFire(GameObject fire, bool isSimple) { fire.SetActive(false); _pool.Push(fire); }
}
public static partial class GameProgressSaver
{
    private static int _money;
    public static int GetMoney() => _money;
    public static void AddMoney(int amount) { _money += amount; }
}
public partial class GameStateManager { public bool PlayerInputLocked; }
public partial class HookArm
{
    public bool beingPulled;
    public Transform hook;
    public HookState state;
    public void StopThrow(float animationSpeed = 0f, bool sparks = false) { state = HookState.Ready; beingPulled = false; }
}
public partial class HudController
{
    public GameObject armIcon;
    public Image fistBackground, fistFill;
    public Sprite[] fistIcons;
}
public partial class HudMessageReceiver
{
    public string lastMessage;
    public void SendHudMessage(string newmessage, string newinput = "", string newmessage2 = "", int delay = 0, bool silent = false, bool dontRemoveOld = false, bool hideAfter = true)
    { lastMessage = newmessage; Debug.Log("[HUD] " + newmessage); }
}
public partial class InputManager
{
    public PlayerInput InputSource = new PlayerInput();
    public Dictionary<string, KeyCode> Inputs = new Dictionary<string, KeyCode>();
}
/// <summary>The game's player input: the actions it reads each frame.</summary>
public class PlayerInput
{
    public InputActionState Fire1 = new InputActionState(), Fire2 = new InputActionState(), Move = new InputActionState(), Look = new InputActionState(),
        Jump = new InputActionState(), Slide = new InputActionState(), Punch = new InputActionState(), NextVariation = new InputActionState();
    public InputActions Actions = new InputActions();
}
public class InputActions
{
    public FistActions Fist = new FistActions();
    public class FistActions { public InputActionButton Punch = new InputActionButton(), PunchFeedbacker = new InputActionButton(), PunchKnuckleblaster = new InputActionButton(); }
}
public class InputActionButton
{
    public bool Pressed, PerformedThisFrame;
    public bool IsPressed() => Pressed;
    public bool WasPerformedThisFrame() => PerformedThisFrame;
}
public partial class LayerSelect
{
    public int layerNumber;
    public TMPro.TMP_Text rankText;
}
public partial class LevelSelectPanel
{
    public bool forceOff;
    public int levelNumber;
    public Sprite lockedSprite;
}
public partial class Magnet { public EnemyIdentifier onEnemy; }
public partial class MaliciousFace
{
    public bool isEnraged;
    public Transform mouth;
    public GameObject spiderBeam;
    public SpiderBody spider;
    public void Enrage() { isEnraged = true; }
    public void UnEnrage() { isEnraged = false; }
}
public partial class SpiderBody
{
    public bool isEnraged;
    public float health = 100f, originalHealth = 100f;
    public Transform mouth;
    public GameObject spiderBeam;
    public void Enrage() { isEnraged = true; }
    public void UnEnrage() { isEnraged = false; }
}
public partial class Mannequin
{
    public Projectile projectile;
    public EnemyTarget shootTarget;
}
public partial class MenuActSelect
{
    public bool forceOff, primeLevels;
    public int requiredLevels;
}
public partial class Mindflayer
{
    public GameObject homingProjectile;
    public void SwingStart() { }
}
public partial class Nail { public bool sawblade, enemy, hit; }
public partial class Nailgun { public int variation; public bool altVersion; }
public partial class OptionsManager { public bool paused, frozen; }
public partial class PlatformerMovement
{
    public void Burn(bool ignoreInvincibility = false) { }
    public void Explode(bool ignoreInvincibility = false) { }
}
public partial class PlayerTracker
{
    public PlayerType playerType;
    public Vector3 GetPlayerVelocity(bool trueVelocity = false) => NewMovement.Instance?.rb != null ? NewMovement.Instance.rb.velocity : Vector3.zero;
    public Transform GetTarget() => NewMovement.Instance != null ? NewMovement.Instance.transform : transform;
}
public partial class PrefsManager
{
    private readonly Dictionary<string, object> _prefs = new Dictionary<string, object>();
    public bool HasKey(string key) => _prefs.ContainsKey(key);
    public void DeleteKey(string key) => _prefs.Remove(key);
}
public partial class Projectile
{
    public bool bigExplosion, boosted, decorative, friendly, isTargetPlayer, parried, playerBullet, spreaded, unparryable;
    public float damage, speed, turnSpeed, enemyDamageMultiplier = 1f, turningSpeedMultiplier = 1f;
    public GameObject explosionEffect;
    public EnemyType safeEnemyType;
    public EnemyTarget target;
    public ULTRAKILL.Enemy.TargetHandle targetHandle;
}
public partial class Punch
{
    public bool alreadyHitCoin, hitSomething, parriedSomething;
    public Animator anim;
    public FistType type;
    public InputActionButton heldAction;
}
public partial class Railcannon
{
    public GameObject fullCharge;
    public Transform shootPoint;
    public int variation;
}
public partial class Revolver
{
    public GunControl gc;
    public int gunVariation;
    public bool altVersion;
    public float pierceCharge, pierceShotCharge;
    public GameObject revolverBeamSuper;
    public void InstaClick() { }
}
public partial class RevolverBeam
{
    public BeamType beamType;
    public int gunVariation, bodiesPierced, hitAmount = 1, maxHitsPerTarget, ricochetAmount;
    public float damage = 1f, addedDamage, coinDamageBonusMultiplier = 1f;
    public bool aimAssist, canHitProjectiles, hasBeenRicocheter, intentionalRicochet, noMuzzleflash, strongAlt;
    public Vector3 alternateStartPoint;
    public GameObject enemyHitSound, hitParticle, ricochetSound, sourceWeapon;
    public List<EnemyIdentifier> hitEids = new List<EnemyIdentifier>();
    public List<PhysicsCastResult> hitList = new List<PhysicsCastResult>();
    public string hitterOverride;
    public EnemyType ignoreEnemyType;
    public Transform previouslyHitTransform;
}
public partial class RocketLauncher
{
    public float rateOfFire = 1f;
    public void Clunk(float pitch) { }
}
public partial class SceneHelper
{
    public void CreateEnviroGibs(RaycastHit hit, int amount = 3, float sizeMultiplier = 1f) { }
    public static bool IsStaticEnvironment(Collider col) => col != null && col.gameObject.isStatic;
}
public partial class ShopZone { public Canvas tipOfTheDay; }
public partial class Shotgun { public int variation; }
public partial class ShotgunHammer { public int variation; }
public partial class StainVoxelManager { public Material gasStainMat; }
public partial class StatueBoss { public AssetReference orbProjectile, stompWave; }
public partial class Streetcleaner { public GameObject dodgeSound; }
public partial class StyleHUD
{
    public int rankIndex;
    public Dictionary<string, string> idNameDict = new Dictionary<string, string>();
    public void AddPoints(int points, string pointID, GameObject sourceWeapon = null, EnemyIdentifier eid = null, int count = -1, string prefix = "", string postfix = "") { }
    public void DescendRank() { if (rankIndex > 0) rankIndex--; }
    public void RegisterStyleItem(string id, string name) { idNameDict[id] = name; }
}
public partial class SwordsMachine { public bool isEnraged; }
public partial class TimeController
{
    public bool controlPitch = true;
    public float timeScaleModifier = 1f;
    public void HitStop(float length) { }
    public void ParryFlash() { }
    public void RestoreTime() { Time.timeScale = timeScaleModifier; }
    public void SetAllPitch(float pitch) { }
}
public partial class Turret
{
    public bool aiming, inAction, lodged;
    public void CancelAim(bool instant = false) { aiming = false; }
    public void Unlodge() { lodged = false; }
}
public partial class V2 { public bool secondEncounter; }
public partial class VirtueInsignia
{
    public int charges = 1, damage = 30;
    public float explosionLength = 1f, windUpSpeedMultiplier = 1f;
    public bool hadParent, noTracking, predictive;
    public GameObject explosion;
    public Drone parentDrone;
    public Transform otherParent;
    public EnemyTarget target;
}
public partial class Washer
{
    public CorrectCameraView correctCameraView;
    public ParticleSystem part;
}
public partial class WeaponCharges
{
    public List<Magnet> magnets = new List<Magnet>();
    public float naiAmmo = 100f, naiHeatsinks = 2f, naiSawHeatsinks = 1f, naiSaws = 10f, punchStamina = 2f, raicharge = 5f,
        rev1charge = 400f, rev2charge = 300f, shoSawCharge = 1f;
    public bool naiAmmoDontCharge;
}
public partial class WeaponIcon { public WeaponDescriptor weaponDescriptor; }
public partial class ZombieProjectiles
{
    public GameObject projectile, decProjectileSpawner;
    public Transform shootPos;
    public bool swinging;
}
public partial struct PhysicsCastResult
{
    public Collider collider;
    public Transform transform;
    public Vector3 point, normal;
    public float distance;
    public static PhysicsCastResult FromRaycastHit(RaycastHit hit) =>
        new PhysicsCastResult { collider = hit.collider, transform = hit.transform, point = hit.point, normal = hit.normal, distance = hit.distance };
}
public class WeaponDescriptor : ScriptableObject
{
    public string weaponName;
    public Sprite icon, glowIcon;
    public WeaponVariant variationColor;
}
public class GroundCheck : MonoBehaviour
{
    public bool onGround, heavyFall;
    public List<Collider> cols = new List<Collider>();
    public int forcedOff;
    public void StopForceOff() { forcedOff = 0; }
}
public class Grenade : MonoBehaviour { public GameObject superExplosion; }
public class CorrectCameraView : MonoBehaviour
{
    public bool canModifyTarget = true;
    public Transform targetObject;
}
public class Flammable : MonoBehaviour
{
    public bool playerOnly, burning;
    public void Burn(float time, bool noInstaDamage = false) { burning = true; }
}
public class ProjectileSpread : MonoBehaviour
{
    public bool dontSpawn;
    public int projectileAmount;
}
public class EnemyIdentifierIdentifier : MonoBehaviour { public EnemyIdentifier eid; }
public class Breakable : MonoBehaviour
{
    public bool precisionOnly, specialCaseOnly, weak, interrupt, broken;
    public void Break(float force = 0f) { broken = true; }
}
public class CoinCollector : MonoBehaviour { public GameObject coin; }
public class Harpoon : MonoBehaviour { }
public class Minotaur : MonoBehaviour { public GameObject toxicCloud; }
public class Enemy : MonoBehaviour
{
    public GameObject chest;
    public void DeliverDamage(GameObject target, Vector3 force, Vector3 hitPoint, float multiplier, bool tryForExplode, float critMultiplier = 0f, GameObject sourceWeapon = null, bool ignoreTotalDamageTakenMultiplier = false, bool fromExplosion = false)
        => GetComponent<EnemyIdentifier>()?.DeliverDamage(target, force, hitPoint, multiplier, tryForExplode, critMultiplier, sourceWeapon, ignoreTotalDamageTakenMultiplier, fromExplosion);
}
public class PhysicalShockwave : MonoBehaviour
{
    public int damage;
    public bool enemy;
    public EnemyType enemyType;
    public float maxSize = 1f, speed = 1f;
}
public class MoneyText : MonoBehaviour
{
    public static string DivideMoney(int money) => money.ToString("N0", System.Globalization.CultureInfo.InvariantCulture).Replace(",", ",");
    public void UpdateMoney() { }
}
public class GoreZone : MonoBehaviour
{
    public static GoreZone ResolveGoreZone(Transform tf) => tf != null ? tf.GetComponentInParent<GoreZone>() : null;
}
[Serializable]
public class GameProgressMoneyAndGear { public int money, arm3; }
public class WeaponIdentifier : MonoBehaviour { public float delay; }
public class ShopMother : MonoBehaviour { }
public class TimeBomb : MonoBehaviour
{
    public float timer;
    public bool dontExplode;
}
/// <summary>
/// In Unity, FixedJoint is a Joint that physically locks its Rigidbody to connectedBody. This stub
/// is a bare Component in the global namespace, and connectedBody is a plain field here, so
/// assigning it links nothing.
/// </summary>
public class FixedJoint : Component { public Rigidbody connectedBody; }
public struct PortalTraversalV2 { }
/// <summary>The game's portal-aware raycast; with no portals in the stand-in it is a plain raycast.</summary>
public static class PortalPhysicsV2
{
    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, ref PhysicsCastResult hitInfo, ref PortalTraversalV2[] portalTraversals, ref Vector3 endPoint, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
    {
        portalTraversals = new PortalTraversalV2[0];
        bool hit = Physics.Raycast(origin, direction, out RaycastHit h, maxDistance, layerMask, q);
        hitInfo = hit ? PhysicsCastResult.FromRaycastHit(h) : default;
        endPoint = hit ? h.point : origin + direction.normalized * maxDistance;
        return hit;
    }
}
/// <summary>The game's extensions: loading an addressable prefab, and tracked one-shot sounds.</summary>
public static class AddressableExtensions
{
    public static GameObject ToAsset(this AssetReference reference) =>
        UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>(reference.AssetGUID).WaitForCompletion();
}
public static class AudioSourceExtensions
{
    public static void PlayOneShot(this AudioSource source, AudioClip clip, bool tracked) => source.PlayOneShot(clip);
}
namespace ULTRAKILL.Enemy
{
    public class TargetHandle { public EnemyTarget target; }
    public struct TargetDataRef { public EnemyTarget target; }
    /// <summary>What an enemy or coin can see from its source point: here, the nearest live enemy.</summary>
    public partial class Vision
    {
        public Vector3 sourcePos;
        public void UpdateSourcePos(Vector3 pos) { sourcePos = pos; }
        public bool TrySee(VisionQuery query, ref TargetDataRef result)
        {
            EnemyIdentifier best = null;
            float bestDist = query != null ? query.maxDistance : float.MaxValue;
            foreach (EnemyIdentifier eid in EnemyTracker.Instance != null ? EnemyTracker.Instance.GetCurrentEnemies() : new List<EnemyIdentifier>())
            {
                float d = Vector3.Distance(sourcePos, eid.transform.position);
                if (d <= bestDist) { best = eid; bestDist = d; }
            }
            if (best == null) return false;
            result.target = new EnemyTarget(best.transform);
            return true;
        }
    }
    public partial class VisionQuery { public float maxDistance = float.MaxValue; }
    public partial struct TargetData { public EnemyTarget target; }
}
