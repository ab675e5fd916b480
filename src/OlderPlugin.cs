/*
 * Loads weapon models and HUD icons from an asset bundle beside the plugin assembly, then uses
 * Harmony postfixes to add three extra weapons on key 7 and one on key 8 next to the player's gun
 * control. Awake sorts bundle assets into static fields on Plugin by substrings of their names.
 * The Start postfix turns those prefabs into hidden child objects of the gun control and keeps
 * them in static fields. Each child gets a stripped arm copy, a controller and, when an icon
 * exists, an icon keeper. Each frame the Update postfix reads number keys, E, the next-variation
 * action and the scroll wheel, and switches which of those objects, or the game's current weapon,
 * is active. All of this state is static and shared, so each Start rebuilds and replaces what the
 * previous one left for the Update patch to use.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TouhouWeaponsMod
{
    /// <summary>
    /// The attribute registers the plugin with BepInEx, and the same id string is reused as the
    /// Harmony instance id at the end of Awake.
    /// </summary>
    [BepInPlugin("com.ralsalor.touhouweapons", "Touhou Weapons", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Prefab fields are set by the name scan in Awake and read by the GunControl Start patch.
        /// Each stays null if the bundle fails to load or holds no matching asset, and the patch
        /// then builds no weapon for it.
        /// </summary>
        public static GameObject MiniHakkeroPrefab;
        public static GameObject GoheiPrefab;
        public static GameObject DanmakuOrbPrefab;
        /// <summary>
        /// Icon fields are filled only through AssignLoadedSprite, which keeps the first sprite per
        /// field. The Hakkero pair also serves as the fallback icon for the other weapons in the
        /// Start patch.
        /// </summary>
        public static Sprite HakkeroIcon;
        public static Sprite HakkeroGlowIcon;
        public static Sprite GoheiIcon;
        public static Sprite GoheiGlowIcon;
        public static GameObject SakuyaHandPrefab;
        public static GameObject SakuyaKnifePrefab;
        public static Sprite KnifeIcon;
        public static Sprite KnifeGlowIcon;
        public static GameObject OkuuRodPrefab;
        public static GameObject OkuuBeamPrefab;
        public static Sprite OkuuIcon;
        public static Sprite OkuuGlowIcon;

        private void Awake()
        {
            // The bundle must sit in the same folder as the plugin assembly, as a file named
            // exactly touhouweapons with no extension.
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string path = Path.Combine(dir, "touhouweapons");
            // LoadFromFile gives null for a missing or unreadable file. Every bundle step below
            // checks for that, while Harmony patching at the end still runs.
            AssetBundle bundle = AssetBundle.LoadFromFile(path);
            if (bundle != null)
            {
                // Prefabs are matched by lower-cased name substrings. A later prefab passing the
                // same test overwrites the earlier one, so among duplicates the last one loaded
                // wins.
                GameObject[] targetedPrefabs = bundle.LoadAllAssets<GameObject>();
                foreach (GameObject go in targetedPrefabs)
                {
                    Logger.LogInfo("[TouhouWeapons] Found Prefab: " + go.name);
                    string lowerName = go.name.ToLower();

                    // Extract sprite directly if attached to root renderer
                    SpriteRenderer rootRenderer = go.GetComponent<SpriteRenderer>();
                    // A prefab whose root carries a sprite is treated only as an icon source and
                    // is never stored as a weapon prefab, because the name tests below sit in the
                    // same else-if chain.
                    if (rootRenderer != null && rootRenderer.sprite != null)
                    {
                        // Renaming the sprite to the prefab name makes AssignLoadedSprite classify
                        // it by the prefab name. For example, a prefab named GoheiGlow holding a
                        // sprite named Sprite1 fills GoheiGlowIcon.
                        rootRenderer.sprite.name = go.name;
                        AssignLoadedSprite(rootRenderer.sprite);
                        Logger.LogInfo("[TouhouWeapons] Extracted Icon Sprite from Prefab: " + go.name);
                    }
                    else if (lowerName.Contains("hakkero"))
                    {
                        MiniHakkeroPrefab = go;
                    }
                    else if (lowerName.Contains("gohei"))
                    {
                        GoheiPrefab = go;
                    }
                    else if (lowerName.Contains("danmaku") || lowerName.Contains("orb"))
                    {
                        // The test order decides overlaps. A name such as SakuyaOrb is stored here
                        // as the orb, not as a knife prefab, because this test comes before the
                        // knife tests.
                        DanmakuOrbPrefab = go;
                    }
                    else if (lowerName.Contains("sakuyahand") || lowerName.Contains("handknife"))
                    {
                        SakuyaHandPrefab = go;
                    }
                    else if (lowerName.Contains("sakuyathrown") || lowerName.Contains("thrownknife"))
                    {
                        SakuyaKnifePrefab = go;
                    }
                    else if (lowerName.Contains("okuurod") || lowerName.Contains("controlrod"))
                    {
                        OkuuRodPrefab = go;
                    }
                    else if (lowerName.Contains("okuubeam") || lowerName.Contains("nuclearbeam"))
                    {
                        OkuuBeamPrefab = go;
                    }
                }

                // Scan and assign loaded Sprites
                Sprite[] loadedSprites = bundle.LoadAllAssets<Sprite>();
                // Standalone sprites go through the same first-wins assignment. Icons already
                // taken from prefab renderers above therefore beat same-family sprites found here.
                foreach (Sprite s in loadedSprites)
                {
                    Logger.LogInfo("[TouhouWeapons] Found Sprite: " + s.name);
                    AssignLoadedSprite(s);
                }

                // Fallback to converting Texture2Ds if Sprites are missing
                if (HakkeroIcon == null)
                {
                    // The conversion runs only while no plain Hakkero icon exists. If the Hakkero
                    // icon was found, a missing Gohei or knife icon is not filled from textures.
                    Texture2D[] textures = bundle.LoadAllAssets<Texture2D>();
                    foreach (Texture2D t in textures)
                    {
                        string tLower = t.name.ToLower();
                        // To be converted, a texture needs one of these four substrings. To be
                        // stored, it also needs a family name that AssignLoadedSprite recognizes,
                        // so a texture named just icon is converted but then dropped.
                        if (tLower.Contains("hakkero") || tLower.Contains("gohei") ||
                            tLower.Contains("icon") || tLower.Contains("glow"))
                        {
                            Logger.LogInfo("[TouhouWeapons] Converted Texture2D to Sprite: " + t.name);
                            // The sprite covers the whole texture, with its pivot at the centre
                            // and the default pixels-per-unit.
                            Sprite s = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f));
                            s.name = t.name;
                            AssignLoadedSprite(s);
                        }
                    }
                }
            }
            
            // Repeats the conversion when the Hakkero icon is still missing. Because assignment is
            // first-wins, sprites made here only reach fields that the earlier pass left empty.
            if (bundle != null && HakkeroIcon == null)
            {
                Texture2D[] textures = bundle.LoadAllAssets<Texture2D>();
                foreach (Texture2D t in textures)
                {
                    string tLower = t.name.ToLower();
                    if (tLower.Contains("hakkero") || tLower.Contains("gohei") || 
                        tLower.Contains("icon") || tLower.Contains("glow"))
                    {
                        Logger.LogInfo("[TouhouWeapons] Converting Texture2D to Sprite: " + t.name);
                        Sprite s = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f));
                        s.name = t.name;
                        AssignLoadedSprite(s);
                    }
                }
            }

            if (bundle != null)
            {
                // These exact-name loads run after the name scan and win over it for these three
                // fields; a name the bundle lacks keeps what the scan stored.
                MiniHakkeroPrefab = bundle.LoadAsset<GameObject>("MiniHakkeroWeapon") ?? MiniHakkeroPrefab;
                GoheiPrefab = bundle.LoadAsset<GameObject>("GoheiWeapon") ?? GoheiPrefab;
                DanmakuOrbPrefab = bundle.LoadAsset<GameObject>("DanmakuOrb") ?? DanmakuOrbPrefab;
                Logger.LogInfo("Loaded MiniHakkero, Gohei, and DanmakuOrb from touhouweapons!");
            }
            else
            {
                Logger.LogError("Failed to load 'touhouweapons' AssetBundle!");
            }

            // Patching happens even when the bundle failed. In that case the patches run with null
            // prefabs and create no custom weapons.
            Harmony harmony = new Harmony("com.ralsalor.touhouweapons");
            harmony.PatchAll();
        }

        /// <summary>
        /// Sorts a sprite into one of eight icon fields by its lower-cased name. The family tests
        /// run in order: knife or sakuya, gohei, okuu or nuclear, then hakkero; glow anywhere in
        /// the name picks the glow field. Each field keeps the first sprite assigned and ignores
        /// later ones. Example: SakuyaGoheiGlow matches the knife family first and fills
        /// KnifeGlowIcon. Names with no family substring are ignored.
        /// </summary>
        private static void AssignLoadedSprite(Sprite s)
        {
            if (s == null) return;
            string n = s.name.ToLower();
            if (n.Contains("knife") || n.Contains("sakuya"))
            {
                if (n.Contains("glow"))
                {
                    if (KnifeGlowIcon == null)
                        KnifeGlowIcon = s;
                }
                else if (KnifeIcon == null)
                    KnifeIcon = s;
            }
            else if (n.Contains("gohei"))
            {
                if (n.Contains("glow"))
                {
                    if (GoheiGlowIcon == null)
                        GoheiGlowIcon = s;
                }
                else if (GoheiIcon == null)
                    GoheiIcon = s;
            }
            else if (n.Contains("okuu") || n.Contains("nuclear"))
            {
                if (n.Contains("glow"))
                {
                    if (OkuuGlowIcon == null)
                        OkuuGlowIcon = s;
                }
                else if (OkuuIcon == null)
                    OkuuIcon = s;
            }
            else if (n.Contains("hakkero"))
            {
                if (n.Contains("glow"))
                {
                    if (HakkeroGlowIcon == null)
                        HakkeroGlowIcon = s;
                }
                else if (HakkeroIcon == null)
                    HakkeroIcon = s;
            }
        }
    }

    /// <summary>
    /// Postfix on the gun control's Start. It builds the custom weapon objects each time a gun
    /// control starts and keeps them in the static fields below for the Update patch.
    /// </summary>
    [HarmonyPatch(typeof(GunControl), "Start")]
    public static class GunControl_Start_Patch
    {
        /// <summary>
        /// Roots created by CreateCustomWeaponRoot, or null when the matching prefab was missing.
        /// The Update patch switches them on and off.
        /// </summary>
        public static GameObject ActiveHakkero;
        public static GameObject ActiveGohei;
        /// <summary>
        /// Slot7Variation picks which slot 7 root is shown: 0 Hakkero, 1 Gohei, 2 knives. The
        /// modulo in the Update patch keeps it within 0 to 2.
        /// </summary>
        public static bool IsSlot7Equipped = false;
        public static int Slot7Variation = 0;

        public static GameObject ActiveKnives;
        public static GameObject ActiveOkuuRod;
        public static bool IsSlot8Equipped = false;
        /// <summary>
        /// Found once by name and cached across later Start calls, because the reset below leaves
        /// it alone.
        /// </summary>
        public static GameObject MaliciousExplosionPrefab;

        static void Postfix(GunControl __instance)
        {
            if (__instance == null || __instance.transform == null) return;

            // Resets equip state so a new gun control starts on the game's own weapon. With the
            // variation back at 0, the first press of 7 shows the Hakkero.
            IsSlot7Equipped = false;
            Slot7Variation = 0;
            ActiveHakkero = null;
            ActiveGohei = null;
            IsSlot8Equipped = false;
            ActiveOkuuRod = null;

            // Initialize Malicious explosion resource lookup
            if (MaliciousExplosionPrefab == null)
            {
                // FindObjectsOfTypeAll also returns inactive objects and loaded assets, so the
                // match may be a prefab rather than a scene object. The first name containing both
                // words, compared case-insensitively, wins.
                GameObject[] allGameObjects = Resources.FindObjectsOfTypeAll<GameObject>();
                foreach (GameObject go in allGameObjects)
                {
                    if (go != null && go.name.ToLower().Contains("explosion") && go.name.ToLower().Contains("malicious"))
                    {
                        MaliciousExplosionPrefab = go;
                        break;
                    }
                }
            }

            // Okuu Control Rod (Touhou Weapon Slot 8)
            if (Plugin.OkuuRodPrefab != null)
            {
                // Each weapon follows the same steps. Build the root, add its controller, point it
                // at the WeaponModel child named by CreateCustomWeaponRoot, and attach an icon
                // keeper when some icon exists. Last, deactivate the root so nothing shows until a
                // key selects it.
                ActiveOkuuRod = CreateCustomWeaponRoot(__instance, "OkuuControlRodWeapon", Plugin.OkuuRodPrefab, new Vector3(0.42f, -0.35f, 0.7f));
                if (ActiveOkuuRod != null)
                {
                    OkuuControlRodController okuuCtrl = ActiveOkuuRod.AddComponent<OkuuControlRodController>();
                    okuuCtrl.modelTransform = ActiveOkuuRod.transform.Find("WeaponModel");

                    // Falls back to the Hakkero icons when this weapon has none. With neither
                    // available, no icon keeper is added.
                    Sprite icon = Plugin.OkuuIcon != null ? Plugin.OkuuIcon : Plugin.HakkeroIcon;
                    if (icon != null)
                    {
                        CustomHUDIconKeeper keeper = ActiveOkuuRod.AddComponent<CustomHUDIconKeeper>();
                        keeper.mainIcon = icon;
                        keeper.glowIcon = Plugin.OkuuGlowIcon != null ? Plugin.OkuuGlowIcon : Plugin.HakkeroGlowIcon;
                        keeper.hudColor = new Color(1f, 0.45f, 0.1f); // Bright orange/gold glow
                    }
                    ActiveOkuuRod.SetActive(false);
                }
            }

            // Sakuya's Throwing Knives (Touhou Weapon Slot 7, Index 2)
            if (Plugin.SakuyaHandPrefab != null)
            {
                ActiveKnives = CreateCustomWeaponRoot(__instance, "SakuyaKnivesWeapon", Plugin.SakuyaHandPrefab, new Vector3(0.35f, -0.3f, 0.6f));
                if (ActiveKnives != null)
                {
                    SakuyaKnivesController knifeCtrl = ActiveKnives.AddComponent<SakuyaKnivesController>();
                    knifeCtrl.modelTransform = ActiveKnives.transform.Find("WeaponModel");

                    // Same fallback to the Hakkero icons as the rod, with a different HUD colour.
                    Sprite icon = Plugin.KnifeIcon != null ? Plugin.KnifeIcon : Plugin.HakkeroIcon;
                    if (icon != null)
                    {
                        CustomHUDIconKeeper keeper = ActiveKnives.AddComponent<CustomHUDIconKeeper>();
                        keeper.mainIcon = icon;
                        keeper.glowIcon = Plugin.KnifeGlowIcon != null ? Plugin.KnifeGlowIcon : Plugin.HakkeroGlowIcon;
                        keeper.hudColor = new Color(0.25f, 1f, 0.4f); // Bright green/emerald
                    }
                    ActiveKnives.SetActive(false);
                }
            }

            // Mini-Hakkero
            if (Plugin.MiniHakkeroPrefab != null)
            {
                ActiveHakkero = CreateCustomWeaponRoot(__instance, "MiniHakkeroWeapon", Plugin.MiniHakkeroPrefab, new Vector3(0.35f, -0.28f, 0.65f));
                if (ActiveHakkero != null)
                {
                    // Hide inner and outer plasma beams from the prefab
                    Transform[] allTransforms = ActiveHakkero.GetComponentsInChildren<Transform>(true);
                    // Passing true includes inactive children. Any child whose name contains
                    // inner, outer or beam is disabled, including parts of the model that merely
                    // share those substrings.
                    foreach (Transform t in allTransforms)
                    {
                        if (t == null) continue;
                        string tLower = t.name.ToLower();
                        if (tLower.Contains("inner") || tLower.Contains("outer") || tLower.Contains("beam"))
                        {
                            t.gameObject.SetActive(false);
                        }
                    }
                    
                    // Added after the beam children are switched off, so the controller finds the
                    // model with them already hidden.
                    MasterSparkHold hold = ActiveHakkero.AddComponent<MasterSparkHold>();
                    hold.modelTransform = ActiveHakkero.transform.Find("WeaponModel");

                    // Unlike the other weapons, this one has no icon fallback and no HUD colour.
                    // The keeper is added only when a Hakkero icon exists, and its glow icon may
                    // be null.
                    if (Plugin.HakkeroIcon != null)
                    {
                        CustomHUDIconKeeper keeper = ActiveHakkero.AddComponent<CustomHUDIconKeeper>();
                        keeper.mainIcon = Plugin.HakkeroIcon;
                        keeper.glowIcon = Plugin.HakkeroGlowIcon;
                    }

                    ActiveHakkero.SetActive(false);
                }
            }

            // Gohei (Red & White Spellcard projectile)
            if (Plugin.GoheiPrefab != null)
            {
                ActiveGohei = CreateCustomWeaponRoot(__instance, "GoheiWeapon", Plugin.GoheiPrefab, new Vector3(0.42f, -0.35f, 0.75f));
                if (ActiveGohei != null)
                {
                    GoheiWeaponController gohei = ActiveGohei.AddComponent<GoheiWeaponController>();
                    gohei.modelTransform = ActiveGohei.transform.Find("WeaponModel");

                    // Apply model scale of 2.4
                    if (gohei.modelTransform != null)
                    {
                        // Scales the model child, not the root, so the arm copy under the same
                        // root keeps its size.
                        gohei.modelTransform.localScale = Vector3.one * 2.4f;
                    }

                    Sprite icon = Plugin.GoheiIcon != null ? Plugin.GoheiIcon : Plugin.HakkeroIcon;
                    if (icon != null)
                    {
                        CustomHUDIconKeeper keeper = ActiveGohei.AddComponent<CustomHUDIconKeeper>();
                        keeper.mainIcon = icon;
                        keeper.glowIcon = Plugin.GoheiGlowIcon != null ? Plugin.GoheiGlowIcon : Plugin.HakkeroGlowIcon;
                    }
                    ActiveGohei.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Creates an empty root under the gun control and puts a copy of the weapon prefab beneath
        /// it as WeaponModel at the given offset. It then adds a frozen copy of the first weapon in
        /// the first slot, showing only its right-arm mesh. It returns null only for a missing gun
        /// control or prefab, and otherwise returns the root even if the model or arm copy could
        /// not be made.
        /// </summary>
        private static GameObject CreateCustomWeaponRoot(GunControl gc, string rootName, GameObject prefab, Vector3 modelOffset)
        {
            if (gc == null || gc.transform == null || prefab == null) return null;

            GameObject customRoot = new GameObject(rootName);
            // With worldPositionStays false, the root sits at the gun control's local origin, so
            // modelOffset is measured from the gun control.
            customRoot.transform.SetParent(gc.transform, false);

            GameObject instance = UnityEngine.Object.Instantiate(prefab, customRoot.transform);
            if (instance != null)
            {
                // The Start postfix finds the model by this exact name, so renaming it makes every
                // modelTransform lookup return null.
                instance.name = "WeaponModel";
                instance.transform.localPosition = modelOffset;
                instance.transform.localRotation = Quaternion.identity;
            }

            // The arm comes from the first weapon of the first slot. With no slots, an empty first
            // slot or a null entry, the root gets only the model.
            if (gc.slots != null && gc.slots.Count > 0 && gc.slots.ElementAt(0) != null && gc.slots.ElementAt(0).Count > 0)
            {
                GameObject handPrefab = gc.slots.ElementAt(0).ElementAt(0);
                if (handPrefab != null)
                {
                    // The whole weapon is copied just to get its arm, and the steps below strip
                    // the copy down to a static visual.
                    GameObject handInstance = UnityEngine.Object.Instantiate(handPrefab, customRoot.transform);
                    handInstance.name = "V1RightArm";
                    handInstance.SetActive(true);

                    // Strip all script components, audio, canvases and lights from the arm copy
                    foreach (MonoBehaviour mb in handInstance.GetComponentsInChildren<MonoBehaviour>(true))
                    {
                        // DestroyImmediate removes each script now rather than at the end of the
                        // frame, so none remain on the copy when the later loops run.
                        if (mb != null) UnityEngine.Object.DestroyImmediate(mb);
                    }
                    foreach (AudioSource audio in handInstance.GetComponentsInChildren<AudioSource>(true))
                    {
                        if (audio != null) UnityEngine.Object.DestroyImmediate(audio);
                    }
                    foreach (Canvas canvas in handInstance.GetComponentsInChildren<Canvas>(true))
                    {
                        // Destroys the whole object holding the canvas, children included, not
                        // just the Canvas component.
                        if (canvas != null && canvas.gameObject != null) UnityEngine.Object.DestroyImmediate(canvas.gameObject);
                    }
                    foreach (Light light in handInstance.GetComponentsInChildren<Light>(true))
                    {
                        if (light != null) UnityEngine.Object.DestroyImmediate(light);
                    }
                    foreach (Animator animator in handInstance.GetComponentsInChildren<Animator>(true))
                    {
                        if (animator != null)
                        {
                            // Animators stay enabled but run at speed zero, which freezes the arm
                            // in its current pose instead of playing the weapon's animations.
                            animator.enabled = true;
                            animator.speed = 0f;
                        }
                    }

                    // A fixed offset of the arm within the root, set apart from the model's
                    // modelOffset.
                    handInstance.transform.localPosition = new Vector3(0.02f, -0.08f, 0.05f);
                    handInstance.transform.localRotation = Quaternion.identity;

                    // Disable all MeshRenderers to keep the weapon model hidden
                    foreach (MeshRenderer rend in handInstance.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        if (rend != null) rend.enabled = false;
                    }
                    // Show only the right arm skinned mesh
                    foreach (SkinnedMeshRenderer srend in handInstance.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        // This match is case-sensitive, unlike the lower-cased tests elsewhere.
                        // Only skinned meshes whose own name contains RightArm stay visible.
                        if (srend != null) srend.enabled = srend.name.Contains("RightArm");
                    }
                }
            }

            return customRoot;
        }
    }

    /// <summary>
    /// Runs after the gun control's Update each frame. It decides which is active: the game's
    /// current weapon, the three slot 7 roots, or the slot 8 rod.
    /// </summary>
    [HarmonyPatch(typeof(GunControl), "Update")]
    public static class GunControl_Update_Patch
    {
        static void Postfix(GunControl __instance)
        {
            // A dead or weaponless player drops both custom slots. The game's current weapon is
            // not re-enabled here.
            bool isDead = MonoSingleton<NewMovement>.Instance != null && MonoSingleton<NewMovement>.Instance.dead;
            if (__instance == null || __instance.noWeapons || isDead)
            {
                // Clear custom states if player has no weapons or is dead
                if (GunControl_Start_Patch.IsSlot7Equipped || GunControl_Start_Patch.IsSlot8Equipped)
                {
                    GunControl_Start_Patch.IsSlot7Equipped = false;
                    GunControl_Start_Patch.IsSlot8Equipped = false;
                    HideSlot7();
                    if (GunControl_Start_Patch.ActiveOkuuRod != null)
                    {
                        GunControl_Start_Patch.ActiveOkuuRod.SetActive(false);
                    }
                }
                return;
            }

            // Manual hotkey handling: Slot 7 (Key 7) and Slot 8 (Key 8)
            bool key7 = Input.GetKeyDown(KeyCode.Alpha7);
            // Fixed keyboard keys read straight from Input, separate from the InputManager binding
            // checked for the variation action.
            bool key8 = Input.GetKeyDown(KeyCode.Alpha8);

            // Custom cycle keybind (Key E / NextVariation)
            bool keyE = Input.GetKeyDown(KeyCode.E);
            bool invNext = MonoSingleton<InputManager>.Instance != null && MonoSingleton<InputManager>.Instance.InputSource.NextVariation.WasPerformedThisFrame;

            // Touhou weapon toggling on Slot 8
            if (key8 && GunControl_Start_Patch.ActiveOkuuRod != null && !GunControl_Start_Patch.IsSlot8Equipped)
            {
                // Slot 8 is equipped only when it is not already on, so re-pressing 8 falls
                // through to the last branch, which keeps the rod shown. The return skips all
                // other checks this frame.
                GunControl_Start_Patch.IsSlot7Equipped = false;
                GunControl_Start_Patch.IsSlot8Equipped = true;
                HideSlot7();

                if (__instance.currentWeapon != null)
                {
                    __instance.currentWeapon.SetActive(false);
                }
                GunControl_Start_Patch.ActiveOkuuRod.SetActive(true);
                return;
            }
            else if (key7)
            {
                // Pressing 7 while slot 8 is on first hides the rod. The flag test below then
                // turns slot 7 on.
                if (GunControl_Start_Patch.IsSlot8Equipped)
                {
                    GunControl_Start_Patch.IsSlot8Equipped = false;
                    if (GunControl_Start_Patch.ActiveOkuuRod != null)
                    {
                        GunControl_Start_Patch.ActiveOkuuRod.SetActive(false);
                    }
                }

                // The first press shows the variation last used since Start, and later presses
                // cycle. Example: variation 2 becomes (2 + 1) % 3 = 0, which shows the Hakkero.
                if (!GunControl_Start_Patch.IsSlot7Equipped)
                {
                    // Toggle ON Slot 7
                    GunControl_Start_Patch.IsSlot7Equipped = true;
                    UpdateSlot7ActiveState(__instance);
                }
                else
                {
                    // Press 7 again -> cycle Hakkero -> Gohei -> Knives
                    GunControl_Start_Patch.Slot7Variation = (GunControl_Start_Patch.Slot7Variation + 1) % 3;
                    UpdateSlot7ActiveState(__instance);
                }
            }
            else if (GunControl_Start_Patch.IsSlot7Equipped && (keyE || invNext))
            {
                // E and the NextVariation action share one branch, so pressing both in one frame
                // cycles only once. Cycles 0 → 1 → 2 → 0.
                GunControl_Start_Patch.Slot7Variation = (GunControl_Start_Patch.Slot7Variation + 1) % 3;
                // This branch comes after the key 7 branch, so pressing 7 and E in the same frame
                // cycles only once.
                UpdateSlot7ActiveState(__instance);
            }
            // Un-equip custom slots on numerical key 1-6 or scroll wheel change
            else if ((GunControl_Start_Patch.IsSlot7Equipped || GunControl_Start_Patch.IsSlot8Equipped) &&
                     (Input.GetKeyDown(KeyCode.Alpha1) ||
                      Input.GetKeyDown(KeyCode.Alpha2) ||
                      Input.GetKeyDown(KeyCode.Alpha3) ||
                      Input.GetKeyDown(KeyCode.Alpha4) ||
                      Input.GetKeyDown(KeyCode.Alpha5) ||
                      Input.GetKeyDown(KeyCode.Alpha6) ||
                      Input.mouseScrollDelta.y != 0f))
            {
                // Any of keys 1 to 6, or any vertical scroll, drops both custom slots and
                // re-enables whatever weapon the gun control currently holds.
                GunControl_Start_Patch.IsSlot7Equipped = false;
                GunControl_Start_Patch.IsSlot8Equipped = false;
                HideSlot7();
                if (GunControl_Start_Patch.ActiveOkuuRod != null) GunControl_Start_Patch.ActiveOkuuRod.SetActive(false);
                if (__instance.currentWeapon != null)
                {
                    __instance.currentWeapon.SetActive(true);
                }
            }
            else if (GunControl_Start_Patch.IsSlot7Equipped)
            {
                // While slot 7 is on, the state is reapplied every frame, hiding the game's weapon
                // again if something re-enabled it.
                UpdateSlot7ActiveState(__instance);
            }
            else if (GunControl_Start_Patch.IsSlot8Equipped)
            {
                // Toggle on hold without HUD flicker
                if (GunControl_Start_Patch.ActiveOkuuRod != null)
                {
                    // The activeSelf checks skip SetActive when nothing would change.
                    if (__instance.currentWeapon != null && __instance.currentWeapon.activeSelf)
                    {
                        __instance.currentWeapon.SetActive(false);
                    }
                    if (!GunControl_Start_Patch.ActiveOkuuRod.activeSelf)
                    {
                        GunControl_Start_Patch.ActiveOkuuRod.SetActive(true);
                    }
                }
            }
        }

        /// <summary>
        /// Deactivates all three slot 7 roots and skips missing ones. It does not touch the flags
        /// or the game's weapon.
        /// </summary>
        private static void HideSlot7()
        {
            if (GunControl_Start_Patch.ActiveHakkero != null) GunControl_Start_Patch.ActiveHakkero.SetActive(false);
            if (GunControl_Start_Patch.ActiveGohei != null) GunControl_Start_Patch.ActiveGohei.SetActive(false);
            if (GunControl_Start_Patch.ActiveKnives != null) GunControl_Start_Patch.ActiveKnives.SetActive(false);
        }

        /// <summary>
        /// Hides the game's current weapon, shows the one slot 7 root matching Slot7Variation and
        /// hides the other two. If that root is null, for example variation 1 with no Gohei prefab,
        /// nothing custom shows and the game's weapon stays hidden.
        /// </summary>
        public static void UpdateSlot7ActiveState(GunControl gc)
        {
            if (gc != null && gc.currentWeapon != null && gc.currentWeapon.activeSelf)
            {
                gc.currentWeapon.SetActive(false);
            }

            if (GunControl_Start_Patch.ActiveHakkero != null)
            {
                GunControl_Start_Patch.ActiveHakkero.SetActive(GunControl_Start_Patch.Slot7Variation == 0);
            }
            if (GunControl_Start_Patch.ActiveGohei != null)
            {
                GunControl_Start_Patch.ActiveGohei.SetActive(GunControl_Start_Patch.Slot7Variation == 1);
            }
            if (GunControl_Start_Patch.ActiveKnives != null)
            {
                GunControl_Start_Patch.ActiveKnives.SetActive(GunControl_Start_Patch.Slot7Variation == 2);
            }
        }
    }
}
