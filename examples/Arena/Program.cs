// Host example. It does BepInEx's part (finds the [BepInPlugin] class in the TouhouWeaponsMod.dll beside it and adds
// it to a GameObject, which runs Plugin.Awake) and the game's part (one small arena built from the stand-ins, whose
// frames are run by typed commands, one a line, from standard input or from a file named on the command line).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using P = TouhouWeaponsMod.GunControl_Start_Patch;
using Portal = ULTRAKILL.Portal.Portal;

namespace Arena
{
    /// <summary>
    /// Builds one small test scene in its constructor and drives it with text commands through Run;
    /// the readonly fields are the handles that Run and State read back.
    /// </summary>
    public class Arena
    {
        /// <summary>
        /// The only weapon the arena gives GunControl; State reports it as "active" or "hidden" by
        /// its own active flag.
        /// </summary>
        public readonly GameObject Revolver;
        public readonly GunControl Gun;
        public readonly Transform View;
        public readonly NewMovement Player;
        /// <summary>
        /// State prints the sprite name of each of these two HUD images, or "none" while no sprite
        /// is set.
        /// </summary>
        public readonly Image HudImage, HudGlow;
        /// <summary>
        /// Filled by Enemy in construction order, which is also the order State prints them in.
        /// </summary>
        public readonly List<EnemyIdentifier> Enemies = new List<EnemyIdentifier>();

