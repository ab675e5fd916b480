/*
 * Loads the "touhouweapons" asset bundle from the folder holding this assembly, sorts its prefabs
 * and icon sprites into static fields by case-insensitive substrings of their names, and then
 * applies every Harmony patch in the assembly. Awake fills the fields in a fixed order: prefabs
 * from the bundle's GameObjects, sprites taken from SpriteRenderer prefabs, the bundle's own
 * Sprites, Texture2Ds wrapped as sprites while no Hakkero icon exists, and last three prefabs
 * fetched by exact asset name. AssignLoadedSprite keeps the first sprite for each slot, so earlier
 * sources win over later ones.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace TouhouWeaponsMod
{
    [BepInPlugin("com.ralsalor.touhouweapons", "Touhou Weapons", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Filled once in Awake and read by the GunControl patch; a null prefab means that weapon
        /// root is never built, and the other weapons' icons fall back to the Hakkero sprites when
        /// their own are null.
        /// </summary>
        public static GameObject MiniHakkeroPrefab;
        public static GameObject GoheiPrefab;
        public static GameObject DanmakuOrbPrefab;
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

        public static GameObject ReisenMegaphonePrefab;
        public static GameObject LunarWaveBeamPrefab;
        public static Sprite ReisenIcon;
        public static Sprite ReisenGlowIcon;

        void Awake()
        {
            // The path is this plugin DLL's directory plus the bundle file name; LoadFromFile
            // returns null when the file is missing or unreadable, and the null checks below then
            // skip all asset work.
            AssetBundle bundle = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "touhouweapons"));
            if (bundle != null)
            {
                GameObject[] allPrefabs = bundle.LoadAllAssets<GameObject>();
                foreach (GameObject p in allPrefabs)
                {
                    Logger.LogInfo("[TouhouWeapons] Found Prefab: " + p.name);
                    // Lowercased so every keyword test is case-insensitive; the first matching
                    // branch wins, e.g. "SakuyaHandKnife" matches "sakuyahand" and never reaches
                    // the thrown-knife test, and any name containing "orb" becomes the danmaku orb
                    // unless "hakkero" or "gohei" matched first.
                    string pname = p.name.ToLower();
                    
                    // Extract sprite from SpriteRenderer so Magenta/Black is fixed
                    SpriteRenderer sr = p.GetComponent<SpriteRenderer>();
                    // A prefab with a SpriteRenderer and sprite is used only as an icon source:
                    // its sprite takes the prefab's name so AssignLoadedSprite can match keywords,
                    // and the else-if chain keeps it out of every prefab field.
                    if (sr != null && sr.sprite != null)
                    {
                        sr.sprite.name = p.name;
                        AssignLoadedSprite(sr.sprite);
                        Logger.LogInfo("[TouhouWeapons] Extracted Icon Sprite from Prefab: " + p.name);
                    }
                    else if (pname.Contains("hakkero"))
                    {
                        MiniHakkeroPrefab = p;
                    }
                    else if (pname.Contains("gohei"))
                    {
                        GoheiPrefab = p;
                    }
                    else if (pname.Contains("danmaku") || pname.Contains("orb"))
                    {
                        DanmakuOrbPrefab = p;
                    }
                    else if (pname.Contains("sakuyahand") || pname.Contains("handknife"))
                    {
                        SakuyaHandPrefab = p;
                    }
                    else if (pname.Contains("sakuyathrown") || pname.Contains("thrownknife"))
                    {
                        SakuyaKnifePrefab = p;
                    }
                    else if (pname.Contains("okuurod") || pname.Contains("controlrod"))
                    {
                        OkuuRodPrefab = p;
                    }
                    else if (pname.Contains("okuubeam") || pname.Contains("nuclearbeam"))
                    {
                        OkuuBeamPrefab = p;
                    }
                    else if (pname.Contains("reisen") || pname.Contains("megaphone"))
                    {
                        ReisenMegaphonePrefab = p;
                    }
                    else if (pname.Contains("lunarwave") || pname.Contains("wavebeam"))
                    {
                        LunarWaveBeamPrefab = p;
                    }
                }

                // These run after the SpriteRenderer sprites, so a slot already filled from a
                // prefab keeps that earlier sprite.
                Sprite[] allSprites = bundle.LoadAllAssets<Sprite>();
                foreach (Sprite s in allSprites)
                {
                    Logger.LogInfo("[TouhouWeapons] Found Sprite: " + s.name);
                    AssignLoadedSprite(s);
                }

                // Runs only while HakkeroIcon is still null; each texture whose name holds one of
                // the four keywords is wrapped in a sprite covering the full texture with a
                // centred pivot and routed by name. A texture named like "icon_frame" matches no
                // group in AssignLoadedSprite and is dropped.
                if (HakkeroIcon == null)
                {
                    Texture2D[] allTextures = bundle.LoadAllAssets<Texture2D>();
                    foreach (Texture2D t in allTextures)
                    {
                        string tname = t.name.ToLower();
                        if (tname.Contains("hakkero") || tname.Contains("gohei") || tname.Contains("icon") || tname.Contains("glow"))
                        {
                            Logger.LogInfo("[TouhouWeapons] Converted Texture2D to Sprite: " + t.name);
                            Sprite convertedSprite = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f));
                            convertedSprite.name = t.name;
                            AssignLoadedSprite(convertedSprite);
                        }
                    }
                }
            }

            // The same conversion, reached only if the pass above still left HakkeroIcon null;
            // since AssignLoadedSprite never overwrites a filled slot, sprites made here can only
            // fill slots that are still empty.
            if (bundle != null && HakkeroIcon == null)
            {
                Texture2D[] allTextures = bundle.LoadAllAssets<Texture2D>();
                foreach (Texture2D t in allTextures)
                {
                    string tname = t.name.ToLower();
                    if (tname.Contains("hakkero") || tname.Contains("gohei") || tname.Contains("icon") || tname.Contains("glow"))
                    {
                        Logger.LogInfo("[TouhouWeapons] Converting Texture2D to Sprite: " + t.name);
                        Sprite convertedSprite = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f));
                        convertedSprite.name = t.name;
                        AssignLoadedSprite(convertedSprite);
                    }
                }
            }

            if (bundle != null)
            {
                // These exact-name loads win over the keyword scan for these three fields; a name
                // the bundle lacks keeps what the scan stored.
                MiniHakkeroPrefab = bundle.LoadAsset<GameObject>("MiniHakkeroWeapon") ?? MiniHakkeroPrefab;
                GoheiPrefab = bundle.LoadAsset<GameObject>("GoheiWeapon") ?? GoheiPrefab;
                DanmakuOrbPrefab = bundle.LoadAsset<GameObject>("DanmakuOrb") ?? DanmakuOrbPrefab;
                Logger.LogInfo("Loaded MiniHakkero, Gohei, and DanmakuOrb from touhouweapons!");
            }
            else
            {
                Logger.LogError("Failed to load 'touhouweapons' AssetBundle!");
            }

            // Patching runs even when the bundle failed; the GunControl postfix then sees null
            // prefabs and builds no weapon roots.
            var harmony = new Harmony("com.ralsalor.touhouweapons");
            harmony.PatchAll();
        }

        /// <summary>
        /// Picks one of five icon pairs by lowercase name, testing knife/sakuya, gohei,
        /// okuu/nuclear, hakkero, then reisen/megaphone/lunar, and "glow" anywhere selects the glow
        /// slot. Each slot keeps its first sprite: "sakuya_gohei_glow" lands in KnifeGlowIcon, and
        /// a later "knife_glow" is ignored.
        /// </summary>
        private static void AssignLoadedSprite(Sprite s)
        {
            if (s == null)
            {
                return;
            }

            string lower = s.name.ToLower();
            if (lower.Contains("knife") || lower.Contains("sakuya"))
            {
                if (lower.Contains("glow"))
                {
                    if (KnifeGlowIcon == null)
                    {
                        KnifeGlowIcon = s;
                    }
                }
                else if (KnifeIcon == null)
                {
                    KnifeIcon = s;
                }
            }
            else if (lower.Contains("gohei"))
            {
                if (lower.Contains("glow"))
                {
                    if (GoheiGlowIcon == null)
                    {
                        GoheiGlowIcon = s;
                    }
                }
                else if (GoheiIcon == null)
                {
                    GoheiIcon = s;
                }
            }
            else if (lower.Contains("okuu") || lower.Contains("nuclear"))
            {
                if (lower.Contains("glow"))
                {
                    if (OkuuGlowIcon == null)
                    {
                        OkuuGlowIcon = s;
                    }
                }
                else if (OkuuIcon == null)
                {
                    OkuuIcon = s;
                }
            }
            else if (lower.Contains("hakkero"))
            {
                if (lower.Contains("glow"))
                {
                    if (HakkeroGlowIcon == null)
                    {
                        HakkeroGlowIcon = s;
                    }
                }
                else if (HakkeroIcon == null)
                {
                    HakkeroIcon = s;
                }
            }
            else if (lower.Contains("reisen") || lower.Contains("megaphone") || lower.Contains("lunar"))
            {
                if (lower.Contains("glow"))
                {
                    if (ReisenGlowIcon == null)
                    {
                        ReisenGlowIcon = s;
                    }
                }
                else if (ReisenIcon == null)
                {
                    ReisenIcon = s;
                }
            }
        }
    }
}
