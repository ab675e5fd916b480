/*
 * Harmony postfix on GunControl's Start and NoWeapon that, each time either runs, clears the
 * custom slot state, builds up to five hidden weapon roots under the GunControl and keeps them in
 * step with the controller's enable state. CreateCustomWeaponRoot makes each root, instantiating a
 * prefab as a "WeaponModel" child on the layer of the first slot's first weapon and, for the
 * megaphone, cloning that weapon as a stripped arm. Postfix then adds a per-weapon controller and,
 * when an icon exists, a CustomHUDIconKeeper before deactivating the root. CustomWeaponStateSync
 * reads the static fields to hide roots on disable and restore the equipped slot 7 or 8 weapon on
 * enable.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace TouhouWeaponsMod
{
    [HarmonyPatch(typeof(GunControl), "NoWeapon")]
    public static class GunControl_NoWeapon_Patch
    {
        static void Postfix()
        {
            // Clearing both flags stops the Update postfix from re-showing the custom roots on the
            // next frame.
            GunControl_Start_Patch.IsSlot7Equipped = false;
            GunControl_Start_Patch.IsSlot8Equipped = false;

            // Hide custom roots if deactivated
            if (GunControl_Start_Patch.ActiveHakkero != null) GunControl_Start_Patch.ActiveHakkero.SetActive(false);
            if (GunControl_Start_Patch.ActiveGohei != null) GunControl_Start_Patch.ActiveGohei.SetActive(false);
            if (GunControl_Start_Patch.ActiveKnives != null) GunControl_Start_Patch.ActiveKnives.SetActive(false);
            if (GunControl_Start_Patch.ActiveOkuuRod != null) GunControl_Start_Patch.ActiveOkuuRod.SetActive(false);
        }
    }

    [HarmonyPatch(typeof(GunControl))]
    public static class GunControl_Start_Patch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(GunControl), "Start");
            yield return AccessTools.Method(typeof(GunControl), "NoWeapon");
        }

        /// <summary>
        /// Shared state read by CustomWeaponStateSync; Postfix resets both slot flags, both
        /// variations and the Hakkero, Gohei and Okuu references on every run before rebuilding.
        /// </summary>
        public static GameObject ActiveHakkero;
        public static GameObject ActiveGohei;
        public static bool IsSlot7Equipped = false;
        public static int Slot7Variation = 0;
        public static GameObject ActiveKnives;
        public static GameObject ActiveOkuuRod;
        public static bool IsSlot8Equipped = false;
        /// <summary>
        /// Looked up from every loaded GameObject, inactive ones and assets included, by a name
        /// holding both "explosion" and "malicious"; stays null if none exists, and the scan
        /// repeats on each later run until one is found.
        /// </summary>
        public static GameObject MaliciousExplosionPrefab;
        public static GameObject ActiveReisen;
        public static int Slot8Variation = 0;

        /// <summary>
        /// Weapons are built in a fixed order (Okuu rod, knives, Hakkero, gohei, megaphone), each
        /// only when its prefab loaded, and each root ends deactivated so nothing shows until an
        /// equip path turns it on.
        /// </summary>
        static void Postfix(GunControl __instance)
        {
            // Mirrors the controller's own disable and enable onto the custom roots; added once.
            if (__instance.GetComponent<CustomWeaponStateSync>() == null) __instance.gameObject.AddComponent<CustomWeaponStateSync>();

            if (__instance == null || __instance.transform == null)
            {
                return;
            }

            // A rebuild replaces the roots of the run before.
            foreach (GameObject oldRoot in new[] { ActiveHakkero, ActiveGohei, ActiveKnives, ActiveOkuuRod, ActiveReisen })
            {
                if (oldRoot != null) UnityEngine.Object.Destroy(oldRoot);
            }

            // Starting from cleared flags means a rebuild begins with no custom slot selected.
            IsSlot7Equipped = false;
            Slot7Variation = 0;
            Slot8Variation = 0;
            ActiveHakkero = null;
            ActiveGohei = null;
            IsSlot8Equipped = false;
            ActiveOkuuRod = null;

            if (MaliciousExplosionPrefab == null)
            {
                GameObject[] allObjects = Resources.FindObjectsOfTypeAll<GameObject>();
                foreach (GameObject go in allObjects)
                {
                    if (go != null && go.name.ToLower().Contains("explosion") && go.name.ToLower().Contains("malicious"))
                    {
                        MaliciousExplosionPrefab = go;
                        break;
                    }
                }
            }

            if (Plugin.OkuuRodPrefab != null)
            {
                // Offsets are local to the new root, which sits at the GunControl's origin; (0.42,
                // -0.35, 0.70) places the model right of, below and ahead of it.
                ActiveOkuuRod = CreateCustomWeaponRoot(__instance, "OkuuControlRodWeapon", Plugin.OkuuRodPrefab, new Vector3(0.42f, -0.35f, 0.70f), false);
                if (ActiveOkuuRod != null)
                {
                    OkuuControlRodController okuuController = ActiveOkuuRod.AddComponent<OkuuControlRodController>();
                    okuuController.modelTransform = ActiveOkuuRod.transform.Find("WeaponModel");

                    // Missing Okuu icons fall back to the Hakkero pair; with no main icon at all
                    // no keeper is added, otherwise the HUD gets an orange tint.
                    Sprite targetIcon = Plugin.OkuuIcon != null ? Plugin.OkuuIcon : Plugin.HakkeroIcon;
                    if (targetIcon != null)
                    {
                        CustomHUDIconKeeper hudkeeper = ActiveOkuuRod.AddComponent<CustomHUDIconKeeper>();
                        hudkeeper.mainIcon = targetIcon;
                        hudkeeper.glowIcon = Plugin.OkuuGlowIcon != null ? Plugin.OkuuGlowIcon : Plugin.HakkeroGlowIcon;
                        hudkeeper.hudColor = new Color(1f, 0.45f, 0.1f);
                    }

                    // Components are added first so they exist on the root once an equip path
                    // calls SetActive(true), as OnEnable below does for slot 8.
                    ActiveOkuuRod.SetActive(false);
                }
            }

            if (Plugin.SakuyaHandPrefab != null)
            {
                ActiveKnives = CreateCustomWeaponRoot(__instance, "SakuyaKnivesWeapon", Plugin.SakuyaHandPrefab, new Vector3(0.35f, -0.30f, 0.60f), false);
                if (ActiveKnives != null)
                {
                    SakuyaKnivesController sakuyaController = ActiveKnives.AddComponent<SakuyaKnivesController>();
                    sakuyaController.modelTransform = ActiveKnives.transform.Find("WeaponModel");

                    Sprite targetIcon = Plugin.KnifeIcon != null ? Plugin.KnifeIcon : Plugin.HakkeroIcon;
                    if (targetIcon != null)
                    {
                        CustomHUDIconKeeper hudkeeper = ActiveKnives.AddComponent<CustomHUDIconKeeper>();
                        hudkeeper.mainIcon = targetIcon;
                        hudkeeper.glowIcon = Plugin.KnifeGlowIcon != null ? Plugin.KnifeGlowIcon : Plugin.HakkeroGlowIcon;
                        hudkeeper.hudColor = new Color(0.25f, 1f, 0.4f);
                    }

                    ActiveKnives.SetActive(false);
                }
            }

            if (Plugin.MiniHakkeroPrefab != null)
            {
                ActiveHakkero = CreateCustomWeaponRoot(__instance, "MiniHakkeroWeapon", Plugin.MiniHakkeroPrefab, new Vector3(0.32f, -0.26f, 0.62f), false);
                if (ActiveHakkero != null)
                {
                    // Inactive children are included; any part whose name contains "inner",
                    // "outer" or "beam", such as "OuterRing" or "BeamCore", is hidden when the
                    // root is built.
                    foreach (Transform child in ActiveHakkero.GetComponentsInChildren<Transform>(true))
                    {
                        if (child == null)
                        {
                            continue;
                        }
                        string childName = child.name.ToLower();
                        if (childName.Contains("inner") || childName.Contains("outer") || childName.Contains("beam"))
                        {
                            child.gameObject.SetActive(false);
                        }
                    }

                    MasterSparkHold holdController = ActiveHakkero.AddComponent<MasterSparkHold>();
                    // Unlike the other controllers, which get the "WeaponModel" child, this one is
                    // given the root itself.
                    holdController.modelTransform = ActiveHakkero.transform;

                    // No fallback here: without HakkeroIcon the Hakkero gets no icon keeper, and
                    // no hudColor is assigned.
                    if (Plugin.HakkeroIcon != null)
                    {
                        CustomHUDIconKeeper hudkeeper = ActiveHakkero.AddComponent<CustomHUDIconKeeper>();
                        hudkeeper.mainIcon = Plugin.HakkeroIcon;
                        hudkeeper.glowIcon = Plugin.HakkeroGlowIcon;
                    }

                    ActiveHakkero.SetActive(false);
                }
            }

            if (Plugin.GoheiPrefab != null)
            {
                ActiveGohei = CreateCustomWeaponRoot(__instance, "GoheiWeapon", Plugin.GoheiPrefab, new Vector3(0.42f, -0.35f, 0.75f), false);
                if (ActiveGohei != null)
                {
                    GoheiWeaponController goheiController = ActiveGohei.AddComponent<GoheiWeaponController>();
                    goheiController.modelTransform = ActiveGohei.transform.Find("WeaponModel");
                    if (goheiController.modelTransform != null)
                    {
                        // Uniform 2.4x scale on the model only; if no "WeaponModel" child exists
                        // the controller keeps a null modelTransform and scaling is skipped.
                        goheiController.modelTransform.localScale = Vector3.one * 2.40f;
                    }

                    Sprite targetIcon = Plugin.GoheiIcon != null ? Plugin.GoheiIcon : Plugin.HakkeroIcon;
                    if (targetIcon != null)
                    {
                        CustomHUDIconKeeper hudkeeper = ActiveGohei.AddComponent<CustomHUDIconKeeper>();
                        hudkeeper.mainIcon = targetIcon;
                        hudkeeper.glowIcon = Plugin.GoheiGlowIcon != null ? Plugin.GoheiGlowIcon : Plugin.HakkeroGlowIcon;
                    }

                    ActiveGohei.SetActive(false);
                }
            }

            if (Plugin.ReisenMegaphonePrefab != null)
            {
                // Passing true makes CreateCustomWeaponRoot also clone the first slot weapon as a
                // "V1RightArm" child.
                ActiveReisen = CreateCustomWeaponRoot(
                    __instance,
                    "ReisenMegaphoneWeapon",
                    Plugin.ReisenMegaphonePrefab,
                    new Vector3(0.32f, -0.26f, 0.65f),
                    true
                );

                // Replaces the placement set during cloning (0.281, -0.268, 0.839, rotated, scale
                // 0.15) with a near-origin position, no rotation and unit scale.
                Transform arm = ActiveReisen.transform.Find("V1RightArm");
                if (arm != null)
                {
                    arm.localPosition = new Vector3(0.02f, -0.06f, 0.05f);
                    arm.localRotation = Quaternion.identity;
                    arm.localScale = Vector3.one;

                    // Each animator is forced on, advanced one second by Update(1f) and then
                    // frozen with speed 0, so the arm holds the pose reached after that second.
                    Animator[] animators = arm.GetComponentsInChildren<Animator>(true);
                    foreach (Animator anim in animators)
                    {
                        if (anim != null)
                        {
                            anim.enabled = true;
                            anim.Update(1f);
                            anim.speed = 0f;
                        }
                    }
                }

                if (ActiveReisen != null)
                {
                    // Stops every AudioSource under the root and keeps them from playing on
                    // activation; the arm's own sources were already destroyed during cloning, so
                    // this reaches the prefab copy's sources.
                    AudioSource[] sounds = ActiveReisen.GetComponentsInChildren<AudioSource>(true);
                    foreach (AudioSource audio in sounds)
                    {
                        if (audio != null)
                        {
                            audio.playOnAwake = false;
                            audio.Stop();
                        }
                    }
                }

                // Removes the first V1HandPoser found under the root, which includes the one
                // CreateCustomWeaponRoot added to the arm.
                V1HandPoser existingPoser = ActiveReisen.GetComponentInChildren<V1HandPoser>(true);
                if (existingPoser != null)
                {
                    Object.DestroyImmediate(existingPoser);
                }

                ReisenMegaphoneController reisenController = ActiveReisen.AddComponent<ReisenMegaphoneController>();
                // The root holds both "WeaponModel" and "V1RightArm", so the controller's
                // transform covers both.
                reisenController.modelTransform = ActiveReisen.transform;

                Sprite targetIcon = Plugin.ReisenIcon != null ? Plugin.ReisenIcon : Plugin.HakkeroIcon;
                if (targetIcon != null)
                {
                    CustomHUDIconKeeper hudkeeper = ActiveReisen.AddComponent<CustomHUDIconKeeper>();
                    hudkeeper.mainIcon = targetIcon;
                    hudkeeper.glowIcon = Plugin.ReisenGlowIcon != null ? Plugin.ReisenGlowIcon : Plugin.HakkeroGlowIcon;
                    hudkeeper.hudColor = Color.white;
                }

                ActiveReisen.SetActive(false);
            }
        }

        /// <summary>
        /// Returns null when the controller or prefab is missing; otherwise an empty root named
        /// rootName under the GunControl holding the prefab copy and, when includeArm is true, a
        /// cloned arm. Both take the layer of gc.slots' first weapon, or 13 when that weapon is
        /// absent.
        /// </summary>
        private static GameObject CreateCustomWeaponRoot(GunControl gc, string rootName, GameObject prefab, Vector3 modelOffset, bool includeArm)
        {
            if (gc == null || gc.transform == null || prefab == null)
            {
                return null;
            }

            GameObject root = new GameObject(rootName);
            // Passing false keeps local position, rotation and scale at identity relative to the
            // GunControl rather than preserving the new object's world pose.
            root.transform.SetParent(gc.transform, false);

            int layer = 13;
            if (gc.slots != null && gc.slots.Count > 0 && gc.slots.ElementAt(0) != null && gc.slots.ElementAt(0).Count > 0 && gc.slots.ElementAt(0).ElementAt(0) != null)
            {
                layer = gc.slots.ElementAt(0).ElementAt(0).layer;
            }

            GameObject model = Object.Instantiate(prefab, root.transform);
            if (model != null)
            {
                model.name = "WeaponModel";
                model.transform.localPosition = modelOffset;
                model.transform.localRotation = Quaternion.identity;
                // Instantiate keeps the prefab's own layers, so every descendant, inactive ones
                // included, is moved to the chosen layer.
                foreach (Transform child in model.GetComponentsInChildren<Transform>(true))
                {
                    if (child != null)
                    {
                        child.gameObject.layer = layer;
                    }
                }
            }

            if (includeArm && gc.slots != null && gc.slots.Count > 0 && gc.slots.ElementAt(0) != null && gc.slots.ElementAt(0).Count > 0)
            {
                GameObject vanillaRightArm = gc.slots.ElementAt(0).ElementAt(0);
                if (vanillaRightArm != null)
                {
                    // The clone carries all of the source weapon's components and children; the
                    // loops below remove its scripts, sound, UI, lights and effects and hide its
                    // non-arm meshes.
                    GameObject armObj = Object.Instantiate(vanillaRightArm, root.transform);
                    armObj.name = "V1RightArm";
                    armObj.SetActive(true);
                    armObj.transform.localPosition = new Vector3(0.281f, -0.268f, 0.839f);
                    armObj.transform.localRotation = Quaternion.Euler(270f, 103.360f, 0f);
                    armObj.transform.localScale = Vector3.one * 0.15f;

                    foreach (Transform child in armObj.GetComponentsInChildren<Transform>(true))
                    {
                        if (child != null)
                        {
                            child.gameObject.layer = layer;
                        }
                    }

                    // DestroyImmediate takes effect at once, so each later GetComponentsInChildren
                    // sees only what survived; removing a Canvas, particle system, sprite or line
                    // renderer deletes its whole GameObject with its children, which can also take
                    // components a later loop would have found.
                    MonoBehaviour[] scripts = armObj.GetComponentsInChildren<MonoBehaviour>(true);
                    foreach (MonoBehaviour s in scripts)
                    {
                        if (s != null)
                        {
                            Object.DestroyImmediate(s);
                        }
                    }

                    AudioSource[] allSounds = armObj.GetComponentsInChildren<AudioSource>(true);
                    foreach (AudioSource src in allSounds)
                    {
                        if (src != null)
                        {
                            Object.DestroyImmediate(src);
                        }
                    }

                    Canvas[] allCanvases = armObj.GetComponentsInChildren<Canvas>(true);
                    foreach (Canvas c in allCanvases)
                    {
                        if (c != null && c.gameObject != null)
                        {
                            Object.DestroyImmediate(c.gameObject);
                        }
                    }

                    Light[] allLights = armObj.GetComponentsInChildren<Light>(true);
                    foreach (Light l in allLights)
                    {
                        if (l != null)
                        {
                            Object.DestroyImmediate(l);
                        }
                    }

                    ParticleSystem[] allParticles = armObj.GetComponentsInChildren<ParticleSystem>(true);
                    foreach (ParticleSystem ps in allParticles)
                    {
                        if (ps != null)
                        {
                            Object.DestroyImmediate(ps.gameObject);
                        }
                    }

                    SpriteRenderer[] allSprites = armObj.GetComponentsInChildren<SpriteRenderer>(true);
                    foreach (SpriteRenderer sr in allSprites)
                    {
                        if (sr != null)
                        {
                            Object.DestroyImmediate(sr.gameObject);
                        }
                    }

                    LineRenderer[] allLines = armObj.GetComponentsInChildren<LineRenderer>(true);
                    foreach (LineRenderer lr in allLines)
                    {
                        if (lr != null)
                        {
                            Object.DestroyImmediate(lr.gameObject);
                        }
                    }

                    // Animators are kept and forced running at normal speed; the megaphone path
                    // later advances and freezes them.
                    Animator[] allAnimators = armObj.GetComponentsInChildren<Animator>(true);
                    foreach (Animator anim in allAnimators)
                    {
                        if (anim != null)
                        {
                            anim.enabled = true;
                            anim.speed = 1f;
                        }
                    }

                    // Plain meshes are hidden, not removed.
                    MeshRenderer[] allMeshes = armObj.GetComponentsInChildren<MeshRenderer>(true);
                    foreach (MeshRenderer mr in allMeshes)
                    {
                        if (mr != null)
                        {
                            mr.enabled = false;
                        }
                    }

                    SkinnedMeshRenderer[] allSkinned = armObj.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                    foreach (SkinnedMeshRenderer smr in allSkinned)
                    {
                        if (smr != null)
                        {
                            // A skinned mesh stays visible only if its name lacks both "revolver"
                            // and "gun": "RightArm" is shown while "RevolverBody" and "GunBarrel"
                            // are hidden. Shown ones get updateWhenOffscreen so their skinning
                            // keeps updating regardless of culling.
                            bool isTargetArm = !smr.name.ToLower().Contains("revolver") && !smr.name.ToLower().Contains("gun");
                            smr.enabled = isTargetArm;
                            if (isTargetArm)
                            {
                                smr.updateWhenOffscreen = true;
                            }
                        }
                    }

                    // Curls rise from thumb 12 to pinky 30; bendAxis ends as (0, 0, 1), the later
                    // of its two assignments.
                    V1HandPoser v1Poser = armObj.AddComponent<V1HandPoser>();
                    v1Poser.bendAxis = new Vector3(0f, 0f, -1f);
                    v1Poser.thumbCurl = 12f;
                    v1Poser.indexCurl = 22f;
                    v1Poser.middleCurl = 25f;
                    v1Poser.ringCurl = 28f;
                    v1Poser.pinkyCurl = 30f;
                    v1Poser.bendAxis = new Vector3(0f, 0f, 1f);
                }
            }

            return root;
        }

        /// <summary>
        /// Lives on the GunControl's GameObject, so Unity calls these hooks whenever that object or
        /// this component is switched off or on.
        /// </summary>
        public class CustomWeaponStateSync : MonoBehaviour
        {
            /// <summary>
            /// Hides the Hakkero, gohei, knives and Okuu roots when the controller goes off,
            /// skipping any that were never built.
            /// </summary>
            void OnDisable()
            {
                if (GunControl_Start_Patch.ActiveHakkero != null)
                {
                    GunControl_Start_Patch.ActiveHakkero.SetActive(false);
                }
                if (GunControl_Start_Patch.ActiveGohei != null)
                {
                    GunControl_Start_Patch.ActiveGohei.SetActive(false);
                }
                if (GunControl_Start_Patch.ActiveKnives != null)
                {
                    GunControl_Start_Patch.ActiveKnives.SetActive(false);
                }
                if (GunControl_Start_Patch.ActiveOkuuRod != null)
                {
                    GunControl_Start_Patch.ActiveOkuuRod.SetActive(false);
                }
            }

            void OnEnable()
            {
                // Nothing is restored while the player is dead.
                if (MonoSingleton<NewMovement>.Instance != null && MonoSingleton<NewMovement>.Instance.dead)
                {
                    return;
                }

                GunControl gc = GetComponent<GunControl>();
                // Slot 7 takes precedence and its visibility is handed to GunControl_Update_Patch;
                // for slot 8 the controller's current weapon is hidden and the Okuu rod shown, and
                // a null Okuu root leaves everything as it is.
                if (GunControl_Start_Patch.IsSlot7Equipped)
                {
                    GunControl_Update_Patch.UpdateSlot7ActiveState(gc);
                }
                else if (GunControl_Start_Patch.IsSlot8Equipped)
                {
                    if (GunControl_Start_Patch.ActiveOkuuRod != null)
                    {
                        if (gc != null && gc.currentWeapon != null)
                        {
                            gc.currentWeapon.SetActive(false);
                        }
                        GunControl_Start_Patch.ActiveOkuuRod.SetActive(true);
                    }
                }
            }
        }
    }
}
