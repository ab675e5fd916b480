/*
 * Drives a held weapon with two fire modes. Update eases the model back to its rest pose and
 * checks right-click before left-click. Each fire method plays a sound, kicks the model and
 * camera, and hands a ray from the camera to one shared trace. The trace walks up to three
 * straight segments, following a linked portal into the next one. Along the way it damages each
 * enemy once, awards style on kills and, in the piercing mode, breaks glass. Each finished segment
 * spawns a beam from Plugin.LunarWaveBeamPrefab, which a coroutine widens and fades before
 * destroying it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using ULTRAKILL.Portal;

namespace TouhouWeaponsMod
{
    public class ReisenMegaphoneController : MonoBehaviour
    {
        public Transform modelTransform;

        /// <summary>
        /// Countdown length for left-click. primaryTimer is set to this on firing and counts down
        /// each unpaused frame.
        /// </summary>
        public float primaryCooldown = 0.35f;
        public float primaryDamage = 2.5f;
        private float primaryTimer = 0f;

        public float altCooldown = 0.65f;
        public float altPiercingDamage = 6.5f;
        public float maxRange = 120f;
        /// <summary>
        /// Holds the absolute Time.time at which right-click may fire again, unlike the left-click
        /// countdown.
        /// </summary>
        private float altNextReadyTime = 0f;

        /// <summary>
        /// Local pose captured in Start. Recoil offsets are applied relative to it, and Update
        /// eases back toward it.
        /// </summary>
        private Vector3 restPos;
        private Quaternion restRot;
        private AudioSource primaryAudio;
        private AudioSource altAudio;

        private void Start()
        {
            if (modelTransform == null) modelTransform = transform;
            restPos = modelTransform.localPosition;
            restRot = modelTransform.localRotation;

            var audios = GetComponentsInChildren<AudioSource>(true);
            // The first AudioSource found in the hierarchy plays for left-click and the second for
            // right-click. With only one, right-click reuses the first.
            if (audios.Length > 0) primaryAudio = audios.ElementAt(0);
            if (audios.Length > 1) altAudio = audios.ElementAt(1);
        }

        /// <summary>
        /// Puts the model straight back at rest so it is not left mid-recoil when enabled again.
        /// </summary>
        private void OnDisable()
        {
            if (modelTransform != null)
            {
                modelTransform.localPosition = restPos;
                modelTransform.localRotation = restRot;
            }
        }

        private void Update()
        {
            // With time stopped nothing below runs, so neither mode can fire and the left-click
            // countdown does not advance.
            if (Time.timeScale <= 0f) return;

            if (primaryTimer > 0f) primaryTimer -= Time.deltaTime;

            if (modelTransform != null)
            {
                // Each frame covers the fraction deltaTime*16 of the remaining gap. At 60 fps that
                // is about 0.27, so a recoil kick mostly settles within a few frames.
                modelTransform.localPosition = Vector3.Lerp(modelTransform.localPosition, restPos, Time.deltaTime * 16f);
                modelTransform.localRotation = Quaternion.Slerp(modelTransform.localRotation, restRot, Time.deltaTime * 16f);
            }

            // Both the raw mouse button and the game's InputManager fire action are read, so
            // either one triggers a shot.
            bool rightClick = Input.GetMouseButton(1) || (MonoSingleton<InputManager>.Instance != null && MonoSingleton<InputManager>.Instance.InputSource.Fire2.IsPressed);
            if (rightClick && Time.time >= altNextReadyTime)
            {
                altNextReadyTime = Time.time + altCooldown;
                FirePiercingLunarBlast();
                // Returning here means left-click is not checked in a frame where right-click
                // fired. Left-click can still fire while right-click is held but cooling down.
                return;
            }

            bool leftClick = Input.GetMouseButton(0) || (MonoSingleton<InputManager>.Instance != null && MonoSingleton<InputManager>.Instance.InputSource.Fire1.IsPressed);
            if (leftClick && primaryTimer <= 0f)
            {
                primaryTimer = primaryCooldown;
                FirePrimaryLunarShot();
            }
        }

        private void FirePrimaryLunarShot()
        {
            if (primaryAudio != null) primaryAudio.Play();
            var cam = MonoSingleton<CameraController>.Instance;
            if (cam == null) return;
            Transform camTransform = cam.transform;

            if (modelTransform != null)
            {
                // Recoil kick moves the model up 0.03 and back 0.12 with a 12 degree pitch.
                // Right-click uses 0.06, 0.22 and 22 degrees.
                modelTransform.localPosition = restPos + new Vector3(0f, 0.03f, -0.12f);
                modelTransform.localRotation = restRot * Quaternion.Euler(-12f, 0f, 0f);
            }
            cam.CameraShake(0.35f);
            TraceLunarShotWithPortals(camTransform.position, camTransform.forward, maxRange, false);
        }

        private void FirePiercingLunarBlast()
        {
            if (altAudio != null) altAudio.Play();
            else if (primaryAudio != null) primaryAudio.Play();

            var cam = MonoSingleton<CameraController>.Instance;
            if (cam == null) return;
            Transform camTransform = cam.transform;
            
            if (modelTransform != null)
            {
                modelTransform.localPosition = restPos + new Vector3(0f, 0.06f, -0.22f);
                modelTransform.localRotation = restRot * Quaternion.Euler(-22f, 0f, 0f);
            }
            cam.CameraShake(0.85f);
            TraceLunarShotWithPortals(camTransform.position, camTransform.forward, maxRange, true);
        }

        private void TraceLunarShotWithPortals(Vector3 origin, Vector3 direction, float remainingDist, bool isAltPiercing)
        {
            // Layers 2 and 14 are excluded. QueryTriggerInteraction.Collide also returns trigger
            // colliders; the loop passes through those unless they belong to a portal, glass,
            // breakable or enemy.
            int hitscanLayerMask = ~(1 << 2 | 1 << 14);
            
            Vector3 currentOrigin = origin;
            Vector3 currentDirection = direction;
            float currentDist = remainingDist;

            // This set is shared across all segments, so one shot never damages the same enemy
            // twice, even through a portal.
            HashSet<EnemyIdentifier> hitEnemies = new HashSet<EnemyIdentifier>();

            // At most three segments: the first plus up to two portal passes. A portal hit on the
            // third segment draws that beam and ends the trace.
            for (int bounce = 0; bounce < 3; bounce++)
            {
                Vector3 segmentEnd = currentOrigin + currentDirection * currentDist;
                bool portalTeleported = false;

                RaycastHit[] hits = Physics.RaycastAll(currentOrigin, currentDirection, currentDist, hitscanLayerMask, QueryTriggerInteraction.Collide);
                // RaycastAll returns hits in no set order, so they are sorted nearest first to
                // handle the path in travel order.
                Array.Sort(hits, (RaycastHit a, RaycastHit b) => a.distance.CompareTo(b.distance));

                foreach (RaycastHit hit in hits)
                {
                    // Hits within 0.2 units of the segment origin are skipped.
                    if (hit.collider == null || hit.distance < 0.2f) continue;

                    Portal portal = hit.collider.GetComponentInParent<Portal>();
                    if (portal != null)
                    {
                        Transform linkedPortalTransform = GetPortalExitTransform(portal);
                        if (linkedPortalTransform != null)
                        {
                            segmentEnd = hit.point;
                            // On the first segment the beam starts 0.8 units ahead of the camera
                            // and 0.15 below it. Later segments start at the portal exit origin.
                            Vector3 beamStart = (bounce == 0 && MonoSingleton<CameraController>.Instance != null) ? MonoSingleton<CameraController>.Instance.transform.position + (currentDirection * 0.8f) - MonoSingleton<CameraController>.Instance.transform.up * 0.15f : currentOrigin;
                            SpawnWaveTracer(beamStart, segmentEnd, isAltPiercing ? 1.8f : 0.6f, isAltPiercing ? 0.45f : 0.25f);

                            // Example: a 120 unit shot meeting a portal at 40 units continues from
                            // the exit with 80 units left.
                            currentDist -= hit.distance;
                            // The direction is taken into the entry portal's local space and
                            // rebuilt in the exit's, so it keeps the same angle relative to the
                            // exit's axes.
                            currentDirection = linkedPortalTransform.TransformDirection(portal.transform.InverseTransformDirection(currentDirection));
                            currentOrigin = linkedPortalTransform.position + (currentDirection * 0.5f);
                            portalTeleported = true;
                            break;
                        }
                    }

                    // Only the piercing mode breaks glass and breakables, and it keeps going past
                    // them instead of stopping.
                    if (isAltPiercing)
                    {
                        Glass glass = hit.collider.GetComponentInParent<Glass>();
                        if (glass != null) { glass.Shatter(); continue; }

                        Breakable breakable = hit.collider.GetComponentInParent<Breakable>();
                        if (breakable != null) { breakable.Break(); continue; }
                    }

                    EnemyIdentifier eid = hit.collider.GetComponentInParent<EnemyIdentifier>();
                    if (eid != null)
                    {
                        // Dead enemies, and ones this shot already hit, are passed over without
                        // stopping either mode.
                        if (!eid.dead && !hitEnemies.Contains(eid))
                        {
                            hitEnemies.Add(eid);
                            // Captured before damage, so a kill is detected as a change from alive
                            // to dead after DeliverDamage.
                            bool wasAlive = !eid.dead;

                            if (!isAltPiercing)
                            {
                                bool isHeadshot = hit.collider.gameObject.name.ToLower().Contains("head");
                                // A collider whose object name contains "head" doubles the
                                // multiplier, so 2.5 becomes 5.
                                float damageMultiplier = isHeadshot ? primaryDamage * 2f : primaryDamage;

                                eid.DeliverDamage(eid.gameObject, currentDirection * 15f, hit.point, damageMultiplier, false, 0f, gameObject, false, false);

                                if (wasAlive && eid.dead)
                                {
                                    if (MonoSingleton<StyleHUD>.Instance != null)
                                    {
                                        string punchText = isHeadshot ? "<color=#EE66FF>LUNATIC HEADSHOT</color><color=#FFFFFF>" : "<color=#CC55FF>LUNAR WAVE</color><color=#FFFFFF>";
                                        // A headshot kill gives 120 style points, any other kill
                                        // 80.
                                        MonoSingleton<StyleHUD>.Instance.AddPoints(isHeadshot ? 120 : 80, punchText, gameObject, eid, -1, "", "");
                                    }
                                }

                                segmentEnd = hit.point;
                                // The left-click shot stops at the first living enemy it damages,
                                // and its beam ends there.
                                break;
                            }
                            else
                            {
                                // The piercing shot deals a fixed altPiercingDamage multiplier
                                // with no headshot bonus, then carries on to the next hit.
                                eid.DeliverDamage(eid.gameObject, currentDirection * 30f, hit.point, altPiercingDamage, true, 0f, gameObject, false, false);

                                if (wasAlive && eid.dead)
                                {
                                    if (MonoSingleton<StyleHUD>.Instance != null)
                                    {
                                        // hitEnemies counts every enemy this shot has damaged so
                                        // far, across segments. A kill after the first damaged
                                        // enemy therefore gets the multi-pierce label; either
                                        // label gives 160 points.
                                        string punchText = hitEnemies.Count > 1 ? "<color=#FF44FF>MULTI-WAVE PIERCE</color><color=#FFFFFF>" : "<color=#EE44FF>ULTRA SHORT-WAVE</color><color=#FFFFFF>";
                                        MonoSingleton<StyleHUD>.Instance.AddPoints(160, punchText, gameObject, eid, -1, "", "");
                                    }
                                }
                            }
                        }
                    }
                    else if (!hit.collider.isTrigger)
                    {
                        // A solid collider with no enemy ends the segment in both modes.
                        segmentEnd = hit.point;
                        break;
                    }
                }

                // With no portal pass the trace is over, so the last beam is drawn and the loop
                // stops. segmentEnd stays at full range when nothing blocked the ray.
                if (!portalTeleported)
                {
                    Vector3 beamStart = (bounce == 0 && MonoSingleton<CameraController>.Instance != null) ? MonoSingleton<CameraController>.Instance.transform.position + (currentDirection * 0.8f) - MonoSingleton<CameraController>.Instance.transform.up * 0.15f : currentOrigin;
                    SpawnWaveTracer(beamStart, segmentEnd, isAltPiercing ? 1.8f : 0.6f, isAltPiercing ? 0.45f : 0.25f);
                    break;
                }
            }
        }

        /// <summary>
        /// Finds the exit by reflection over Portal's instance fields. It takes the first Portal
        /// field that points to another portal, or the first Transform field other than the
        /// portal's own, whichever reflection lists first. A null result means the hit falls
        /// through to the glass, enemy and solid checks like any other collider.
        /// </summary>
        private Transform GetPortalExitTransform(Portal portal)
        {
            if (portal == null) return null;
            var fields = typeof(Portal).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (var field in fields)
            {
                if (field.FieldType == typeof(Portal))
                {
                    var linked = field.GetValue(portal) as Portal;
                    if (linked != null && linked != portal) return linked.transform;
                }
                else if (field.FieldType == typeof(Transform))
                {
                    var t = field.GetValue(portal) as Transform;
                    if (t != null && t != portal.transform) return t;
                }
            }
            return null;
        }

        private void SpawnWaveTracer(Vector3 start, Vector3 end, float thicknessScale, float duration)
        {
            if (Plugin.LunarWaveBeamPrefab == null) return;

            float dist = Vector3.Distance(start, end);
            // Segments shorter than 0.1 units get no beam, for example when a shot is blocked
            // right at its start.
            if (dist < 0.1f) return;

            GameObject beam = UnityEngine.Object.Instantiate(Plugin.LunarWaveBeamPrefab, start, Quaternion.LookRotation(end - start));
            // Only the length is stretched this way. The z scale is distance/100, so a 50 unit
            // segment gets z 0.5, while x and y take the thickness (0.6 for left-click, 1.8 for
            // right-click).
            beam.transform.localScale = new Vector3(thicknessScale, thicknessScale, dist / 100f);

            var renderers = beam.GetComponentsInChildren<Renderer>(true);
            foreach (var r in renderers)
            {
                if (r != null)
                {
                    // Reading r.material gives each renderer its own material instance, so the
                    // shader swap and alpha changes do not touch the prefab's shared material.
                    // The instance is destroyed with the beam.
                    r.material.shader = Shader.Find("Sprites/Default");
                    var c = r.material.color;
                    c.a = 0.85f;
                    r.material.color = c;
                    UnityEngine.Object.Destroy(r.material, duration);
                }
            }

            // The fade lasts 0.25 s for left-click beams and 0.45 s for right-click beams. The
            // beam is also destroyed then if switching weapons stops the fade.
            StartCoroutine(FadeOutWaveTracer(beam, duration));
            UnityEngine.Object.Destroy(beam, duration);
        }

        private IEnumerator FadeOutWaveTracer(GameObject beam, float duration)
        {
            if (beam == null) yield break;
            Vector3 startScale = beam.transform.localScale;
            var renderers = beam.GetComponentsInChildren<Renderer>(true);
            float elapsed = 0f;
            while (elapsed < duration && beam != null)
            {
                elapsed += Time.deltaTime;
                // This is the elapsed fraction. With duration 0.25 and 0.125 elapsed it is 0.5,
                // giving 1.3 times the width and opacity 0.425. Mathf.Lerp clamps it once it
                // passes 1.
                float progress = elapsed / duration;
                float scaleFactor = Mathf.Lerp(1.0f, 1.6f, progress);
                beam.transform.localScale = new Vector3(startScale.x * scaleFactor, startScale.y * scaleFactor, startScale.z);

                float currentAlpha = Mathf.Lerp(0.85f, 0.0f, progress);
                foreach (var r in renderers)
                {
                    if (r != null)
                    {
                        var c = r.material.color;
                        c.a = currentAlpha;
                        r.material.color = c;
                    }
                }
                yield return null;
            }
            if (beam != null) UnityEngine.Object.Destroy(beam);
        }
    }
}
