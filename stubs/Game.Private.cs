// Private fields of the game's components that the plug-in reaches by name (AccessTools, Traverse).
using UnityEngine;
using UnityEngine.AI;
using TMPro;
using ULTRAKILL.Enemy;

public partial class Bloodsplatter
{
    private bool ready;
    private int hpAmount;
}
public partial class Coin
{
    private Vision vision;
    private VisionQuery punchEnemyQuery;
}
public partial class DifficultyTitle
{
    private TMP_Text txt2;
}
public partial class CameraFrustumTargeter
{
    private bool isEnabled;
    private Camera camera;
    private RectTransform crosshair;
    private Matrix4x4 currentTargetApparentTransform;
}
public partial class FistControl
{
    private System.Collections.Generic.List<GameObject> spawnedArms = new System.Collections.Generic.List<GameObject>();
    private System.Collections.Generic.List<int> spawnedArmNums = new System.Collections.Generic.List<int>();
    private int currentVarNum;
}
public partial class HookArm
{
    private EnemyIdentifier caughtEid;
}
public partial class MaliciousFace
{
    private GameObject currentProj;
    private ULTRAKILL.Enemy.TargetData lastTargetData;
    private bool beamFiring;
    private float beamCharge;
    private float burstCharge;
}
public partial class MenuActSelect
{
    private TMP_Text text;
}
public partial class Nailgun
{
    private float fireCooldown;
}
public partial class Projectile
{
    private bool active;
    private void CreateExplosionEffect() { if (explosionEffect != null) Object.Instantiate(explosionEffect, transform.position, Quaternion.identity); }
}
public partial class Revolver
{
    private Animator anim;
    private AudioSource ceaud;
    private float coinCharge;
    private float shootCharge;
    private void CheckCoinCharges() { }
}
public partial class RevolverBeam
{
    private LayerMask enemyLayerMask;
    private bool fadeOut;
    private bool hasHitProjectile;
    private int enemiesPierced;
}
public partial class ShotgunHammer
{
    private AudioSource motorSound;
    private Vector3 hitPosition;
    private bool chargingSwing;
    private float damage;
    private float hammerCooldown;
    private float swingCharge;
}
public partial class SpiderBody
{
    private GameObject currentProj;
    private bool chargingBeam;
    private bool parryable;
    private float beamCharge;
    private float maxHealth;
    private float projectileBurstCooldown;
}
public partial class SwordsMachine
{
    private Animator anim;
    private NavMeshAgent nma;
    private bool gunDelay;
    private bool inAction;
    private bool usingShotgun;
    private bool waitingForSword;
    private float normalAnimSpeed;
    private float normalMovSpeed;
    private float runningAttackCooldown;
    private float swordThrowCharge;
    private EnemyTarget target { get; set; }
    private bool hasVision { get; set; }
    private void CheckToAttack() { }
    private void DamageStart() { }
    private void DamageStop() { }
}
public partial class VirtueInsignia
{
    private SpriteRenderer[] sprites;
    private bool activating;
    private bool hasHitTarget;
}
public partial class Drone
{
    private EnemyIdentifier eid;
}
public partial class ZombieProjectiles
{
    private float coolDown;
    private GameObject currentProjectile;
    private ULTRAKILL.Enemy.TargetHandle targetHandle;
}
public partial class RocketLauncher
{
    private float cooldown;
    private float cbCharge;
    private AudioSource aud;
    private AudioSource chargeSound;
}
public partial class NewMovement
{
    private bool onGasoline;
    private float fallSpeed;
    private float boostLeft;
    private AudioSource audWoosh;
    private AudioSource greenHpAud;
    private AudioSource hurtAud;
}
public partial class Nail
{
    private GameObject sawHitEffect;
}
public partial class StyleHUD
{
    private bool comboActive;
}
public partial class Drone
{
    private float dodgeCooldown;
}
public partial class Gabriel
{
    private GameObject thrownObject;
}
public partial class GabrielSecond
{
    private bool enraged;
}
public partial class Gutterman
{
    private bool fallen;
}
public partial class MaliciousFace
{
    private GameObject currentCE;
    private bool spiderParryable;
}
public partial class SpiderBody
{
    private GameObject currentCE;
}
public partial class Mindflayer
{
    private Animator anim;
    private float beamDistance;
    private float defaultAnimSpeed = 1f;
}
public partial class Shotgun
{
    private Transform chainsawAttachPoint;
}
public partial class ShotgunHammer
{
    private Transform chainsawAttachPoint;
}
public partial class StatueBoss
{
    private Animator anim;
    private float dashPower;
    private int difficulty;
    private EnemyIdentifier eid;
    private int extraTackles;
    private float realSpeedModifier = 1f;
    private EnemyTarget target;
    /// <summary>The game's delayed tackle spends one of the extra tackles.</summary>
    private void DelayedTackle() { if (extraTackles > 0) extraTackles--; }
}
public partial class ZombieProjectiles
{
    private GameObject currentDecProjectile;
    private GameObject origWP;
}
