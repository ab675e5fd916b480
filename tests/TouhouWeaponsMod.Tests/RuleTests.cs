/*
 * Checks edge rules: how ambiguous bundle names are sorted into fields, slot 8 without a megaphone
 * asset, a key pressed on the frame the shop closes, disabling and re-enabling GunControl, and
 * which colliders stop the lunar shot. Bundle variants are written as text and loaded through
 * WithBundle.
 */
using System.IO;
using UnityEngine;
using Xunit;
using P = TouhouWeaponsMod.GunControl_Start_Patch;

namespace TouhouWeaponsMod.Tests
{
    public class RuleTests : ArenaTest
    {
        [Fact]
        public void SorterTakesTheFirstMatchingKeywordAndTheFirstSpritePerSlot() => WithBundle(
            "prefab SakuyaHandThrownKnife\nprefab OkuuRodMegaphone\nprefab ReisenIconHolder SpriteRenderer=blank\nprefab HakkeroModel\n"
            + "sprite blank 4 4\nsprite sakuya_gohei_glow 4 4\nsprite knife_glow 4 4\n", () =>
        {
            Assert.Equal("HakkeroModel", Plugin.MiniHakkeroPrefab.name);
            Assert.Equal("SakuyaHandThrownKnife", Plugin.SakuyaHandPrefab.name);
            Assert.Null(Plugin.SakuyaKnifePrefab);
            Assert.Equal("OkuuRodMegaphone", Plugin.OkuuRodPrefab.name);
            Assert.Null(Plugin.ReisenMegaphonePrefab);
            Assert.Equal("ReisenIconHolder", Plugin.ReisenIcon.name);
            Assert.Equal("sakuya_gohei_glow", Plugin.KnifeGlowIcon.name);
            Assert.Null(Plugin.GoheiGlowIcon);
        });

        [Fact]
        public void Slot8StaysOnTheRodWhenTheMegaphoneIsMissing()
        {
            // Removes the megaphone prefab entry together with its two AudioSource child lines,
            // leaving the rest of the shipped bundle.
            WithBundle(File.ReadAllText(BundlePath).Replace("prefab ReisenMegaphone MeshRenderer\n  Shot AudioSource\n  AltShot AudioSource\n", ""), () =>
            {
                Assert.Null(Plugin.ReisenMegaphonePrefab);
                NewArena();
                Run("press 8", "press 8", "press E");
                Assert.Equal(0, P.Slot8Variation);
                // With no megaphone asset the root is never built, which shows as "none". Pressing
                // 8 and E keep the variation at 0.
                Roots("Hakkero=off Gohei=off Knives=off OkuuRod=on Megaphone=none");
            });
        }

        [Fact]
        public void RestoreAfterUnlockIgnoresThatFramesKey()
        {
            // The 8 pressed on the frame the shop closes is ignored, so Hakkero comes back; only
            // the next press takes effect.
            Run("press 7", "shop on", "frames 1", "shop off", "press 8");
            Assert.False(P.IsSlot8Equipped);
            Roots("Hakkero=on Gohei=off Knives=off OkuuRod=off Megaphone=off");
            Run("press 8");
            Roots("Hakkero=off Gohei=off Knives=off OkuuRod=on Megaphone=off");
        }

        [Fact]
        public void GunControlOffHidesTheRodAndOnRestoresItUnlessDead()
        {
            Run("press 8");
            A.Gun.gameObject.SetActive(false);
            Roots("Hakkero=off Gohei=off Knives=off OkuuRod=off Megaphone=off");
            A.Gun.gameObject.SetActive(true);
            Roots("Hakkero=off Gohei=off Knives=off OkuuRod=on Megaphone=off");
            Assert.False(A.Revolver.activeSelf);
            A.Gun.gameObject.SetActive(false);
            // Dying while GunControl is off means re-enabling it must not bring the rod back.
            Run("die");
            A.Gun.gameObject.SetActive(true);
            Roots("Hakkero=off Gohei=off Knives=off OkuuRod=off Megaphone=off");
        }

        [Fact]
        public void SolidWallStopsTheLunarShotAndATriggerDoesNot()
        {
            Run("press 8", "press 8", "frames 1");
            // A solid wall at z 4 stands between the player and Filth. The first shot leaves Filth
            // at 5; once the wall is a trigger, one shot takes 2.5.
            BoxCollider box = Arena.Arena.Box(new GameObject("Wall"), new Vector3(0, 1.5f, 4), new Vector3(4, 4, 0.2f)).GetComponent<BoxCollider>();
            Run("hold mouse0", "frames 1", "release mouse0", "frames 30");
            Assert.Equal(5, Enemy("Filth").health);
            box.isTrigger = true;
            Run("hold mouse0", "frames 1");
            Assert.Equal(2.5f, Enemy("Filth").health, 3);
        }
    }
}
