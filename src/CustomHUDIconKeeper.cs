/*
 * Two components handle how the held weapon looks. The first finds the weapon HUD's icon images
 * when it is enabled, then sets the chosen sprites and tint on them again every LateUpdate. The
 * second records each finger bone's resting local rotation once, then sets every bone to that rest
 * pose plus a fixed curl every LateUpdate. Both write in LateUpdate, so their values are the last
 * ones applied each frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using ULTRAKILL.Portal;
using UnityEngine;

namespace TouhouWeaponsMod
{
    // --- CUSTOM HUD ICON MAINTAINER ---
    public class CustomHUDIconKeeper : MonoBehaviour
    {
        public Sprite mainIcon;
        public Sprite glowIcon;
        public Color hudColor = Color.white;

        /// <summary>
        /// Filled by OnEnable. If several WeaponHUD objects exist, the images of the last one
        /// scanned are kept.
        /// </summary>
        private UnityEngine.UI.Image mainImg, glowImg;

        private void OnEnable()
        {
            if (mainIcon == null) return;
            foreach (var hud in UnityEngine.Object.FindObjectsOfType<WeaponHUD>(true))
            {
                if (hud == null) continue;
                var images = hud.GetComponentsInChildren<UnityEngine.UI.Image>(true);
                foreach (var img in images)
                {
                    if (img == null) continue;
                    // Child images are told apart only by object name: "Image (1)" is taken as the
                    // glow layer and "Image" as the main icon.
                    if (img.gameObject.name == "Image (1)") glowImg = img;
                    else if (img.gameObject.name == "Image") mainImg = img;
                }
            }
        }

        private void LateUpdate()
        {
            if (mainIcon == null) return;
            // This is set again every frame, so a sprite set on these images earlier in the frame
            // is overwritten. The glow image falls back to the main icon when no glow sprite is
            // given.
            if (mainImg != null) { mainImg.sprite = mainIcon; mainImg.color = hudColor; }
            if (glowImg != null) { glowImg.sprite = glowIcon != null ? glowIcon : mainIcon; glowImg.color = hudColor; }
        }
    }

    // --- V-1 HAND POSER ---
    public class V1HandPoser : MonoBehaviour
    {
        public float thumbCurl = 15f;
        public float indexCurl = 25f;
        public float middleCurl = 28f;
        public float ringCurl = 30f;
        public float pinkyCurl = 32f;
        /// <summary>
        /// Every curl rotates around this axis, in each bone's local space.
        /// </summary>
        public Vector3 bendAxis = new Vector3(-1f, 0f, 0f);

        /// <summary>
        /// Rest rotations are captured once in Start. Curls are always computed from these, so they
        /// do not build up from frame to frame.
        /// </summary>
        private Dictionary<Transform, Quaternion> baseRotations = new Dictionary<Transform, Quaternion>();
        private List<Transform> thumbBones = new List<Transform>();
        private List<Transform> indexBones = new List<Transform>();
        private List<Transform> middleBones = new List<Transform>();
        private List<Transform> ringBones = new List<Transform>();
        private List<Transform> pinkyBones = new List<Transform>();

        private void Start()
        {
            var allTransforms = GetComponentsInChildren<Transform>(true);
            foreach (var t in allTransforms)
            {
                if (t == null) continue;
                string name = t.name.ToLower();
                
                // Skip end, IK and target bones
                if (name.Contains("end") || name.Contains("ik") || name.Contains("target")) continue;

                // The else-if order settles shared names: a bone whose name matches two fingers
                // joins only the first in thumb, index, middle, ring, pinky order.
                if (name.Contains("thumb")) { thumbBones.Add(t); baseRotations[t] = t.localRotation; }
                else if (name.Contains("index")) { indexBones.Add(t); baseRotations[t] = t.localRotation; }
                else if (name.Contains("middle")) { middleBones.Add(t); baseRotations[t] = t.localRotation; }
                else if (name.Contains("ring")) { ringBones.Add(t); baseRotations[t] = t.localRotation; }
                else if (name.Contains("pinky") || name.Contains("little")) { pinkyBones.Add(t); baseRotations[t] = t.localRotation; }
            }
        }

        private void LateUpdate()
        {
            CurlFinger(thumbBones, thumbCurl);
            CurlFinger(indexBones, indexCurl);
            CurlFinger(middleBones, middleCurl);
            CurlFinger(ringBones, ringCurl);
            CurlFinger(pinkyBones, pinkyCurl);
        }

        private void CurlFinger(List<Transform> bones, float totalAngle)
        {
            foreach (var b in bones)
            {
                if (b != null && baseRotations.TryGetValue(b, out Quaternion baseRot))
                {
                    // Each bone gets half its finger's angle, so index bones with indexCurl 25 sit
                    // 12.5 degrees from rest around bendAxis.
                    b.localRotation = baseRot * Quaternion.Euler(bendAxis * (totalAngle * 0.5f));
                }
            }
        }
    }
}
