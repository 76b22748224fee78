using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UltraSlop.Tests
{
    /// <summary>A level as the game lays it out: the player with its weapons, fists and camera.</summary>
    public static class Level
    {
        public static NewMovement Player => MonoSingleton<NewMovement>.Instance;
        public static GunControl Guns => MonoSingleton<GunControl>.Instance;
        public static FistControl Fists => MonoSingleton<FistControl>.Instance;
        /// <summary>The icon the weapon HUD shows.</summary>
        public static Sprite WeaponIcon => MonoSingleton<WeaponHUD>.Instance.GetComponent<UnityEngine.UI.Image>().sprite;

        /// <summary>Loads the named scene with the player in it; objects a test made stay.</summary>
        public static void Enter(string scene = "Level 1-1")
        {
            SceneHelper.CurrentScene = scene;
            if (Player != null)
            {
                Player.transform.position = Vector3.zero;               // each test starts where the last one did not leave it
                Player.rb.velocity = Vector3.zero;
                Player.hp = 100;
                Player.dead = false;
                return;
            }
            var player = new GameObject("Player");
            player.AddComponent<Rigidbody>();
            NewMovement nm = player.AddComponent<NewMovement>();
            nm.rb = player.GetComponent<Rigidbody>();
            nm.rb.useGravity = false;                  // no ground under the player here: it stands still
            var cam = new GameObject("Main Camera");
            cam.transform.SetParent(player.transform);
            nm.cc = cam.AddComponent<CameraController>();
            nm.cc.cam = cam.AddComponent<Camera>();
            cam.tag = "MainCamera";
            new GameObject("GunControl").AddComponent<GunControl>().transform.SetParent(cam.transform);
            new GameObject("FistControl").AddComponent<FistControl>().transform.SetParent(cam.transform);
            new GameObject("GunSetter").AddComponent<GunSetter>();
            new GameObject("WeaponCharges").AddComponent<WeaponCharges>();
            new GameObject("StyleHUD").AddComponent<StyleHUD>();
            new GameObject("HUD").AddComponent<HudMessageReceiver>();
            new GameObject("Options").AddComponent<OptionsManager>();
            new GameObject("WeaponHUD").AddComponent<WeaponHUD>().gameObject.AddComponent<UnityEngine.UI.Image>();
            new GameObject("InputManager").AddComponent<InputManager>();
            EngineLoop.Step();
        }

        /// <summary>Starts the fists again as the game does, with the arms whose prefabs are given.</summary>
        public static FistControl StartFists(bool knuckleblaster = false)
        {
            Enter();
            FistControl fc = Fists;
            var arms = HarmonyLib.Traverse.Create(fc).Field<List<GameObject>>("spawnedArms").Value;
            foreach (GameObject arm in arms) UnityEngine.Object.DestroyImmediate(arm);
            arms.Clear();
            HarmonyLib.Traverse.Create(fc).Field<List<int>>("spawnedArmNums").Value.Clear();
            fc.currentArmObject = null;
            fc.blueArm = Scene.Asset<Punch>("Arm Blue", false, p => p.type = FistType.Standard);
            fc.redArm = knuckleblaster ? Scene.Asset<Punch>("Arm Red", false, p => p.type = FistType.Heavy) : null;
            fc.Start();
            return fc;
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) EngineLoop.Step();
        }
    }
}

namespace UltraSlop.Tests
{
    public static class Scene
    {
        /// <summary>An enemy of the type, standing at the point, tracked by the game.</summary>
        public static EnemyIdentifier Enemy(EnemyType type, Vector3 at, float health = 10f)
        {
            var go = new GameObject(type.ToString()) { layer = 11 };
            go.transform.position = at;
            go.AddComponent<CapsuleCollider>();
            go.AddComponent<Rigidbody>().useGravity = false;   // it stands, with no ground to stand on
            var eid = go.AddComponent<EnemyIdentifier>();
            eid.enemyType = type;
            eid.health = health;
            (MonoSingleton<EnemyTracker>.Instance ?? new GameObject("EnemyTracker").AddComponent<EnemyTracker>()).enemies.Add(eid);
            return eid;
        }

        public static GameObject Floor(float y = -1f)
        {
            var floor = new GameObject("Floor") { layer = 8 };
            floor.transform.position = new Vector3(0f, y - 1000f, 0f);
            floor.AddComponent<SphereCollider>().radius = 1000f;
            return floor;
        }

        /// <summary>A prefab kept out of the way (an inactive one stays out of the frames), loadable by its name.</summary>
        public static GameObject Prefab<T>(string name, bool active = true, System.Action<T> setup = null) where T : Component
        {
            var prefab = new GameObject(name);
            prefab.transform.position = new Vector3(0f, -5000f, 0f);
            T component = prefab.AddComponent<T>();
            setup?.Invoke(component);
            prefab.SetActive(active);
            UnityEngine.AddressableAssets.Addressables.Assets[name] = prefab;
            return prefab;
        }

        public static UnityEngine.AddressableAssets.AssetReference Asset<T>(string name, bool active = true, System.Action<T> setup = null) where T : Component
        {
            Prefab(name, active, setup);
            return new UnityEngine.AddressableAssets.AssetReference(name);
        }

        public static DefaultReferenceManager References() =>
            MonoSingleton<DefaultReferenceManager>.Instance ?? new GameObject("References").AddComponent<DefaultReferenceManager>();

        /// <summary>The game's explosion prefab, kept out of the way; what spawns it gets a copy.</summary>
        public static Explosion ExplosionPrefab()
        {
            DefaultReferenceManager refs = References();
            if (refs.explosion == null) refs.explosion = Prefab<Explosion>("Explosion");
            return refs.explosion.GetComponent<Explosion>();
        }

        /// <summary>Presses fire (1 or 2) for one frame, as the game's input does.</summary>
        public static void Press(int fire, int frames = 1)
        {
            InputManager im = MonoSingleton<InputManager>.Instance;
            InputActionState action = fire == 1 ? im.InputSource.Fire1 : im.InputSource.Fire2;
            action.WasPerformedThisFrame = action.IsPressed = true;
            Level.Frames(frames);
            action.WasPerformedThisFrame = action.IsPressed = false;
        }

        /// <summary>Removes the enemies and floors a test made, and what its weapons left behind.</summary>
        public static void Clear(params System.Type[] leftovers)
        {
            foreach (EnemyIdentifier e in UnityEngine.Object.FindObjectsOfType<EnemyIdentifier>(true)) UnityEngine.Object.DestroyImmediate(e.gameObject);
            foreach (GameObject floor in UnityEngine.Object.FindObjectsOfType<GameObject>(true).Where(g => g.name == "Floor")) UnityEngine.Object.DestroyImmediate(floor);
            foreach (System.Type type in leftovers)
                foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(type)) UnityEngine.Object.DestroyImmediate(((Component)o).gameObject);
        }
    }
}
