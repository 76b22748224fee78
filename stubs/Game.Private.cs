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