        // BepInEx's part: the plug-in class of the assembly beside this program, added to a GameObject.
        public static MonoBehaviour LoadPlugin()
        {
            // The mod assembly has to sit in the program's own directory; Assembly.LoadFrom throws
            // when the file is not there.
            Assembly mod = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "TouhouWeaponsMod.dll"));
            // First throws when no type in the assembly carries BepInPlugin, so a run without a
            // plug-in class stops here.
            Type plugin = mod.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            // The attributed type must derive from MonoBehaviour, or AddComponent's result fails
            // this cast; Main ignores the returned component.
            return (MonoBehaviour)new GameObject("BepInEx_Manager").AddComponent(plugin);
        }

        // The game's part: a new scene with the player, the gun, the HUD, enemies and props. The first frame runs Start.
        public Arena()
        {
            StubEngine.Clear();
            Player = new GameObject("Player").AddComponent<NewMovement>();
            // The camera sits 1.5 units above the player; CameraController goes on it so
            // MonoSingleton<CameraController>.Instance finds this object.
            View = Child(Player.transform, "Main Camera", new Vector3(0, 1.5f, 0)).transform;
            View.gameObject.AddComponent<CameraController>();
            GameObject managers = new GameObject("Managers");
            // MonoSingleton.Instance looks its object up in the scene, so every singleton the
            // plug-in reaches must be added here, all on one holder object.
            foreach (Type t in new[] { typeof(InputManager), typeof(StyleHUD), typeof(TimeController), typeof(SubtitleController), typeof(FistControl), typeof(GameStateManager) })
                managers.AddComponent(t);

            // The revolver and every part under it are put on layer 13, the same layer.
            Revolver = Child(View, "Revolver", Vector3.zero, 13);
            Revolver.AddComponent<AudioSource>();
            Revolver.AddComponent<Animator>();
            Child(Revolver.transform, "MuzzleFlash", Vector3.zero, 13).AddComponent<Light>();
            GameObject arm = Child(Revolver.transform, "RightArm", Vector3.zero, 13);
            arm.AddComponent<SkinnedMeshRenderer>();
            // The hand sits 0.3 units along the arm, and all five fingers share one spot 0.1 units
            // further along the hand.
            Transform hand = Child(arm.transform, "Hand", new Vector3(0, 0, 0.3f), 13).transform;
            foreach (string finger in new[] { "Thumb1", "Index1", "Middle1", "Ring1", "Pinky1" })
                Child(hand, finger, new Vector3(0, 0, 0.1f), 13);
            Child(Revolver.transform, "RevolverBody", Vector3.zero, 13).AddComponent<SkinnedMeshRenderer>();
            Child(Revolver.transform, "Barrel", Vector3.zero, 13).AddComponent<MeshRenderer>();
            // On the first frame GunControl.Start hides every slot weapon and then shows
            // slots[0][0], which is the revolver added below.
            GameObject gun = Child(View, "GunControl", Vector3.zero);
            Gun = gun.AddComponent<GunControl>();
            // One slot only: GunControl.Update ignores key numbers at or past slots.Count, so with
            // this list alone "press 2" and up switch nothing.
            Gun.slots.Add(new List<GameObject> { Revolver });

            GameObject hud = new GameObject("WeaponHUD");
            hud.AddComponent<WeaponHUD>();
            HudImage = Child(hud.transform, "Image", Vector3.zero).AddComponent<Image>();
            HudGlow = Child(hud.transform, "Image (1)", Vector3.zero).AddComponent<Image>();

            // Arguments are name, position, layer and health: Filth stands 8 units ahead on z,
            // Schism and Soldier lie beyond the glass and crate on −x, and Maurice stands 17 units
            // from PortalB along z.
            Enemy("Filth", new Vector3(0, 1.5f, 8), 10, 5);
            Enemy("Stray", new Vector3(6, 1.5f, 0), 12, 5);
            Enemy("Schism", new Vector3(-11, 1.5f, 0), 12, 8);
            Enemy("Soldier", new Vector3(-15, 1.5f, 0), 10, 8);
            Enemy("Maurice", new Vector3(40, 1.5f, -25), 12, 10);

            // A hostile shot 6 units ahead at camera height, flying back along −z at 1 unit per
            // second, which moves it 1/60 of a unit each stepped frame.
            GameObject shot = new GameObject("Hostile Projectile");
            shot.transform.position = new Vector3(0, 1.5f, 6);
            shot.transform.forward = new Vector3(0, 0, -1);
            shot.AddComponent<SphereCollider>().radius = 0.25f;
            shot.GetComponent<SphereCollider>().isTrigger = true;
            shot.AddComponent<Projectile>().speed = 1f;
            Box(new GameObject("Glass"), new Vector3(-4, 1.5f, 0), new Vector3(0.2f, 3, 3)).AddComponent<Glass>();
            Box(new GameObject("Crate"), new Vector3(-7, 1.5f, 0), Vector3.one).AddComponent<Breakable>();
            // Two thin trigger boxes, 40 units apart on x, each naming the other as its exit.
            Portal a = Box(new GameObject("PortalA"), new Vector3(0, 1.5f, -8), new Vector3(4, 4, 0.2f), true).AddComponent<Portal>();
            Portal b = Box(new GameObject("PortalB"), new Vector3(40, 1.5f, -8), new Vector3(4, 4, 0.2f), true).AddComponent<Portal>();
            a.exit = b;
            b.exit = a;
            // The game's explosion prefab: active in itself, kept out of the running scene by its holder.
            GameObject prefabs = new GameObject("Prefabs");
            // The inactive holder keeps its child out of the running scene, so that Explosion's
            // Start does not run here; the explosion only damages once a copy of it runs.
            prefabs.SetActive(false);
            // Damage 1 with the default enemyDamageMultiplier of 1 takes 1 health from each living
            // enemy within maxSize.
            Child(prefabs.transform, "Explosion Malicious Railcannon", Vector3.zero).AddComponent<Explosion>().damage = 1;
        }

        /// <summary>
        /// SetParent with worldPositionStays false, so localPosition is measured from the parent;
        /// the layer defaults to 0.
        /// </summary>
        static GameObject Child(Transform parent, string name, Vector3 localPosition, int layer = 0)
        {
            GameObject go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go;
        }

        /// <summary>
        /// Unlike Child, this sets the world position and returns the same object so that a
        /// component can be chained on.
        /// </summary>
        public static GameObject Box(GameObject go, Vector3 position, Vector3 size, bool trigger = false)
        {
            go.transform.position = position;
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = size;
            box.isTrigger = trigger;
            return go;
        }

        /// <summary>
        /// The 2×2×2 body box reaches 1 unit above its centre, and the head sphere at 1.25 with
        /// radius 0.35 overlaps its top; a hit on either collider reaches the body's
        /// EnemyIdentifier through GetComponentInParent.
        /// </summary>
        void Enemy(string name, Vector3 position, int layer, float health)
        {
            GameObject body = Box(new GameObject(name) { layer = layer }, position, new Vector3(2, 2, 2));
            body.AddComponent<Flammable>();
            EnemyIdentifier eid = body.AddComponent<EnemyIdentifier>();
            eid.health = health;
            Child(body.transform, "Head", new Vector3(0, 1.25f, 0), layer).AddComponent<SphereCollider>().radius = 0.35f;
            Enemies.Add(eid);
        }

        /// <summary>
        /// Fixed steps of 1/60 second; a count of zero or less runs no frame.
        /// </summary>
        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) StubEngine.Step(1f / 60f);
        }

        // Runs one typed command; false once the run should end.
        public bool Run(string line)
        {
            // Words are split on runs of spaces; only the first two count, except for aim, which
            // needs exactly four.
            string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string arg = w.Length > 1 ? w[1] : "";
            // A blank line gives no first word, so FirstOrDefault yields null and the line does
            // nothing.
            switch (w.FirstOrDefault())
            {
                case null: break;
                // The key press is followed by one frame, so that frame's Update sees it before
                // the press is cleared; unknown key names fall to the default case.
                case "press" when Key(arg) != KeyCode.None: Input.PressKey(Key(arg)); Frames(1); break;
                // arg[5] is the digit after "mouse", so "mouse0" gives button 0 and "mouse1" gives
                // button 1; no frame runs, so the button stays held until release and its down
                // edge shows on the next stepped frame.
                case "hold" when arg == "mouse0" || arg == "mouse1": Input.SetMouseButton(arg[5] - '0', true); break;
                case "release" when arg == "mouse0" || arg == "mouse1": Input.SetMouseButton(arg[5] - '0', false); break;
                // The number is parsed with the current culture; a positive value moves GunControl
                // to the next slot that has a weapon, a negative one to the previous slot.
                case "scroll" when float.TryParse(arg, out float y): Input.Scroll(y); Frames(1); break;
                case "frames" when int.TryParse(arg, out int n): Frames(n); break;
                // Example: "aim 0 0 1" faces the camera along +z, toward Filth.
                case "aim" when w.Length == 4: View.forward = new Vector3(float.Parse(w[1]), float.Parse(w[2]), float.Parse(w[3])); break;
                case "die": Player.dead = true; break;
                case "respawn": Player.dead = false; Player.hp = 100; break;
                // Any argument other than "on", or none at all, turns shopping off; "lock" below
                // works the same way.
                case "shop": MonoSingleton<FistControl>.Instance.shopping = arg == "on"; break;
                case "lock": GameStateManager.Instance.PlayerInputLocked = arg == "on"; break;
                case "noweapon": Gun.NoWeapon(); break;
                case "state": Console.WriteLine(State()); break;
                case "quit": return false;
                // Known words whose condition fails also end up here, for example "press 9", "hold
                // mouse2" or "frames x".
                default: Console.WriteLine($"[Arena] Unknown command: {line.Trim()}"); break;
            }
            return true;
        }

        /// <summary>
        /// "E" or "e" gives E, "next" gives Mouse3 (read as NextVariation), and digits 1 to 8 count
        /// up from Alpha1, so "3" gives Alpha1 + 2, which is Alpha3; anything else gives None.
        /// </summary>
        static KeyCode Key(string name) => name == "E" || name == "e" ? KeyCode.E : name == "next" ? KeyCode.Mouse3
            : name.Length == 1 && name[0] >= '1' && name[0] <= '8' ? KeyCode.Alpha1 + (name[0] - '1') : KeyCode.None;

        public string State()
        {
            // Reports "none" for a null root, otherwise the object's own active flag, not whether
            // its parents are active.
            string Root(string name, GameObject root) => $"{name}={(root == null ? "none" : root.activeSelf ? "on" : "off")}";
            // The Megaphone entry reads the patch's ActiveReisen field.
            return $"roots: {Root("Hakkero", P.ActiveHakkero)} {Root("Gohei", P.ActiveGohei)} {Root("Knives", P.ActiveKnives)} "
                + $"{Root("OkuuRod", P.ActiveOkuuRod)} {Root("Megaphone", P.ActiveReisen)}\n"
                + $"slot7: {P.IsSlot7Equipped} variation {P.Slot7Variation}, slot8: {P.IsSlot8Equipped} variation {P.Slot8Variation}\n"
                + $"firearm: {(Revolver.activeSelf ? "active" : "hidden")}, hp {Player.hp}{(Player.dead ? ", dead" : "")}\n"
                + string.Concat(Enemies.Select(e => $"{e.name}: health {e.health:0.##}{(e.dead ? ", dead" : "")}\n"))
                + $"hud: {HudImage.sprite?.name ?? "none"} / {HudGlow.sprite?.name ?? "none"}";
        }

        /// <summary>
        /// The plug-in is loaded before the scene is built, and one frame runs before any command,
        /// so every Start has run by the time the first command line is read.
        /// </summary>
        public static void Main(string[] args)
        {
            LoadPlugin();
            Arena arena = new Arena();
            Frames(1);
            // A file named as the first argument replaces standard input; the loop ends at end of
            // input or at "quit".
            TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
            for (string line; (line = input.ReadLine()) != null && arena.Run(line);) { }
        }
    }
}
