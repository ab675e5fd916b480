/*
 * Implements three held weapons and two projectile types as Unity MonoBehaviours that poll the
 * mouse buttons and the InputManager singleton in Update. A hold-to-fire beam scales and recolours
 * child beam objects and sphere-casts from the camera on a fixed tick. A second weapon pairs a
 * close swing, which redirects nearby projectiles and hits enemies, with a five-orb spread. A
 * third throws three-knife fans or gathers knives in a ring in front of the camera and releases
 * them together. The projectiles move themselves along their forward axis and resolve hits in
 * OnTriggerEnter, and prefabs come from static fields on Plugin while game singletons are reached
 * through MonoSingleton and checked for null before use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TouhouWeaponsMod
{
    /// <summary>
    /// Continuous beam weapon: Start caches and hides the beam children, Update switches between
    /// StartFiring, UpdateFiring and StopFiring from the fire input, and damage is applied once per
    /// tick rather than once per frame.
    /// </summary>
    public class MasterSparkHold : MonoBehaviour
    {
        public Transform modelTransform;
        public float damagePerSecond = 10f;
        public float tickRate = 0.1f;
        /// <summary>
        /// beamRadius is the sphere-cast radius and maxRange the cast distance, both in world
        /// units, used by DamageAndIgnite.
        /// </summary>
        public float beamRadius = 2.6f;
        public float maxRange = 100f;
        public float rainbowSpeed = 3.5f;
        public float pulseSpeed = 25f;
        /// <summary>
        /// While firing, the model eases toward originalModelPos plus this offset; the default
        /// moves it 0.2 back along its local z.
        /// </summary>
        public Vector3 recoilOffset = new Vector3(0f, 0f, -0.2f);

        private Transform innerBeam;
        private Transform outerBeam;
        private Renderer outerRenderer;
        private AudioSource audioSource;

        private Vector3 innerBaseScale;
        private Vector3 outerBaseScale;
        private Vector3 originalModelPos;
        private float tickTimer;
        private bool isFiring = false;
        /// <summary>
        /// Bitmask passed to SphereCastAll; it is filled in Start.
        /// </summary>
        private LayerMask enemyLayer;

        private void Start()
        {
            // Falls back to this object's own transform so the recoil and recovery code always has
            // something to move.
            if (modelTransform == null) modelTransform = this.transform;
            originalModelPos = modelTransform.localPosition;
            // Each 1 << n sets bit n, so the mask selects layers 10 and 12 (1024 | 4096 = 5120).
            enemyLayer = (1 << 10) | (1 << 12);

            // The true argument includes inactive children, so beam objects already disabled in
            // the prefab are still found. Names are matched by lowercase substring; a name
            // containing both words goes to the inner slot because it is tested first, and if
            // several children match, the last one in hierarchy order is kept.
            Transform[] allChildren = GetComponentsInChildren<Transform>(true);
            foreach (Transform child in allChildren)
            {
                string name = child.name.ToLower();
                if (name.Contains("inner")) { innerBeam = child; innerBaseScale = child.localScale; child.gameObject.SetActive(false); }
                else if (name.Contains("outer")) { outerBeam = child; outerBaseScale = child.localScale; outerRenderer = child.GetComponent<Renderer>(); child.gameObject.SetActive(false); }
            }
            // Also searches inactive children, so the audio source can sit on a hidden object.
            audioSource = GetComponentInChildren<AudioSource>(true);
        }

        private void OnDisable()
        {
            // Ensures the beams and sound are switched off whenever this component or its object
            // is disabled, even in the middle of firing.
            StopFiring();
        }

        private void Update()
        {
            // Three input sources are OR-ed, so any one of them held counts as firing.
            bool pressingFire = Input.GetMouseButton(0) || Input.GetButton("Fire1");
            if (MonoSingleton<InputManager>.Instance != null && MonoSingleton<InputManager>.Instance.InputSource.Fire1.IsPressed)
            {
                pressingFire = true;
            }

            // A time scale of zero counts as not firing, so pausing goes through the same
            // StopFiring path as releasing the button.
            if (pressingFire && Time.timeScale > 0f)
            {
                if (!isFiring) StartFiring();
                UpdateFiring();
            }
            else if (isFiring)
            {
                StopFiring();
            }

            // When idle, the model eases back to its cached rest position at a rate of deltaTime ×
            // 10 per frame.
            if (!isFiring && modelTransform != null)
            {
                modelTransform.localPosition = Vector3.Lerp(modelTransform.localPosition, originalModelPos, Time.deltaTime * 10f);
            }
        }

        private void StartFiring()
        {
            isFiring = true;
            // Presetting the timer to tickRate means the first UpdateFiring call passes the
            // threshold once deltaTime is added, so damage lands on the very first frame.
            tickTimer = tickRate;

            if (innerBeam != null) innerBeam.gameObject.SetActive(true);
            if (outerBeam != null) outerBeam.gameObject.SetActive(true);
            if (audioSource != null) audioSource.Play();

            // Applied once per press: a push opposite the camera's forward direction with
            // magnitude 12, with the remaining Launch arguments passed as given.
            if (MonoSingleton<NewMovement>.Instance != null && MonoSingleton<CameraController>.Instance != null)
            {
                Vector3 backLaunch = -MonoSingleton<CameraController>.Instance.transform.forward * 12f;
                MonoSingleton<NewMovement>.Instance.Launch(backLaunch, 8f, false);
            }
        }

        private void UpdateFiring()
        {
            // Factor runs between 0.88 and 1.12; with pulseSpeed 25, one cycle lasts about 2π / 25
            // ≈ 0.25 s. Only x and y are scaled, so the beam's length along z is kept.
            float runtimeOscillation = 1f + Mathf.Sin(Time.time * pulseSpeed) * 0.12f;
            
            if (innerBeam != null)
            {
                innerBeam.localScale = new Vector3(innerBaseScale.x * runtimeOscillation, innerBaseScale.y * runtimeOscillation, innerBaseScale.z);
            }
            
            if (outerBeam != null)
            {
                // Using cosine instead of sine puts the outer beam a quarter cycle out of phase
                // with the inner one, ranging from 0.85 to 1.15.
                float outerOscillation = 1f + Mathf.Cos(Time.time * pulseSpeed) * 0.15f;
                outerBeam.localScale = new Vector3(outerBaseScale.x * outerOscillation, outerBaseScale.y * outerOscillation, outerBaseScale.z);
            }

            if (outerRenderer != null)
            {
                // Hue wraps within [0, 1); at rainbowSpeed 3.5 it completes a full cycle about
                // every 0.29 s. Reading Renderer.material gives this renderer its own material
                // instance.
                float hue = Mathf.Repeat(Time.time * rainbowSpeed, 1f);
                Color rainbowColor = Color.HSVToRGB(hue, 0.9f, 1f);
                rainbowColor.a = 0.55f;
                outerRenderer.material.color = rainbowColor;
            }

            if (modelTransform != null)
            {
                // Jitter of up to 0.02 units is added after the Lerp, so it is not smoothed and
                // changes every frame.
                Vector3 jitter = UnityEngine.Random.insideUnitSphere * 0.02f;
                Vector3 dynamicRecoil = recoilOffset;
                modelTransform.localPosition = Vector3.Lerp(modelTransform.localPosition, originalModelPos + dynamicRecoil, Time.deltaTime * 12f) + jitter;
            }

            if (MonoSingleton<CameraController>.Instance != null)
            {
                // Called every frame while firing, not only at start.
                MonoSingleton<CameraController>.Instance.CameraShake(0.45f);
            }

            // With the defaults (10 per second, 0.1 s tick), each tick passes 1.0 as the damage
            // value. Resetting to 0 discards any overshoot, so with 0.15 s frames the beam ticks
            // once per frame, about 6.7 times a second instead of 10.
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
            if (audioSource != null && audioSource.isPlaying)
            {
                audioSource.Stop();
            }
        }

        private void DamageAndIgnite()
        {
            if (MonoSingleton<CameraController>.Instance == null) return;
            
            Transform camTransform = MonoSingleton<CameraController>.Instance.transform;
            // The cast starts at the camera, not at the model, and only returns colliders on the
            // enemyLayer mask.
            RaycastHit[] hits = Physics.SphereCastAll(camTransform.position, beamRadius, camTransform.forward, maxRange, enemyLayer);
            float dmgTick = damagePerSecond * tickRate;
            // An enemy with several colliders can appear in hits more than once; HashSet.Add
            // returns false on a repeat, so each enemy is processed at most once per tick.
            HashSet<EnemyIdentifier> hitEnemies = new HashSet<EnemyIdentifier>();

            foreach (RaycastHit hit in hits)
            {
                EnemyIdentifier enemy = hit.collider.GetComponentInParent<EnemyIdentifier>();
                if (enemy != null && !enemy.dead && hitEnemies.Add(enemy))
                {
                    // The dead state is captured before the call so that a kill caused by this
                    // call can be detected afterwards.
                    bool wasAlive = !enemy.dead;
                    enemy.DeliverDamage(enemy.gameObject, camTransform.forward * 8f, hit.point, dmgTick, true, 0f, this.gameObject, false, false);
                    
                    // Searched among the children of the enemy's object, not on the collider that
                    // was hit.
                    Flammable flammable = enemy.GetComponentInChildren<Flammable>();
                    if (flammable != null)
                    {
                        flammable.Burn(4f, false);
                    }

                    // Style points are awarded only when this particular call changed the enemy
                    // from alive to dead.
                    if (wasAlive && enemy.dead)
                    {
                        if (MonoSingleton<StyleHUD>.Instance != null)
                        {
                            MonoSingleton<StyleHUD>.Instance.AddPoints(150, "<color=#d142f5>MASTER SPARKED</color><color=#FFFFFF>", this.gameObject, enemy, -1, "", "");
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Melee and spread weapon: a left-click swing and a held right button fire on separate
    /// cooldowns, and both share one rotation animation driven from Update.
    /// </summary>
    public class GoheiWeaponController : MonoBehaviour
    {
        public Transform modelTransform;
        public float swingCooldown = 0.40f;
        public float danmakuCooldown = 0.32f;
        public float meleeDamage = 5f;
        public float meleeRange = 4.5f;
        /// <summary>
        /// parryRadius sizes the projectile search and meleeRange the enemy search; both spheres
        /// are centred 2.2 units in front of the camera.
        /// </summary>
        public float parryRadius = 3.8f;

        private float swingTimer;
        private float danmakuTimer;
        private Quaternion restRotation;
        private Quaternion targetRotation;
        private AudioSource audioSource;
        private LayerMask enemyLayer;

        private void Start()
        {
            if (modelTransform == null) modelTransform = this.transform;
            restRotation = modelTransform.localRotation;
            targetRotation = restRotation;
            enemyLayer = (1 << 10) | (1 << 12);
            audioSource = GetComponentInChildren<AudioSource>(true);
        }

        private void Update()
        {
            // An early return while paused also stops the cooldown timers from counting down.
            if (Time.timeScale <= 0f) return;

            swingTimer -= Time.deltaTime;
            danmakuTimer -= Time.deltaTime;

            // Two-stage smoothing: the model chases targetRotation at 20 × deltaTime, while the
            // target itself decays toward rest at 9 × deltaTime, so a swing pose is reached
            // quickly and then relaxes.
            modelTransform.localRotation = Quaternion.Slerp(modelTransform.localRotation, targetRotation, Time.deltaTime * 20f);
            targetRotation = Quaternion.Slerp(targetRotation, restRotation, Time.deltaTime * 9f);

            // The press-this-frame checks mean holding the button does not repeat swings. The
            // timer is reset to the full cooldown, so any negative overshoot is dropped.
            if ((Input.GetMouseButtonDown(0) || (MonoSingleton<InputManager>.Instance != null && MonoSingleton<InputManager>.Instance.InputSource.Fire1.WasPerformedThisFrame)) && swingTimer <= 0f)
            {
                swingTimer = swingCooldown;
                PerformGoheiSwingAndParry();
            }

            // Uses IsPressed, so holding the button refires every danmakuCooldown: about three
            // waves per second at 0.32 s, five orbs each.
            if ((Input.GetMouseButton(1) || (MonoSingleton<InputManager>.Instance != null && MonoSingleton<InputManager>.Instance.InputSource.Fire2.IsPressed)) && danmakuTimer <= 0f)
            {
                danmakuTimer = danmakuCooldown;
                FireDanmakuWave();
            }
        }

        private void PerformGoheiSwingAndParry()
        {
            // The swing pose is expressed relative to the rest rotation, so it follows however the
            // model was posed at Start.
            targetRotation = restRotation * Quaternion.Euler(40f, -85f, 45f);
            if (audioSource != null) audioSource.Play();

            if (MonoSingleton<CameraController>.Instance == null) return;
            Transform camTransform = MonoSingleton<CameraController>.Instance.transform;
            Vector3 parryOrigin = camTransform.position + (camTransform.forward * 2.2f);

            // Parry projectile reflection
            Collider[] projectiles = Physics.OverlapSphere(parryOrigin, parryRadius);
            // The overlap has no layer mask, so every collider in range is checked and filtered by
            // a Projectile component on that same object. Projectiles already marked friendly or
            // flagged undeflectable are skipped.
            foreach (Collider pCol in projectiles)
            {
                Projectile projectile = pCol.GetComponent<Projectile>();
                if (projectile != null && !projectile.friendly && !projectile.undeflectable)
                {
                    projectile.friendly = true;
                    projectile.playerBullet = true;
                    projectile.speed *= 2.5f; 
                    projectile.damage *= 2.0f;
                    projectile.transform.forward = camTransform.forward;

                    // ParryFlash, GetHealth(999, …) and AddPoints run once per redirected
                    // projectile, so three projectiles in a single swing trigger each call three
                    // times.
                    if (MonoSingleton<TimeController>.Instance != null) MonoSingleton<TimeController>.Instance.ParryFlash();
                    if (MonoSingleton<NewMovement>.Instance != null) MonoSingleton<NewMovement>.Instance.GetHealth(999, false, false, true);

                    if (MonoSingleton<StyleHUD>.Instance != null)
                    {
                        MonoSingleton<StyleHUD>.Instance.AddPoints(100, "<color=#6c14c9>LUNATIC PARRY</color><color=#FFFFFF>", this.gameObject, null, -1, "", "");
                    }
                }
            }

            // Melee damage sweep
            Collider[] hits = Physics.OverlapSphere(parryOrigin, meleeRange, enemyLayer);
            // A fresh set for each swing, so an enemy with many colliders is hit, and heals the
            // player, only once per swing.
            HashSet<EnemyIdentifier> hitEnemies = new HashSet<EnemyIdentifier>();
            foreach (Collider hit in hits)
            {
                EnemyIdentifier enemy = hit.GetComponentInParent<EnemyIdentifier>();
                if (enemy != null && !enemy.dead && hitEnemies.Add(enemy))
                {
                    bool wasAlive = !enemy.dead;
                    // Passes a push of 30 × camera forward, and uses the point on the hit collider
                    // closest to the camera as the hit position.
                    enemy.DeliverDamage(enemy.gameObject, camTransform.forward * 30f, hit.ClosestPoint(camTransform.position), meleeDamage, true, 0f, this.gameObject, false, false);

                    if (MonoSingleton<NewMovement>.Instance != null)
                    {
                        // Runs once for each distinct enemy hit, not once per collider.
                        MonoSingleton<NewMovement>.Instance.GetHealth(15, true, false, true);
                    }

                    if (wasAlive && enemy.dead)
                    {
                        if (MonoSingleton<StyleHUD>.Instance != null)
                        {
                            MonoSingleton<StyleHUD>.Instance.AddPoints(120, "<color=#6316ab>PURIFIED</color><color=#FFFFFF>", this.gameObject, enemy, -1, "", "");
                        }
                    }
                }
            }
        }

        private void FireDanmakuWave()
        {
            // Does nothing when the orb prefab has not been loaded or no camera controller exists.
            if (Plugin.DanmakuOrbPrefab == null || MonoSingleton<CameraController>.Instance == null) return;

            // Five yaw angles 8° apart, spanning 32° in total around the camera's forward
            // direction.
            float[] angles = { -16f, -8f, 0f, 8f, 16f };
            Transform camTransform = MonoSingleton<CameraController>.Instance.transform;

            foreach (float angle in angles)
            {
                Quaternion orbRotation = camTransform.rotation * Quaternion.Euler(0f, angle, 0f);
                // Orbs spawn 0.9 units in front of the camera, are scaled to 2.5, and get their
                // movement component at runtime. Unity only calls OnTriggerEnter if the colliders
                // involved meet its trigger and rigidbody rules.
                GameObject orb = UnityEngine.Object.Instantiate(Plugin.DanmakuOrbPrefab, camTransform.position + (camTransform.forward * 0.9f), orbRotation);
                orb.transform.localScale = Vector3.one * 2.5f;
                orb.AddComponent<DanmakuOrbProjectile>();
            }
        }
    }

    /// <summary>
    /// Moves in a straight line along its forward axis, destroys itself after lifeTime, and
    /// resolves hits in OnTriggerEnter.
    /// </summary>
    public class DanmakuOrbProjectile : MonoBehaviour
    {
        public float speed = 55f;
        public float damage = 1.2f;
        public float lifeTime = 3.5f;

        /// <summary>
        /// Schedules removal lifeTime seconds after the orb spawns, whether or not it ever hits
        /// anything.
        /// </summary>
        private void Start() { UnityEngine.Object.Destroy(this.gameObject, lifeTime); }
        /// <summary>
        /// Moved by setting the transform directly rather than through physics; at 55 units/s over
        /// 3.5 s it travels about 192 units.
        /// </summary>
        private void Update() { transform.position += transform.forward * speed * Time.deltaTime; }
        private void OnTriggerEnter(Collider other)
        {
            // Ignores layer 2 and other orbs, so the five orbs spawned together do not destroy one
            // another.
            if (other.gameObject.layer == 2 || other.GetComponent<DanmakuOrbProjectile>() != null) return;
            EnemyIdentifier enemy = other.GetComponentInParent<EnemyIdentifier>();
            // An enemy hit passes the damage, may award points, and removes the orb. Any other
            // non-trigger collider also removes it, while other triggers are passed through.
            if (enemy != null && !enemy.dead)
            {
                bool wasAlive = !enemy.dead;
                enemy.DeliverDamage(enemy.gameObject, transform.forward * 6f, transform.position, damage, false, 0f, this.gameObject, false, false);
                if (wasAlive && enemy.dead && MonoSingleton<StyleHUD>.Instance != null)
                {
                    MonoSingleton<StyleHUD>.Instance.AddPoints(100, "<color=#ff1212>BULLET HELL</color><color=#FFFFFF>", this.gameObject, enemy, -1, "", "");
                }
                UnityEngine.Object.Destroy(this.gameObject);
            }
            else if (!other.isTrigger) UnityEngine.Object.Destroy(this.gameObject);
        }
    }

    /// <summary>
    /// Knife weapon: the left button throws a three-knife fan on a cooldown; holding the right
    /// button builds a ring of suspended knives, and releasing it fires them all toward one point.
    /// </summary>
    public class SakuyaKnivesController : MonoBehaviour
    {
        public Transform modelTransform;
        public float throwCooldown = 0.28f;
        public float suspendInterval = 0.08f;
        /// <summary>
        /// Number of ring slots; it also sets the angular spacing between knives in
        /// SpawnSuspendedKnife.
        /// </summary>
        public int maxSuspendedKnives = 12;

        private float throwTimer;
        private float suspendTimer;
        /// <summary>
        /// True while the right button is held; it blocks fan throws and marks that a release is
        /// pending.
        /// </summary>
        private bool isChargingTimeStop;
        private Vector3 restPos;
        private AudioSource audioSource;
        private List<SakuyaKnifeProjectile> suspendedKnives = new List<SakuyaKnifeProjectile>();

        private void Start()
        {
            if (modelTransform == null) modelTransform = this.transform;
            restPos = modelTransform.localPosition;
            audioSource = GetComponentInChildren<AudioSource>(true);
        }

        private void OnDisable()
        {
            // Without this release, the knives would keep following the camera, because their
            // lifetime only counts while they are in flight.
            if (isChargingTimeStop) ReleaseSuspendedKnives();
        }

        private void Update()
        {
            if (Time.timeScale <= 0f) return;

            throwTimer -= Time.deltaTime;
            suspendTimer -= Time.deltaTime;

            if (modelTransform != null)
            {
                // Recovers the model from the forward kick applied in ThrowFanKnives.
                modelTransform.localPosition = Vector3.Lerp(modelTransform.localPosition, restPos, Time.deltaTime * 15f);
            }

            if ((Input.GetMouseButton(0) || (MonoSingleton<InputManager>.Instance != null && MonoSingleton<InputManager>.Instance.InputSource.Fire1.IsPressed)) && throwTimer <= 0f && !isChargingTimeStop)
            {
                throwTimer = throwCooldown;
                ThrowFanKnives();
            }

            // One knife is added per suspendInterval until the count reaches the maximum. The
            // timer keeps counting down between charges, so the first knife usually appears at
            // once and twelve are in place after about 11 × 0.08 = 0.88 s.
            if (Input.GetMouseButton(1) || (MonoSingleton<InputManager>.Instance != null && MonoSingleton<InputManager>.Instance.InputSource.Fire2.IsPressed))
            {
                isChargingTimeStop = true;
                if (suspendTimer <= 0f && suspendedKnives.Count < maxSuspendedKnives)
                {
                    suspendTimer = suspendInterval;
                    SpawnSuspendedKnife();
                }
            }
            else if (isChargingTimeStop)
            {
                // Fires on the first frame the right button is no longer held.
                ReleaseSuspendedKnives();
            }
        }

        private void ThrowFanKnives()
        {
            if (Plugin.SakuyaKnifePrefab == null || MonoSingleton<CameraController>.Instance == null) return;
            Transform camTransform = MonoSingleton<CameraController>.Instance.transform;
            
            // Kicks the model 0.25 units along local z; Update then eases it back.
            if (modelTransform != null) modelTransform.localPosition = restPos + new Vector3(0f, 0f, 0.25f);
            if (audioSource != null) audioSource.Play();

            // Three knives 7° apart, centred on the camera's forward direction.
            float[] angles = { -7f, 0f, 7f };
            foreach (float angle in angles)
            {
                Quaternion knifeRot = camTransform.rotation * Quaternion.Euler(0f, angle, 0f);
                GameObject knifeObj = UnityEngine.Object.Instantiate(Plugin.SakuyaKnifePrefab, camTransform.position + (camTransform.forward * 0.9f), knifeRot);
                SakuyaKnifeProjectile proj = knifeObj.AddComponent<SakuyaKnifeProjectile>();
                // The flags are set right after AddComponent, before the projectile's first Update
                // runs.
                proj.isSuspended = false;
                proj.isKillingDoll = false;
            }
        }

        private void SpawnSuspendedKnife()
        {
            if (Plugin.SakuyaKnifePrefab == null || MonoSingleton<CameraController>.Instance == null) return;
            Transform camTransform = MonoSingleton<CameraController>.Instance.transform;

            // Slot i sits at angle i / max × 2π. With 12 slots they are 30° apart, so slot 3 lands
            // at 90°, i.e. 1.1 units along camera up. The list count serves as the index, so the
            // ring restarts at slot 0 after each release.
            float angleOffset = ((float)suspendedKnives.Count / maxSuspendedKnives) * Mathf.PI * 2f;
            Vector3 holdOffset = (camTransform.right * Mathf.Cos(angleOffset) + camTransform.up * Mathf.Sin(angleOffset)) * 1.1f;
            Vector3 spawnPos = camTransform.position + (camTransform.forward * 1.6f) + holdOffset;

            GameObject knifeObj = UnityEngine.Object.Instantiate(Plugin.SakuyaKnifePrefab, spawnPos, camTransform.rotation);
            SakuyaKnifeProjectile proj = knifeObj.AddComponent<SakuyaKnifeProjectile>();
            proj.isSuspended = true;
            proj.isKillingDoll = true;
            // The offset is stored in camera-local x and y so the projectile can recompute its
            // position each frame as the camera turns; spawnPos applies the same offset in world
            // axes so the first frame matches.
            proj.holdOffset = new Vector3(Mathf.Cos(angleOffset), Mathf.Sin(angleOffset), 0f) * 1.1f;
            suspendedKnives.Add(proj);
        }

        private void ReleaseSuspendedKnives()
        {
            // The charge flag is cleared before the camera check, so the charge state ends even if
            // the early return is taken.
            isChargingTimeStop = false;
            if (MonoSingleton<CameraController>.Instance == null) return;
            
            Transform camTransform = MonoSingleton<CameraController>.Instance.transform;
            // The ray starts 2.5 units ahead of the camera, uses mask -1 (all layers) and ignores
            // triggers.
            Vector3 raycastOrigin = camTransform.position + (camTransform.forward * 2.5f);
            Vector3 releaseTarget = camTransform.position + (camTransform.forward * 60f);
            
            RaycastHit explicitHit;
            if (Physics.Raycast(raycastOrigin, camTransform.forward, out explicitHit, 100f, -1, QueryTriggerInteraction.Ignore))
            {
                // Hits at 7.5 units or closer are ignored: for example, a wall 5 units from the
                // ray origin leaves the target at the point 60 units straight ahead.
                if (explicitHit.distance > 7.5f) releaseTarget = explicitHit.point;
            }

            if (audioSource != null) audioSource.Play();

            foreach (SakuyaKnifeProjectile proj in suspendedKnives)
            {
                if (proj != null)
                {
                    // Each knife is aimed individually at the same point, so the ring converges on
                    // the target.
                    Vector3 directionToTarget = (releaseTarget - proj.transform.position).normalized;
                    proj.transform.rotation = Quaternion.LookRotation(directionToTarget);
                    proj.isSuspended = false;
                    // Plays a per-knife sound only if the knife object has its own AudioSource.
                    AudioSource aud = proj.GetComponent<AudioSource>();
                    if (aud != null) aud.Play();
                }
            }
            // Knives destroyed while suspended show up as null and are skipped above; clearing the
            // list empties the ring for the next charge.
            suspendedKnives.Clear();
        }
    }

    /// <summary>
    /// Knife that either holds a ring position in front of the camera or flies straight, depending
    /// on isSuspended, which the controller toggles.
    /// </summary>
    public class SakuyaKnifeProjectile : MonoBehaviour
    {
        public bool isSuspended;
        /// <summary>
        /// Only changes the style label and points awarded on a kill, not damage or movement.
        /// </summary>
        public bool isKillingDoll;
        public Vector3 holdOffset;

        public float speed = 85f;
        public float damage = 1.4f;
        public float lifeTime = 4f;
        private float aliveTimer;

        private void Update()
        {
            if (isSuspended)
            {
                if (MonoSingleton<CameraController>.Instance != null)
                {
                    Transform camT = MonoSingleton<CameraController>.Instance.transform;
                    // The position is rebuilt from the camera every frame, and the lifetime timer
                    // does not advance while suspended.
                    transform.position = camT.position + (camT.forward * 1.6f) + (camT.rotation * new Vector3(holdOffset.x, holdOffset.y, 0f));
                    transform.rotation = camT.rotation;
                }
            }
            else
            {
                // Lifetime is counted only in flight, so a knife travels at most about 85 × 4 =
                // 340 units.
                aliveTimer += Time.deltaTime;
                if (aliveTimer >= lifeTime)
                {
                    UnityEngine.Object.Destroy(this.gameObject);
                    return;
                }
                transform.position += transform.forward * speed * Time.deltaTime;
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            // Suspended knives ignore all triggers; layer 2 and other knives are always ignored,
            // so ring neighbours cannot destroy each other.
            if (isSuspended || other.gameObject.layer == 2 || other.GetComponent<SakuyaKnifeProjectile>() != null) return;

            EnemyIdentifier enemy = other.GetComponentInParent<EnemyIdentifier>();
            if (enemy != null && !enemy.dead)
            {
                bool wasAlive = !enemy.dead;
                enemy.DeliverDamage(enemy.gameObject, transform.forward * 8f, transform.position, damage, false, 0f, this.gameObject, false, false);

                if (wasAlive && enemy.dead)
                {
                    if (MonoSingleton<StyleHUD>.Instance != null)
                    {
                        // Knives released from the ring award 140 points with one label; fan
                        // knives award 85 with the other.
                        string style = isKillingDoll ? "<color=#55FF88>KILLING DOLL</color><color=#FFFFFF>" : "<color=#AAFFCC>SILVER KNIFE</color><color=#FFFFFF>";
                        MonoSingleton<StyleHUD>.Instance.AddPoints(isKillingDoll ? 140 : 85, style, this.gameObject, enemy, -1, "", "");
                    }
                }
                UnityEngine.Object.Destroy(this.gameObject);
            }
            else if (!other.isTrigger) UnityEngine.Object.Destroy(this.gameObject);
        }
    }
}
