/*
 * Drives a charge-then-fire beam weapon. Update watches the fire input and, when no charge is
 * running and the cooldown has passed, starts a coroutine that shakes and pulls back the model for
 * chargeDuration before calling FireNuclearBlast. The blast recoils the player and traces from the
 * camera through portals in straight segments. Each segment is drawn as a fading beam and swept
 * for enemy damage, and the final segment ends in an enlarged burning explosion with a radius
 * damage pass. isCharging and nextFireTime together gate firing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using UnityEngine;

namespace TouhouWeaponsMod
{
    public class OkuuControlRodController : MonoBehaviour
    {
        public Transform modelTransform;
        public float chargeDuration = 1.6f;
        public float cooldownDuration = 15.0f;
        public float directBeamDamage = 25.0f;
        public float maxRange = 120f;

        private float nextFireTime = 0f;
        private bool isCharging = false;
        private Vector3 restPos;
        private AudioSource alarmAudio;
        private AudioSource blastAudio;
        private LayerMask enemyLayer;

        private void Start()
        {
            // Falls back to this object so the recoil and shake still have something to move;
            // restPos is the pose every reset returns to.
            if (modelTransform == null) modelTransform = transform;
            restPos = modelTransform.localPosition;
            enemyLayer = 5120; // layers 10 and 12

            // The first AudioSource found among the children, inactive ones included, is the
            // charging alarm and the second is the blast; if either is missing, that sound is
            // simply skipped.
            var sources = GetComponentsInChildren<AudioSource>(true);
            if (sources.Length > 0) alarmAudio = sources.ElementAt(0);
            if (sources.Length > 1) blastAudio = sources.ElementAt(1);
        }

        private void OnDisable()
        {
            // If the object is deactivated mid-charge, Unity stops the coroutine before it clears
            // isCharging, so resetting here keeps the weapon able to fire and returns the model to
            // rest.
            isCharging = false;
            if (alarmAudio != null && alarmAudio.isPlaying) alarmAudio.Stop();
            if (modelTransform != null) modelTransform.localPosition = restPos;
        }

        private void Update()
        {
            // No input is read while time is stopped, so a click during a pause neither fires nor
            // shows the cooldown text.
            if (Time.timeScale <= 0f) return;

            float timeLeft = nextFireTime - Time.time;

            // Accepts the raw left mouse press, or the game's Fire1 action when the mouse press
            // was not seen.
            bool isTriggerDown = Input.GetMouseButtonDown(0);
            if (!isTriggerDown && MonoSingleton<InputManager>.Instance != null)
            {
                isTriggerDown = MonoSingleton<InputManager>.Instance.InputSource.Fire1.WasPerformedThisFrame;
            }

            // Presses during a charge are ignored; presses during cooldown only report the time
            // left, for example "COOLING: 12.3s".
            if (isTriggerDown && !isCharging)
            {
                if (timeLeft <= 0f)
                {
                    StartCoroutine(ChargeAndFireNuclearBeam());
                }
                else
                {
                    if (MonoSingleton<SubtitleController>.Instance != null)
                    {
                        MonoSingleton<SubtitleController>.Instance.DisplaySubtitle($"COOLING: {timeLeft:F1}s", null, false);
                    }
                }
            }
        }

        private IEnumerator ChargeAndFireNuclearBeam()
        {
            isCharging = true;

            if (alarmAudio != null) alarmAudio.Play();

            float elapsed = 0f;
            // Runs once per frame. The shake radius grows linearly from 0.01 to 0.045 and the
            // model slides back up to 0.15 on local z, so halfway through the default 1.6 seconds
            // it jitters by 0.0275 and sits 0.075 back.
            while (elapsed < chargeDuration)
            {
                elapsed += Time.deltaTime;
                if (modelTransform != null)
                {
                    float shakeIntensity = Mathf.Lerp(0.01f, 0.045f, elapsed / chargeDuration);
                    Vector3 jitter = UnityEngine.Random.insideUnitSphere * shakeIntensity;
                    modelTransform.localPosition = restPos + new Vector3(0f, 0f, -0.15f * (elapsed / chargeDuration)) + jitter;
                }

                if (MonoSingleton<CameraController>.Instance != null)
                {
                    MonoSingleton<CameraController>.Instance.CameraShake(0.3f);
                }
                yield return null;
            }

            if (alarmAudio != null && alarmAudio.isPlaying) alarmAudio.Stop();
            FireNuclearBlast();

            if (modelTransform != null) modelTransform.localPosition = restPos;

            // The cooldown counts from the blast, not the press, so with the defaults one full
            // cycle takes about 1.6 plus 15 seconds.
            nextFireTime = Time.time + cooldownDuration;
            isCharging = false;
        }

        /// <summary>
        /// Casts at most three straight segments, so the beam can cross two portals and still
        /// explode; after a third crossing the loop ends with no final segment or explosion. With
        /// range 120 and a portal 40 units away, the second segment is cast for 80 units from just
        /// past the exit.
        /// </summary>
        private void TraceHitscanWithPortals(Vector3 origin, Vector3 direction, float remainingDist)
        {
            int mask = -16389; // all layers except 2 and 14
            Vector3 currentOrigin = origin;
            Vector3 currentDir = direction;
            float currentRemainingDist = remainingDist;

            for (int iteration = 0; iteration < 3; iteration++)
            {
                Vector3 beamEndPos = currentOrigin + (currentDir * currentRemainingDist);
                bool passedThruPortal = false;

                RaycastHit[] hits = Physics.RaycastAll(currentOrigin, currentDir, currentRemainingDist, mask, QueryTriggerInteraction.Collide);
                // Sorting by distance makes the nearest portal or solid surface along the ray
                // decide the segment.
                Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

                foreach (var hit in hits)
                {
                    if (hit.collider == null) continue;
                    // Skips hits within 0.2 units of the origin, which keeps a segment starting
                    // beside an exit portal from re-entering it.
                    if (hit.distance < 0.2f) continue;

                    var portal = hit.collider.GetComponentInParent<ULTRAKILL.Portal.Portal>();
                    // Portals are checked before solidity: a portal with a found exit is crossed,
                    // while one with no exit falls through to the solid check below.
                    if (portal != null)
                    {
                        Transform portalExitTransform = GetPortalExitTransform(portal);
                        if (portalExitTransform != null)
                        {
                            beamEndPos = hit.point;
                            // On the first segment the drawn beam starts 1 unit ahead of and 0.2
                            // below the camera; damage still sweeps from the true origin.
                            Vector3 segmentStart = (iteration == 0 && MonoSingleton<CameraController>.Instance != null)
                                ? MonoSingleton<CameraController>.Instance.transform.position + (currentDir * 1.0f) - (MonoSingleton<CameraController>.Instance.transform.up * 0.2f)
                                : currentOrigin;

                            SpawnVisualBeamSegment(segmentStart, beamEndPos);
                            DamageEnemiesAlongSegment(currentOrigin, currentDir, hit.distance);

                            currentRemainingDist -= hit.distance;
                            // Maps the direction into the entry portal's local space and back out
                            // through the exit, so a ray going straight into the entry leaves
                            // straight out of the exit; the 0.5-unit push past the exit is not
                            // taken from the range.
                            currentDir = portalExitTransform.TransformDirection(portal.transform.InverseTransformDirection(currentDir));
                            currentOrigin = portalExitTransform.position + (currentDir * 0.5f);

                            passedThruPortal = true;
                            break;
                        }
                    }

                    if (!hit.collider.isTrigger)
                    {
                        // Stopping 0.25 units short of a solid hit keeps the explosion on the near
                        // side of the surface.
                        beamEndPos = hit.point - (currentDir * 0.25f);
                        break;
                    }
                }

                // beamEndPos here is either the full-range end point or the pulled-back solid hit.
                if (!passedThruPortal)
                {
                    Vector3 finalSegmentStart = (iteration == 0 && MonoSingleton<CameraController>.Instance != null)
                        ? MonoSingleton<CameraController>.Instance.transform.position + (currentDir * 1.0f) - (MonoSingleton<CameraController>.Instance.transform.up * 0.2f)
                        : currentOrigin;

                    SpawnVisualBeamSegment(finalSegmentStart, beamEndPos);
                    DamageEnemiesAlongSegment(currentOrigin, currentDir, Vector3.Distance(currentOrigin, beamEndPos));
                    TriggerNuclearExplosionAt(beamEndPos);
                    break;
                }
            }
        }

        private void FireNuclearBlast()
        {
            if (blastAudio != null) blastAudio.Play();

            if (MonoSingleton<CameraController>.Instance == null) return;
            Transform cam = MonoSingleton<CameraController>.Instance.transform;

            MonoSingleton<CameraController>.Instance.CameraShake(3.5f);
            if (MonoSingleton<NewMovement>.Instance != null)
            {
                // Recoil pushes the player 30 units opposite the view direction.
                MonoSingleton<NewMovement>.Instance.Launch(-cam.forward * 30.0f, 8.0f, false);
            }

            TraceHitscanWithPortals(cam.position, cam.forward, maxRange);
        }

        /// <summary>
        /// Reflects over the portal's instance fields and returns the first one holding a different
        /// Portal's transform or a Transform other than the portal's own; null makes the beam treat
        /// the portal like any other surface.
        /// </summary>
        private Transform GetPortalExitTransform(ULTRAKILL.Portal.Portal portal)
        {
            if (portal == null) return null;
            var baseFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

            foreach (var field in typeof(ULTRAKILL.Portal.Portal).GetFields(baseFlags))
            {
                if (field.FieldType == typeof(ULTRAKILL.Portal.Portal))
                {
                    var otherPortal = field.GetValue(portal) as ULTRAKILL.Portal.Portal;
                    if (otherPortal != null && otherPortal != portal) return otherPortal.transform;
                }
                else if (field.FieldType == typeof(Transform))
                {
                    var t = field.GetValue(portal) as Transform;
                    if (t != null && t != portal.transform) return t;
                }
            }
            return null;
        }

        private void SpawnVisualBeamSegment(Vector3 start, Vector3 end)
        {
            if (Plugin.OkuuBeamPrefab == null) return;
            float distance = Vector3.Distance(start, end);
            if (distance < 0.1f) return;
            // The fade's length, which also bounds the beam's and its material copy's lives.
            float fadeDuration = 0.65f;

            GameObject beamObj = GameObject.Instantiate(Plugin.OkuuBeamPrefab, start, Quaternion.LookRotation(end - start));
            // Only z scales with length, so a 50-unit segment gets a z scale of 0.5 and the width
            // stays at the prefab's own.
            beamObj.transform.localScale = new Vector3(1f, 1f, distance / 100f);

            foreach (Transform t in beamObj.GetComponentsInChildren<Transform>(true))
            {
                // Children whose names contain "outer" get a translucent colour on
                // Sprites/Default; reading material gives this beam its own material copy.
                if (t.name.ToLower().Contains("outer"))
                {
                    var r = t.GetComponent<Renderer>();
                    if (r != null)
                    {
                        r.material.shader = Shader.Find("Sprites/Default");
                        r.material.color = new Color(1f, 0.35f, 0.05f, 0.22f);
                        GameObject.Destroy(r.material, fadeDuration);
                    }
                }
            }

            // Destroyed after the fade even if switching weapons stops the coroutine.
            StartCoroutine(FadeOutBeam(beamObj, fadeDuration));
            GameObject.Destroy(beamObj, fadeDuration);
        }

        private void DamageEnemiesAlongSegment(Vector3 start, Vector3 dir, float distance)
        {
            // A living enemy with several colliders inside the 2.2 radius is damaged once per
            // segment.
            RaycastHit[] hits = Physics.SphereCastAll(start, 2.2f, dir, distance, enemyLayer);
            HashSet<EnemyIdentifier> hitEnemies = new HashSet<EnemyIdentifier>();
            foreach (var hit in hits)
            {
                var target = hit.collider.GetComponentInParent<EnemyIdentifier>();
                if (target != null && !target.dead && hitEnemies.Add(target))
                {
                    bool wasAliveBefore = !target.dead;
                    target.DeliverDamage(target.gameObject, dir * 50f, hit.point, directBeamDamage, true, 0f, gameObject, false, false);

                    var fl = target.GetComponentInChildren<Flammable>();
                    // Living enemies that are hit also burn for 8 seconds on top of the direct
                    // damage.
                    if (fl != null) fl.Burn(8.0f, false);

                    // The 250-point bonus goes only to the hit that leaves the enemy dead.
                    if (wasAliveBefore && target.dead)
                    {
                        if (MonoSingleton<StyleHUD>.Instance != null)
                        {
                            MonoSingleton<StyleHUD>.Instance.AddPoints(250, "<color=#FF6600>SUBTERRANEAN SUN</color><color=#FFFFFF>", gameObject, target);
                        }
                    }
                }
            }
        }

        private void TriggerNuclearExplosionAt(Vector3 endPos)
        {
            // When the explosion prefab is available, the copy and its Explosion sizes are scaled
            // by 2.8 and speeds by 1.5, so a damage of 10 becomes 28; otherwise a plain expanding
            // dome is drawn instead.
            if (GunControl_Start_Patch.MaliciousExplosionPrefab != null)
            {
                GameObject explosionObj = GameObject.Instantiate(GunControl_Start_Patch.MaliciousExplosionPrefab, endPos, Quaternion.identity);
                explosionObj.transform.localScale = Vector3.one * 2.8f;

                foreach (var expObj in explosionObj.GetComponentsInChildren<Explosion>(true))
                {
                    expObj.maxSize *= 2.8f;
                    expObj.speed *= 1.5f;
                    expObj.damage = Mathf.RoundToInt(expObj.damage * 2.8f);
                    expObj.enemyDamageMultiplier = 3.0f;
                    expObj.playerDamageOverride = 0;
                }
            }
            else
            {
                StartCoroutine(SpawnFallbackNuclearDome(endPos, 18.0f, 0.6f));
            }

            // This radius pass runs with either visual. Each enemy with a collider within 18 units
            // takes 85 percent of directBeamDamage once, 21.25 at the default 25, with knockback
            // pointing away from the centre and tilted up by 0.4.
            Collider[] colliders = Physics.OverlapSphere(endPos, 18.0f, enemyLayer);
            HashSet<EnemyIdentifier> hitEnemies = new HashSet<EnemyIdentifier>();
            foreach (var col in colliders)
            {
                var target = col.GetComponentInParent<EnemyIdentifier>();
                if (target != null && !target.dead && hitEnemies.Add(target))
                {
                    bool wasAlive = !target.dead;
                    Vector3 knockDir = (target.transform.position - endPos).normalized + Vector3.up * 0.4f;
                    target.DeliverDamage(target.gameObject, knockDir * 45f, endPos, directBeamDamage * 0.85f, true, 0f, gameObject, false, false);

                    var fl = target.GetComponentInChildren<Flammable>();
                    if (fl != null) fl.Burn(8.0f, false);

                    if (wasAlive && target.dead)
                    {
                        if (MonoSingleton<StyleHUD>.Instance != null)
                        {
                            MonoSingleton<StyleHUD>.Instance.AddPoints(250, "<color=#FF6600>NUCLEAR FUSION</color><color=#FFFFFF>", gameObject, target);
                        }
                    }
                }
            }
        }

        private IEnumerator FadeOutBeam(GameObject beam, float duration)
        {
            if (beam == null) yield break;
            Vector3 startScale = beam.transform.localScale;
            float elapsed = 0f;

            foreach (var t in beam.GetComponentsInChildren<Transform>(true))
            {
                if (t.name.ToLower().Contains("outer"))
                {
                    var r = t.GetComponent<Renderer>();
                    if (r != null)
                    {
                        r.material.shader = Shader.Find("Sprites/Default");
                        r.material.color = new Color(1f, 0.35f, 0.05f, 0.22f);
                    }
                }
            }

            // The loop also ends if the beam was destroyed elsewhere.
            while (elapsed < duration && beam != null)
            {
                elapsed += Time.deltaTime;
                float progress = elapsed / duration;
                // Width shrinks along a squared curve while length is kept, so halfway through the
                // width is still 0.75 and most of the fade comes near the end.
                float scaleMult = Mathf.Lerp(1f, 0f, progress * progress);
                beam.transform.localScale = new Vector3(startScale.x * scaleMult, startScale.y * scaleMult, startScale.z);
                yield return null;
            }

            if (beam != null) GameObject.Destroy(beam);
        }

        private IEnumerator SpawnFallbackNuclearDome(Vector3 center, float maxRadius, float duration)
        {
            GameObject dome = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // With its collider removed, the expanding sphere is purely visual. It is destroyed
            // after duration even if switching weapons stops this coroutine.
            GameObject.Destroy(dome.GetComponent<Collider>());
            GameObject.Destroy(dome, duration);
            dome.transform.position = center;
            var renderer = dome.GetComponent<Renderer>();
            if (renderer != null)
            {
                renderer.material = new Material(Shader.Find("Sprites/Default"));
                renderer.material.color = new Color(1f, 0.25f, 0.05f, 0.7f);
                GameObject.Destroy(renderer.material, duration);
            }

            float elapsed = 0f;
            while (elapsed < duration && dome != null)
            {
                elapsed += Time.deltaTime;
                float progress = elapsed / duration;
                // Cubic ease-out from scale 1 to twice the radius, 36 for a radius of 18: halfway
                // through it is already 1 + 35 × 0.875 ≈ 31.6, while alpha falls linearly from
                // 0.75 to 0.
                float currentScale = Mathf.Lerp(1f, maxRadius * 2f, 1f - Mathf.Pow(1f - progress, 3f));
                dome.transform.localScale = Vector3.one * currentScale;

                if (renderer != null)
                {
                    Color col = renderer.material.color;
                    col.a = Mathf.Lerp(0.75f, 0f, progress);
                    renderer.material.color = col;
                }
                yield return null;
            }

            if (dome != null) GameObject.Destroy(dome);
        }
    }
}
