/*
 * Adds two extra weapon slots on top of the game's gun handling and supplies the behaviours of the
 * models they show. A Harmony postfix on GunControl.Update reads keys each frame and sets the
 * equipped flags and variation indices held as statics on GunControl_Start_Patch. It then hides
 * the current firearm and shows only the model object whose variation matches. Once a model object
 * is active, its own component's Update reads fire input and spawns projectiles from prefabs held
 * as statics on Plugin. All aiming uses the CameraController singleton's transform.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace TouhouWeaponsMod
{
    /// <summary>
    /// Runs after every GunControl.Update. The checks run in a fixed order: death, input lock,
    /// resume after lock, slot keys, variation key, standard weapon keys, then per-frame
    /// enforcement. Each early return ends this frame's handling, so one key press is acted on at
    /// most once.
    /// </summary>
    [HarmonyPatch(typeof(GunControl), "Update")]
    public static class GunControl_Update_Patch
    {
        /// <summary>
        /// Set on any frame where input is locked and consumed on the first unlocked frame. That
        /// lets the remembered slot be shown again after a shop or lock.
        /// </summary>
        private static bool wasBlocked;

        private static void Postfix(GunControl __instance)
        {
            if (__instance == null) return;

            // Handle player death cleanup
            if (MonoSingleton<NewMovement>.Instance != null && MonoSingleton<NewMovement>.Instance.dead)
            {
                // Both flags are cleared, not just hidden, so after respawning neither slot comes
                // back until 7 or 8 is pressed again.
                GunControl_Start_Patch.IsSlot7Equipped = false;
                GunControl_Start_Patch.IsSlot8Equipped = false;
                HideSlot7();
                HideSlot8();
                return;
            }

            // Do not intercept when player has no weapons, is shopping, or input is locked
            bool inputLocked = false;
            // Having no weapons counts as locked by itself. Shopping and PlayerInputLocked are
            // only checked when the player has weapons.
            if (!__instance.noWeapons)
            {
                if (MonoSingleton<FistControl>.Instance != null && MonoSingleton<FistControl>.Instance.shopping)
                {
                    inputLocked = true;
                }
                else if (GameStateManager.Instance != null && GameStateManager.Instance.PlayerInputLocked)
                {
                    inputLocked = true;
                }
            }
            else
            {
                inputLocked = true;
            }

            // Only the models are hidden here and the equipped flags are kept, so the slot that
            // was out can be restored once input unlocks.
            if (inputLocked)
            {
                HideSlot7();
                HideSlot8();
                wasBlocked = true;
                return;
            }

            // Restore items when returning from shop or locked input
            if (wasBlocked)
            {
                // On the first unlocked frame the remembered slot is re-applied and the method
                // returns before reading keys. A key pressed on exactly that frame is therefore
                // ignored. If both flags were set, slot 7 wins.
                wasBlocked = false;
                if (GunControl_Start_Patch.IsSlot7Equipped)
                {
                    UpdateSlot7ActiveState(__instance);
                }
                else if (GunControl_Start_Patch.IsSlot8Equipped)
                {
                    UpdateSlot8ActiveState(__instance);
                }
                return;
            }

            // Keys for slot selection and variation toggles
            bool s7Press = Input.GetKeyDown(KeyCode.Alpha7);
            bool s8Press = Input.GetKeyDown(KeyCode.Alpha8);

            // Either the E key or the bound NextVariation action counts as a variation press.
            bool nextPress = Input.GetKeyDown(KeyCode.E);
            if (!nextPress && MonoSingleton<InputManager>.Instance != null)
            {
                if (MonoSingleton<InputManager>.Instance.InputSource.NextVariation.WasPerformedThisFrame)
                {
                    nextPress = true;
                }
            }

            // Handle Slot 8 switching and toggling
            if (s8Press)
            {
                // Equipping slot 8 first unequips slot 7, so at most one extra slot is out at a
                // time.
                if (GunControl_Start_Patch.IsSlot7Equipped)
                {
                    GunControl_Start_Patch.IsSlot7Equipped = false;
                    HideSlot7();
                }

                if (!GunControl_Start_Patch.IsSlot8Equipped)
                {
                    GunControl_Start_Patch.IsSlot8Equipped = true;
                    UpdateSlot8ActiveState(__instance);
                }
                else
                {
                    // Cycling needs both slot 8 models. If one is missing, pressing 8 again while
                    // equipped does nothing.
                    if (GunControl_Start_Patch.ActiveOkuuRod != null && GunControl_Start_Patch.ActiveReisen != null)
                    {
                        // Alternates the index between 0 and 1: from 1, (1 + 1) % 2 gives 0.
                        GunControl_Start_Patch.Slot8Variation = (GunControl_Start_Patch.Slot8Variation + 1) % 2;
                        UpdateSlot8ActiveState(__instance);
                    }
                }
                // Returning here stops the same press from also reaching the slot 7 or standard
                // weapon checks below.
                return;
            }

            // The variation key cycles slot 8 only when both models exist. Otherwise execution
            // falls through to the checks below.
            if (GunControl_Start_Patch.IsSlot8Equipped && nextPress)
            {
                if (GunControl_Start_Patch.ActiveOkuuRod != null && GunControl_Start_Patch.ActiveReisen != null)
                {
                    GunControl_Start_Patch.Slot8Variation = (GunControl_Start_Patch.Slot8Variation + 1) % 2;
                    UpdateSlot8ActiveState(__instance);
                    return;
                }
            }

            // Handle Slot 7 switching and toggling
            if (s7Press)
            {
                // Mirror of the slot 8 handling: pressing 7 unequips slot 8 first.
                if (GunControl_Start_Patch.IsSlot8Equipped)
                {
                    GunControl_Start_Patch.IsSlot8Equipped = false;
                    HideSlot8();
                }

                if (!GunControl_Start_Patch.IsSlot7Equipped)
                {
                    GunControl_Start_Patch.IsSlot7Equipped = true;
                    UpdateSlot7ActiveState(__instance);
                }
                else
                {
                    // Unlike slot 8, slot 7 cycles with no check that the models exist. From 0 it
                    // goes to 1, then 2, and from 2 back to 0.
                    GunControl_Start_Patch.Slot7Variation = (GunControl_Start_Patch.Slot7Variation + 1) % 3;
                    UpdateSlot7ActiveState(__instance);
                }
                return;
            }

            if (GunControl_Start_Patch.IsSlot7Equipped && nextPress)
            {
                GunControl_Start_Patch.Slot7Variation = (GunControl_Start_Patch.Slot7Variation + 1) % 3;
                UpdateSlot7ActiveState(__instance);
                return;
            }

            // If player selects standard firearms (Alpha1 - Alpha6 or mouse scroll), disable sticks to restore standard weaponry
            if (GunControl_Start_Patch.IsSlot7Equipped || GunControl_Start_Patch.IsSlot8Equipped)
            {
                if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Alpha2) ||
                    Input.GetKeyDown(KeyCode.Alpha3) || Input.GetKeyDown(KeyCode.Alpha4) ||
                    Input.GetKeyDown(KeyCode.Alpha5) || Input.GetKeyDown(KeyCode.Alpha6) ||
                    Input.mouseScrollDelta.y != 0f)
                {
                    GunControl_Start_Patch.IsSlot7Equipped = false;
                    GunControl_Start_Patch.IsSlot8Equipped = false;
                    HideSlot7();
                    HideSlot8();
                    if (__instance.currentWeapon != null)
                    {
                        __instance.currentWeapon.SetActive(true);
                    }
                    return;
                }
            }

            // Enforce active state visibility (only active variation visible, firearm hidden)
            if (GunControl_Start_Patch.IsSlot7Equipped)
            {
                UpdateSlot7ActiveState(__instance);
            }
            else if (GunControl_Start_Patch.IsSlot8Equipped)
            {
                UpdateSlot8ActiveState(__instance);
            }
        }

        /// <summary>
        /// Hides the current firearm, then shows the slot 8 model whose index equals
        /// Slot8Variation: 0 for ActiveOkuuRod, 1 for ActiveReisen. Any other index hides both.
        /// </summary>
        public static void UpdateSlot8ActiveState(GunControl gc)
        {
            // The activeSelf check skips the SetActive call when the firearm is already hidden,
            // which is the usual case on every frame after the first.
            if (gc != null && gc.currentWeapon != null && gc.currentWeapon.activeSelf)
            {
                gc.currentWeapon.SetActive(false);
            }

            if (GunControl_Start_Patch.ActiveOkuuRod != null)
            {
                GunControl_Start_Patch.ActiveOkuuRod.SetActive(GunControl_Start_Patch.Slot8Variation == 0);
            }

            if (GunControl_Start_Patch.ActiveReisen != null)
            {
                GunControl_Start_Patch.ActiveReisen.SetActive(GunControl_Start_Patch.Slot8Variation == 1);
            }
        }

        /// <summary>
        /// Hides all three slot 7 models without touching the equipped flag or the variation.
        /// Re-showing is left to UpdateSlot7ActiveState.
        /// </summary>
        private static void HideSlot7()
        {
            if (GunControl_Start_Patch.ActiveHakkero != null) GunControl_Start_Patch.ActiveHakkero.SetActive(false);
            if (GunControl_Start_Patch.ActiveGohei != null) GunControl_Start_Patch.ActiveGohei.SetActive(false);
            if (GunControl_Start_Patch.ActiveKnives != null) GunControl_Start_Patch.ActiveKnives.SetActive(false);
        }

        /// <summary>
        /// Hides both slot 8 models and leaves the flag and variation unchanged.
        /// </summary>
        private static void HideSlot8()
        {
            if (GunControl_Start_Patch.ActiveOkuuRod != null) GunControl_Start_Patch.ActiveOkuuRod.SetActive(false);
            if (GunControl_Start_Patch.ActiveReisen != null) GunControl_Start_Patch.ActiveReisen.SetActive(false);
        }

        /// <summary>
        /// Same scheme as slot 8 with three models: index 0 shows ActiveHakkero, 1 ActiveGohei and
        /// 2 ActiveKnives. At most one of them is visible.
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

    /// <summary>
    /// A beam that fires while the fire button is held. Starting the beam shows the beam children,
    /// plays audio and launches the player backwards. Every frame held, it pulses the beam,
    /// recolours the outer beam, kicks the model and shakes the camera, and every tickRate seconds
    /// it sphere-casts and damages enemies. Releasing the button or disabling the object hides the
    /// beam again.
    /// </summary>
    public class MasterSparkHold : MonoBehaviour
    {
        /// <summary>
        /// Damage per tick is damagePerSecond * tickRate, so the defaults give 10 * 0.1 = 1 damage
        /// every 0.1 s.
        /// </summary>
        public float damagePerSecond = 10.0f;
        public float tickRate = 0.1f;
        public float beamRadius = 2.6f;
        public float maxRange = 100.0f;
        public float rainbowSpeed = 3.5f;
        public float pulseSpeed = 25.0f;
        /// <summary>
        /// Local offset the model eases toward while firing. A negative z pulls it back toward the
        /// camera.
        /// </summary>
        public Vector3 recoilOffset = new Vector3(0f, 0f, -0.2f);

        public Transform modelTransform;
        private Transform innerBeam;
        private Transform outerBeam;
        private Renderer outerRenderer;
        private AudioSource audioSource;
        private Vector3 innerBaseScale;
        private Vector3 outerBaseScale;
        private Vector3 originalModelPos;

        private float tickTimer = 0f;
        private bool isFiring = false;
        /// <summary>
        /// Bitmask with bits 10 and 12 set, so the cast only hits colliders on those two layers.
        /// </summary>
        private LayerMask enemyLayer;

        void Start()
        {
            if (modelTransform == null)
            {
                modelTransform = transform;
            }
            // Captured once in Start and used as the rest pose for both the recoil lerp and the
            // return lerp.
            originalModelPos = modelTransform.localPosition;

            enemyLayer = (1 << 10) | (1 << 12);

            // The search includes inactive children and is case-insensitive. A name containing
            // both words is taken as inner, and when several children match, the last one found
            // wins. Both beams start hidden until firing.
            Transform[] allChildren = GetComponentsInChildren<Transform>(true);
            foreach (Transform child in allChildren)
            {
                string n = child.name.ToLower();
                if (n.Contains("inner"))
                {
                    innerBeam = child;
                    innerBaseScale = child.localScale;
                    child.gameObject.SetActive(false);
                }
                else if (n.Contains("outer"))
                {
                    outerBeam = child;
                    outerBaseScale = child.localScale;
                    outerRenderer = child.GetComponent<Renderer>();
                    child.gameObject.SetActive(false);
                }
            }

            audioSource = GetComponentInChildren<AudioSource>(true);
        }

        /// <summary>
        /// When slot switching deactivates the object mid-beam, this turns the beam and audio off
        /// and resets isFiring. The next enable then starts fresh, with a new launch.
        /// </summary>
        void OnDisable()
        {
            StopFiring();
        }

        void Update()
        {
            // The mouse button, the legacy Fire1 button and the InputManager's Fire1 action each
            // count as holding fire.
            bool leftMouseHeld = Input.GetMouseButton(0) || Input.GetButton("Fire1");
            if (MonoSingleton<InputManager>.Instance != null)
            {
                if (MonoSingleton<InputManager>.Instance.InputSource.Fire1.IsPressed)
                {
                    leftMouseHeld = true;
                }
            }

            // A time scale of zero, as when paused, takes the stop branch, so the beam cuts out
            // while paused.
            if (leftMouseHeld && Time.timeScale > 0.0f)
            {
                // StartFiring runs only on the transition into firing, so the launch and audio
                // Play happen once per hold, not every frame.
                if (!isFiring)
                {
                    StartFiring();
                }
                UpdateFiring();
            }
            else
            {
                if (isFiring)
                {
                    StopFiring();
                }
                if (modelTransform != null)
                {
                    // Eases back to rest at 10 * deltaTime per frame once fire is released.
                    modelTransform.localPosition = Vector3.Lerp(modelTransform.localPosition, originalModelPos, Time.deltaTime * 10.0f);
                }
            }
        }

        private void StartFiring()
        {
            isFiring = true;
            // Starting the timer at tickRate makes the first UpdateFiring call reach the
            // threshold, so damage lands on the very first frame of the beam.
            tickTimer = tickRate;

            if (innerBeam != null) innerBeam.gameObject.SetActive(true);
            if (outerBeam != null) outerBeam.gameObject.SetActive(true);
            if (audioSource != null) audioSource.Play();

            if (MonoSingleton<NewMovement>.Instance != null && MonoSingleton<CameraController>.Instance != null)
            {
                // Pushes the player opposite to the view direction with a vector of length 12.
                Vector3 recoil = -MonoSingleton<CameraController>.Instance.transform.forward * 12.0f;
                MonoSingleton<NewMovement>.Instance.Launch(recoil, 8.0f, false);
            }
        }

        private void UpdateFiring()
        {
            // Inner scale follows sin and outer follows cos, so the two pulse a quarter cycle
            // apart. Inner varies by ±12% and outer by ±15% across x and y only, so beam length
            // stays constant.
            float pulseCycle = 1.0f + Mathf.Sin(Time.time * pulseSpeed) * 0.12f;
            if (innerBeam != null)
            {
                innerBeam.localScale = new Vector3(innerBaseScale.x * pulseCycle, innerBaseScale.y * pulseCycle, innerBaseScale.z);
            }
            if (outerBeam != null)
            {
                float outerPulse = 1.0f + Mathf.Cos(Time.time * pulseSpeed) * 0.15f;
                outerBeam.localScale = new Vector3(outerBaseScale.x * outerPulse, outerBaseScale.y * outerPulse, outerBaseScale.z);
            }

            if (outerRenderer != null)
            {
                // Hue wraps every 1 / rainbowSpeed seconds, about 0.29 s at 3.5. Alpha is fixed at
                // 0.55.
                float hue = Mathf.Repeat(Time.time * rainbowSpeed, 1.0f);
                Color rainbowColor = Color.HSVToRGB(hue, 0.90f, 1.0f);
                rainbowColor.a = 0.55f;
                // Reading Renderer.material gives this renderer its own material instance, so the
                // colour change does not spread to other objects sharing the material.
                outerRenderer.material.color = rainbowColor;
            }

            if (modelTransform != null)
            {
                // Jitter of up to 0.02 units is added after the lerp, so the model shakes around
                // the recoil pose rather than settling on it.
                Vector3 jitter = UnityEngine.Random.insideUnitSphere * 0.02f;
                modelTransform.localPosition = Vector3.Lerp(modelTransform.localPosition, originalModelPos + recoilOffset, Time.deltaTime * 12.0f) + jitter;
            }

            if (MonoSingleton<CameraController>.Instance != null)
            {
                MonoSingleton<CameraController>.Instance.CameraShake(0.45f);
            }

            // The timer resets to zero instead of subtracting tickRate, so at most one tick fires
            // per frame. At 0.25 s frames that is 1 damage per frame, 4 per second rather than 10.
            tickTimer += Time.deltaTime;
            if (tickTimer >= tickRate)
            {
                tickTimer = 0f;
                DamageAndIgnite();
            }
        }

        private void StopFiring()
        {
            isFiring = false;
            if (innerBeam != null) innerBeam.gameObject.SetActive(false);
            if (outerBeam != null) outerBeam.gameObject.SetActive(false);
            if (audioSource != null && audioSource.isPlaying) audioSource.Stop();
        }

        /// <summary>
        /// Casts a sphere of beamRadius from the camera along its forward up to maxRange on the
        /// enemy layers. Each hit collider is resolved to its EnemyIdentifier, and each enemy is
        /// handled once per tick however many of its colliders the beam covers.
        /// </summary>
        private void DamageAndIgnite()
        {
            if (MonoSingleton<CameraController>.Instance == null)
                return;

            Transform cam = MonoSingleton<CameraController>.Instance.transform;
            RaycastHit[] hits = Physics.SphereCastAll(cam.position, beamRadius, cam.forward, maxRange, enemyLayer);

            float damage = damagePerSecond * tickRate;
            HashSet<EnemyIdentifier> hitEnemies = new HashSet<EnemyIdentifier>();
            foreach (RaycastHit hit in hits)
            {
                EnemyIdentifier enemy = hit.collider.GetComponentInParent<EnemyIdentifier>();
                if (enemy != null && !enemy.dead && hitEnemies.Add(enemy))
                {
                    bool wasAlive = !enemy.dead;
                    enemy.DeliverDamage(enemy.gameObject, cam.forward * 8.0f, hit.point, damage, true, 0f, gameObject, false, false);

                    // Ignites the first Flammable found under the enemy, passing 4.0 to Burn.
                    Flammable flammable = enemy.GetComponentInChildren<Flammable>();
                    if (flammable != null)
                    {
                        flammable.Burn(4.0f, false);
                    }

                    // Style points are awarded only when this tick's damage left the enemy dead.
                    if (wasAlive && enemy.dead)
                    {
                        if (MonoSingleton<StyleHUD>.Instance != null)
                        {
                            MonoSingleton<StyleHUD>.Instance.AddPoints(150, "<color=#d142f5>MASTER SPARKED</color><color=#FFFFFF>", gameObject, enemy, -1, "", "");
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// A staff with two independent cooldowns. Each primary press swings, parrying nearby hostile
    /// projectiles and hitting enemies in front. Holding secondary repeatedly fires fans of orb
    /// projectiles.
    /// </summary>
    public class GoheiWeaponController : MonoBehaviour
    {
        public float swingCooldown = 0.4f;
        public float danmakuCooldown = 0.32f;
        public float meleeDamage = 5.0f;
        public float meleeRange = 4.5f;
        public float parryRadius = 3.8f;
        public Transform modelTransform;

        private float swingTimer = 0f;
        private float danmakuTimer = 0f;
        private Quaternion restRotation;
        private Quaternion targetRotation;
        private AudioSource audioSource;
        private LayerMask enemyLayer;

        void Start()
        {
            if (modelTransform == null)
            {
                modelTransform = transform;
            }
            restRotation = modelTransform.localRotation;
            targetRotation = restRotation;
            enemyLayer = (1 << 10) | (1 << 12);
            audioSource = GetComponentInChildren<AudioSource>(true);
        }

        void Update()
        {
            // While paused, the method returns before the timers count down, so cooldowns are
            // frozen too.
            if (Time.timeScale <= 0f) return;

            // Timers keep decreasing while idle and go negative. Actions only test for <= 0.
            swingTimer -= Time.deltaTime;
            danmakuTimer -= Time.deltaTime;

            // Two-stage easing: the model chases targetRotation at 20 * deltaTime while the target
            // itself relaxes toward rest at 9 * deltaTime. A swing therefore snaps out and then
            // drifts home.
            modelTransform.localRotation = Quaternion.Slerp(modelTransform.localRotation, targetRotation, Time.deltaTime * 20.0f);
            targetRotation = Quaternion.Slerp(targetRotation, restRotation, Time.deltaTime * 9.0f);

            // GetMouseButtonDown fires only on the press frame, so holding the button does not
            // repeat swings.
            bool primFire = Input.GetMouseButtonDown(0);
            if (MonoSingleton<InputManager>.Instance != null && MonoSingleton<InputManager>.Instance.InputSource.Fire1.WasPerformedThisFrame)
            {
                primFire = true;
            }

            if (primFire && swingTimer <= 0f)
            {
                swingTimer = swingCooldown;
                PerformGoheiSwingAndParry();
            }

            // Unlike the swing, this is a held check. With a 0.32 s cooldown that gives about
            // three fans per second.
            bool secFire = Input.GetMouseButton(1);
            if (MonoSingleton<InputManager>.Instance != null && MonoSingleton<InputManager>.Instance.InputSource.Fire2.IsPressed)
            {
                secFire = true;
            }

            if (secFire && danmakuTimer <= 0f)
            {
                danmakuTimer = danmakuCooldown;
                FireDanmakuWave();
            }
        }

        private void PerformGoheiSwingAndParry()
        {
            // The swing pose is set relative to rest and applied gradually by the easing in
            // Update.
            targetRotation = restRotation * Quaternion.Euler(40.0f, -85.0f, 45.0f);
            if (audioSource != null) audioSource.Play();

            if (MonoSingleton<CameraController>.Instance == null) return;
            Transform cam = MonoSingleton<CameraController>.Instance.transform;
            // Both the parry and the melee checks are centred 2.2 units ahead of the camera.
            Vector3 swingCenter = cam.position + cam.forward * 2.2f;

            // This overlap uses no layer mask, so every collider within parryRadius is checked.
            // The Projectile is looked up on the collider's own object only, not its parents.
            Collider[] projectileColliders = Physics.OverlapSphere(swingCenter, parryRadius);
            foreach (Collider col in projectileColliders)
            {
                Projectile projectile = col.GetComponent<Projectile>();
                // Only hostile, deflectable projectiles are taken. Flipping friendly to true means
                // a later swing will not parry the same projectile again.
                if (projectile != null && !projectile.friendly && !projectile.undeflectable)
                {
                    // A parried projectile becomes the player's, moves 2.5 times faster, deals
                    // double damage and is turned to fly along the camera's view.
                    projectile.friendly = true;
                    projectile.playerBullet = true;
                    projectile.speed *= 2.5f;
                    projectile.damage *= 2.0f;
                    projectile.transform.forward = cam.forward;

                    if (MonoSingleton<TimeController>.Instance != null)
                    {
                        // The flash, the health call and the style points happen once per
                        // projectile, so parrying three at once triggers each three times.
                        MonoSingleton<TimeController>.Instance.ParryFlash();
                    }
                    if (MonoSingleton<NewMovement>.Instance != null)
                    {
                        MonoSingleton<NewMovement>.Instance.GetHealth(999, false, false, true);
                    }
                    if (MonoSingleton<StyleHUD>.Instance != null)
                    {
                        MonoSingleton<StyleHUD>.Instance.AddPoints(100, "<color=#6c14c9>LUNATIC PARRY</color><color=#FFFFFF>", gameObject, null, -1, "", "");
                    }
                }
            }

            // Melee uses the enemy layer mask and loops per collider; an enemy with several
            // colliders in range is hit, and heals the player, once per swing.
            Collider[] enemyColliders = Physics.OverlapSphere(swingCenter, meleeRange, enemyLayer);
            HashSet<EnemyIdentifier> hitEnemies = new HashSet<EnemyIdentifier>();
            foreach (Collider col in enemyColliders)
            {
                EnemyIdentifier enemy = col.GetComponentInParent<EnemyIdentifier>();
                if (enemy != null && !enemy.dead && hitEnemies.Add(enemy))
                {
                    bool wasAlive = !enemy.dead;
                    // Knockback is 30 times the camera forward. The hit point is the spot on the
                    // collider closest to the camera.
                    enemy.DeliverDamage(enemy.gameObject, cam.forward * 30.0f, col.ClosestPoint(cam.position), meleeDamage, true, 0f, gameObject, false, false);

                    if (MonoSingleton<NewMovement>.Instance != null)
                    {
                        // Each melee hit passes 15 to the player's GetHealth.
                        MonoSingleton<NewMovement>.Instance.GetHealth(15, true, false, true);
                    }

                    if (wasAlive && enemy.dead)
                    {
                        if (MonoSingleton<StyleHUD>.Instance != null)
                        {
                            MonoSingleton<StyleHUD>.Instance.AddPoints(120, "<color=#6316ab>PURIFIED</color><color=#FFFFFF>", gameObject, enemy, -1, "", "");
                        }
                    }
                }
            }
        }

        private void FireDanmakuWave()
        {
            // Without the orb prefab or a camera, the wave does nothing, but the cooldown has
            // already been spent.
            if (Plugin.DanmakuOrbPrefab == null || MonoSingleton<CameraController>.Instance == null) return;

            Transform cam = MonoSingleton<CameraController>.Instance.transform;
            // Five yaw offsets 8 degrees apart give a 32-degree fan centred on the view.
            float[] fanAngles = { -16.0f, -8.0f, 0.0f, 8.0f, 16.0f };

            foreach (float angle in fanAngles)
            {
                Quaternion spawnRot = cam.rotation * Quaternion.Euler(0f, angle, 0f);
                GameObject orb = UnityEngine.Object.Instantiate(Plugin.DanmakuOrbPrefab, cam.position + cam.forward * 0.9f, spawnRot);
                // Each orb is scaled to 2.5 times unit size, whatever scale the prefab had.
                orb.transform.localScale = Vector3.one * 2.5f;

                // Adding the component is what gives the spawned orb its movement, lifetime and
                // hit handling.
                orb.AddComponent<DanmakuOrbProjectile>();
            }
        }
    }

    /// <summary>
    /// A straight-flying orb that destroys itself after lifeTime. On trigger contact it damages a
    /// live enemy and is removed, and it is also removed on any solid non-enemy collider.
    /// </summary>
    public class DanmakuOrbProjectile : MonoBehaviour
    {
        public float speed = 55.0f;
        public float damage = 1.2f;
        public float lifeTime = 3.5f;

        void Start()
        {
            // Destruction is scheduled at spawn. At 55 units per second over 3.5 s, an orb travels
            // at most about 192 units.
            UnityEngine.Object.Destroy(gameObject, lifeTime);
        }

        void Update()
        {
            // Moves by speed * deltaTime along its own forward each frame, about 0.9 units at 60
            // fps.
            transform.position += transform.forward * speed * Time.deltaTime;
        }

        private void OnTriggerEnter(Collider other)
        {
            // Objects on layer 2 and other orbs are ignored, so orbs spawned together in one fan
            // do not destroy each other.
            if (other.gameObject.layer == 2 || other.GetComponent<DanmakuOrbProjectile>() != null)
            {
                return;
            }

            EnemyIdentifier enemy = other.GetComponentInParent<EnemyIdentifier>();
            if (enemy != null && !enemy.dead)
            {
                bool wasAlive = !enemy.dead;
                // Each orb deals damage once and then is destroyed below, so one orb never hits
                // twice.
                enemy.DeliverDamage(enemy.gameObject, transform.forward * 6.0f, transform.position, damage, false, 0f, gameObject, false, false);

                if (wasAlive && enemy.dead)
                {
                    if (MonoSingleton<StyleHUD>.Instance != null)
                    {
                        MonoSingleton<StyleHUD>.Instance.AddPoints(100, "<color=#ff1212>BULLET HELL</color><color=#FFFFFF>", gameObject, enemy, -1, "", "");
                    }
                }

                UnityEngine.Object.Destroy(gameObject);
            }
            else if (!other.isTrigger)
            {
                UnityEngine.Object.Destroy(gameObject);
            }
        }
    }

    /// <summary>
    /// Knives with two modes. Holding primary throws three-knife fans on a cooldown. Holding
    /// secondary places knives one by one in a ring around the view, up to maxSuspendedKnives.
    /// Releasing secondary aims every placed knife at the crosshair point and launches them
    /// together. Throwing is blocked while secondary is held.
    /// </summary>
    public class SakuyaKnivesController : MonoBehaviour
    {
        public float throwCooldown = 0.28f;
        public float suspendInterval = 0.08f;
        public int maxSuspendedKnives = 12;
        /// <summary>
        /// Holds the knives placed during the current charge until release. It is cleared after
        /// each release, and entries may refer to knives already destroyed.
        /// </summary>
        private List<SakuyaKnifeProjectile> suspendedKnives = new List<SakuyaKnifeProjectile>();

        public Transform modelTransform;
        private float throwTimer = 0f;
        private float suspendTimer = 0f;
        /// <summary>
        /// True while secondary is held. It blocks throwing, and its drop back to false is what
        /// triggers a release.
        /// </summary>
        private bool isChargingTimeStop = false;
        private Vector3 restPos;
        private AudioSource audioSource;

        void Start()
        {
            if (modelTransform == null)
            {
                modelTransform = transform;
            }
            restPos = modelTransform.localPosition;
            audioSource = GetComponentInChildren<AudioSource>(true);
        }

        /// <summary>
        /// Disabling mid-charge, as when switching weapons, releases the placed knives and clears
        /// the list, so the next charge starts an empty ring.
        /// </summary>
        void OnDisable()
        {
            if (isChargingTimeStop)
            {
                ReleaseSuspendedKnives();
            }
        }

        void Update()
        {
            if (Time.timeScale <= 0f) return;

            throwTimer -= Time.deltaTime;
            suspendTimer -= Time.deltaTime;

            if (modelTransform != null)
            {
                // Undoes the forward kick from a throw at 15 * deltaTime per frame.
                modelTransform.localPosition = Vector3.Lerp(modelTransform.localPosition, restPos, Time.deltaTime * 15.0f);
            }

            bool primFire = Input.GetMouseButton(0);
            if (MonoSingleton<InputManager>.Instance != null && MonoSingleton<InputManager>.Instance.InputSource.Fire1.IsPressed)
            {
                primFire = true;
            }

            // Held primary with a 0.28 s cooldown gives about 3.5 fans per second, but none while
            // charging.
            if (primFire && throwTimer <= 0f && !isChargingTimeStop)
            {
                throwTimer = throwCooldown;
                ThrowFanKnives();
            }

            bool secFire = Input.GetMouseButton(1);
            if (MonoSingleton<InputManager>.Instance != null && MonoSingleton<InputManager>.Instance.InputSource.Fire2.IsPressed)
            {
                secFire = true;
            }

            if (secFire)
            {
                isChargingTimeStop = true;
                // One knife every 0.08 s, so a full ring of 12 takes about 0.96 s. Further holding
                // adds nothing.
                if (suspendTimer <= 0f && suspendedKnives.Count < maxSuspendedKnives)
                {
                    suspendTimer = suspendInterval;
                    SpawnSuspendedKnife();
                }
            }
            else
            {
                // The release happens on the first frame secondary is no longer held.
                if (isChargingTimeStop)
                {
                    ReleaseSuspendedKnives();
                }
            }
        }

        private void ThrowFanKnives()
        {
            if (Plugin.SakuyaKnifePrefab == null || MonoSingleton<CameraController>.Instance == null) return;
            Transform cam = MonoSingleton<CameraController>.Instance.transform;

            if (modelTransform != null)
            {
                // Snaps the model 0.25 units along local z. Update then eases it back.
                modelTransform.localPosition = restPos + new Vector3(0f, 0f, 0.25f);
            }
            if (audioSource != null) audioSource.Play();

            // Three knives 7 degrees apart, relative to the camera's current yaw.
            float[] fanAngles = { -7.0f, 0.0f, 7.0f };
            foreach (float angle in fanAngles)
            {
                Quaternion spawnRot = cam.rotation * Quaternion.Euler(0f, angle, 0f);
                GameObject knifeObj = UnityEngine.Object.Instantiate(Plugin.SakuyaKnifePrefab, cam.position + cam.forward * 0.9f, spawnRot);
                SakuyaKnifeProjectile proj = knifeObj.AddComponent<SakuyaKnifeProjectile>();
                proj.isSuspended = false;
                proj.isKillingDoll = false;
            }
        }

        private void SpawnSuspendedKnife()
        {
            if (Plugin.SakuyaKnifePrefab == null || MonoSingleton<CameraController>.Instance == null) return;
            Transform cam = MonoSingleton<CameraController>.Instance.transform;

            // Calculate hold offset (propagating in a circle around the camera)
            float angle = (float)suspendedKnives.Count / maxSuspendedKnives * Mathf.PI * 2f;
            float expX = Mathf.Cos(angle) * 1.1f;
            float expY = Mathf.Sin(angle) * 1.1f;
            // The offset uses the camera's right and up axes at spawn time; the knife keeps it in
            // camera space as holdOffset.
            Vector3 holdOffset = cam.right * expX + cam.up * expY;

            Vector3 spawnPos = cam.position + cam.forward * 1.6f + holdOffset;
            GameObject knifeObj = UnityEngine.Object.Instantiate(Plugin.SakuyaKnifePrefab, spawnPos, cam.rotation);
            SakuyaKnifeProjectile proj = knifeObj.AddComponent<SakuyaKnifeProjectile>();
            
            proj.isSuspended = true;
            proj.isKillingDoll = true;
            proj.holdOffset = new Vector3(expX, expY, 0f);

            suspendedKnives.Add(proj);
        }

        private void ReleaseSuspendedKnives()
        {
            // The charging flag is cleared before the camera check, so charging ends even if the
            // launch cannot run.
            isChargingTimeStop = false;
            if (MonoSingleton<CameraController>.Instance == null) return;
            Transform cam = MonoSingleton<CameraController>.Instance.transform;

            // Compute true target raycast point so once alt-fire stops, suspended knives immediately fly along their sphere/aim towards the exact crosshair
            Vector3 origin = cam.position + cam.forward * 2.5f;
            Vector3 targetPoint = cam.position + cam.forward * 60.0f;
            RaycastHit hit;
            // The mask -1 tests every layer, and trigger colliders are ignored.
            if (Physics.Raycast(origin, cam.forward, out hit, 100.0f, -1, QueryTriggerInteraction.Ignore))
            {
                if (hit.distance > 7.5f)
                {
                    targetPoint = hit.point;
                }
            }

            if (audioSource != null) audioSource.Play();

            foreach (SakuyaKnifeProjectile knife in suspendedKnives)
            {
                if (knife != null)
                {
                    // Compute exact release directional vector aimed at crosshair target
                    Vector3 exactLaunchDir = (targetPoint - knife.transform.position).normalized;
                    knife.transform.rotation = Quaternion.LookRotation(exactLaunchDir);

                    knife.isSuspended = false;
                    // A knife whose prefab carries its own AudioSource plays it on launch, on top
                    // of the controller's sound.
                    AudioSource knifeAudio = knife.GetComponent<AudioSource>();
                    if (knifeAudio != null) knifeAudio.Play();
                }
            }
            // Clearing the list hands the launched knives off, so the next charge builds a new
            // ring from count 0.
            suspendedKnives.Clear();
        }
    }
}
