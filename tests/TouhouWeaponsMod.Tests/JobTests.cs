/*
 * Plays weapon scenarios through the arena's script lines. Each test checks the outcome in the
 * console log, in enemy health and death, in the "roots:" state line, or in the static fields of
 * GunControl_Start_Patch. The tests cover bundle sorting, equipping and cycling slots 7 and 8, the
 * ways a slot is cleared, the HUD sprites, and each weapon's primary and alternate fire. Count
 * tallies literal occurrences of a text in the log. Left reports whether any clone of a prefab,
 * active or not, is still in the scene.
 */
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using P = TouhouWeaponsMod.GunControl_Start_Patch;

namespace TouhouWeaponsMod.Tests
{
    public class JobTests : ArenaTest
    {
        /// <summary>
        /// Regex.Escape makes brackets and dots match literally. For example, "[Game] Filth took"
        /// counts every damage line for Filth.
        /// </summary>
        static int Count(string text) => Regex.Matches(Log, Regex.Escape(text)).Count;

        /// <summary>
        /// Passing true includes inactive objects, so a hidden leftover clone still counts as left.
        /// </summary>
        static bool Left(string prefab) => Object.FindObjectsOfType<GameObject>(true).Any(g => g.name == prefab + "(Clone)");

        [Fact]
        public void AwakeSortsEveryBundleAssetIntoItsField()
        {
            // The comparison is ordered, so it follows the order in which GetFields returns
            // Plugin's public static fields. A field left null yields a null name and breaks the
            // match.
            string[] names = typeof(Plugin).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Select(f => ((Object)f.GetValue(null))?.name).ToArray();
            Assert.Equal(new[] { "MiniHakkeroWeapon", "GoheiWeapon", "DanmakuOrb", "HakkeroIcon", "HakkeroGlowIcon", "GoheiIcon",
                "GoheiGlowIcon", "SakuyaHandKnife", "SakuyaThrownKnife", "KnifeIcon", "KnifeGlowIcon", "OkuuControlRod",
                "OkuuNuclearBeam", "OkuuIcon", "OkuuGlowIcon", "ReisenMegaphone", "LunarWaveBeam", "ReisenIcon", "ReisenGlowIcon" }, names);
        }

        [Fact]
        public void MissingBundleLogsTheErrorAndStillPatches() => WithBundle(null, () =>
        {
            Assert.Contains("[Error  :Plugin] Failed to load 'touhouweapons' AssetBundle!", Log);
            // The test's arena was built before WithBundle reloaded the plug-in, so a new one is
            // made to run start-up under the reloaded plug-in.
            NewArena();
            Run("press 7");
            Assert.True(P.IsSlot7Equipped);
            Assert.False(A.Revolver.activeSelf);
        });

        [Fact]
        public void StartBuildsFiveHiddenRootsAndAStrippedArmClone()
        {
            foreach (GameObject root in new[] { P.ActiveHakkero, P.ActiveGohei, P.ActiveKnives, P.ActiveOkuuRod, P.ActiveReisen })
            {
                Assert.False(root == null);
                Assert.False(root.activeSelf);
                Assert.Same(A.Gun.transform, root.transform.parent);
            }
            // The true arguments include inactive children. The clone keeps its skinned mesh but
            // carries no scripts and no audio sources.
            Transform arm = P.ActiveReisen.transform.Find("V1RightArm");
            Assert.NotNull(arm.GetComponentInChildren<SkinnedMeshRenderer>(true));
            Assert.Empty(arm.GetComponentsInChildren<MonoBehaviour>(true));
            Assert.Empty(arm.GetComponentsInChildren<AudioSource>(true));
        }

        [Fact]
        public void Slot7EquipsAndCyclesHakkeroGoheiKnives()
        {
            // Trace: 7 gives Hakkero, 7 again gives Gohei, E gives Knives, and 7 from Knives wraps
            // back to Hakkero.
            Run("press 7");
            Assert.False(A.Revolver.activeSelf);
            Roots("Hakkero=on Gohei=off Knives=off OkuuRod=off Megaphone=off");
            Run("press 7");
            Roots("Hakkero=off Gohei=on Knives=off OkuuRod=off Megaphone=off");
            Run("press E");
            Roots("Hakkero=off Gohei=off Knives=on OkuuRod=off Megaphone=off");
            Run("press 7");
            Roots("Hakkero=on Gohei=off Knives=off OkuuRod=off Megaphone=off");
        }

        [Fact]
        public void Slot8EquipsTheRodAndSwitchesToTheMegaphoneAndBack()
        {
            // Trace: 8 gives the rod, 8 again gives the megaphone, and E from the megaphone
            // returns to the rod.
            Run("press 8");
            Assert.False(A.Revolver.activeSelf);
            Roots("Hakkero=off Gohei=off Knives=off OkuuRod=on Megaphone=off");
            Run("press 8");
            Roots("Hakkero=off Gohei=off Knives=off OkuuRod=off Megaphone=on");
            Run("press E");
            Roots("Hakkero=off Gohei=off Knives=off OkuuRod=on Megaphone=off");
        }

        [Fact]
        public void NumberKeysAndScrollUnequipAndShowTheFirearm()
        {
            foreach (string unequip in new[] { "press 1", "scroll 1" })
            {
                // Both inputs run in the same arena, so slot 7 is equipped again before each one.
                Run("press 7", unequip);
                Assert.False(P.IsSlot7Equipped);
                Assert.True(A.Revolver.activeSelf);
                Roots("Hakkero=off Gohei=off Knives=off OkuuRod=off Megaphone=off");
            }
        }

        [Fact]
        public void DeathClearsBothSlots()
        {
            Run("press 8", "die", "frames 1", "respawn", "frames 1");
            Assert.False(P.IsSlot7Equipped || P.IsSlot8Equipped);
            Roots("Hakkero=off Gohei=off Knives=off OkuuRod=off Megaphone=off");
        }

        [Fact]
        public void ShopLockAndNoWeaponsHideTheSlotUntilTheFirstFrameAfter()
        {
            Run("press 8");
            // Each of the three blocks runs in turn on the same arena. A block must hide every
            // root one frame after it is set. Lifting it must bring the rod back one frame later,
            // which also leaves the rod on for the next block.
            foreach (System.Action<bool> block in new System.Action<bool>[] {
                on => A.Run(on ? "shop on" : "shop off"), on => A.Run(on ? "lock on" : "lock off"), on => A.Gun.noWeapons = on })
            {
                block(true);
                Run("frames 1");
                Roots("Hakkero=off Gohei=off Knives=off OkuuRod=off Megaphone=off");
                block(false);
                Run("frames 1");
                Roots("Hakkero=off Gohei=off Knives=off OkuuRod=on Megaphone=off");
            }
        }

        [Fact]
        public void NoWeaponHidesTheRoots()
        {
            Run("press 7");
            GameObject hakkero = P.ActiveHakkero;
            Run("noweapon");
            Assert.False(hakkero.activeSelf);
            Roots("Hakkero=off Gohei=off Knives=off OkuuRod=off Megaphone=off");
        }

        [Fact]
        public void HudShowsTheEquippedWeaponsIconAndGlow()
        {
            // Three presses of 7 reach the knives; the extra frame lets the HUD take the new
            // sprites.
            Run("press 7", "press 7", "press 7", "frames 1");
            Assert.Same(Plugin.KnifeIcon, A.HudImage.sprite);
            Assert.Same(Plugin.KnifeGlowIcon, A.HudGlow.sprite);
        }

        [Fact]
        public void MasterSparkLaunchesThePlayerAndBurnsAnEnemyTickByTick()
        {
            // The first frame of the spark deals exactly one damage tick. The next 119 frames must
            // add more ticks, a launch, burning and the kill.
            Run("press 7", "hold mouse0", "frames 1");
            Assert.Equal(1, Count("[Game] Filth took"));
            Run("frames 119");
            Assert.Contains("[Game] Launch", Log);
            Assert.True(Count("[Game] Filth took") > 1);
            Assert.Contains("[Game] Filth burns", Log);
            Assert.Contains("MASTER SPARKED", Log);
            Assert.True(Enemy("Filth").dead);
        }

        [Fact]
        public void GoheiSwingParriesANearbyHostileProjectile()
        {
            Run("press 7", "press 7", "frames 20", "hold mouse0", "frames 1");
            // Only one projectile exists, so its friendly flag turning true shows the swing
            // parried it.
            Assert.True(Object.FindObjectsOfType<Projectile>(true).Single().friendly);
            Assert.Contains("[Game] Parry flash", Log);
            Assert.Contains("LUNATIC PARRY", Log);
        }

        [Fact]
        public void GoheiMeleeDamagesAnEnemyInRangeAndHeals()
        {
            A.Player.hp = 50;
            Run("press 7", "press 7", "aim 1 0 0", "hold mouse0", "frames 1");
            Assert.True(Enemy("Stray").dead);
            // Trace: hp rises from 50 to 65, so one hit heals 15.
            Assert.Equal(65, A.Player.hp);
            Assert.Contains("PURIFIED", Log);

            NewArena();
            A.Player.hp = 50;
            Enemy("Stray").health = 100;
            Run("press 7", "press 7", "aim 1 0 0", "hold mouse0", "frames 1");
            // With Stray at 100 so it survives, 100 − 95 shows the swing deals 5, and the heal is
            // still 15.
            Assert.Equal(95, Enemy("Stray").health, 3);
            Assert.Equal(65, A.Player.hp);
        }

        [Fact]
        public void GoheiAlternateFireSendsAFanOfOrbs()
        {
            Run("press 7", "press 7", "hold mouse1", "frames 1", "release mouse1", "frames 30");
            // Three orbs at 1.2 each remove 3.6, leaving 1.4 of Filth's health here, since 5 − 3.6
            // = 1.4.
            Assert.Equal(3, Count("[Game] Filth took 1.2 damage"));
            Assert.Equal(1.4f, Enemy("Filth").health, 3);
        }

        [Fact]
        public void KnivesThrowAFanThatHitsAnEnemy()
        {
            Run("press 7", "press 7", "press 7", "frames 1", "hold mouse0", "frames 2", "release mouse0", "frames 30");
            // Three thrown knives each land once for 1.4.
            Assert.Equal(3, Count("[Game] Filth took 1.4 damage"));
        }

        [Fact]
        public void KnivesRingIsSuspendedAndFliesOnRelease()
        {
            // While mouse1 is held, the ring stays suspended, so 30 frames leave Filth alive. It
            // dies only after the release.
            Run("press 7", "press 7", "press 7", "frames 1", "hold mouse1", "frames 30");
            Assert.False(Enemy("Filth").dead);
            Run("release mouse1", "frames 60");
            Assert.True(Enemy("Filth").dead);
            Assert.Contains("KILLING DOLL", Log);

            NewArena();
            Run("press 7", "press 7", "press 7", "frames 1", "aim 1 0 0", "hold mouse1", "frames 30");
            Transform cam = MonoSingleton<CameraController>.Instance.transform;
            SakuyaKnifeProjectile[] ring = Object.FindObjectsOfType<SakuyaKnifeProjectile>();
            Assert.NotEmpty(ring);
            // Each suspended knife sits 1.1 from the point 1.6 ahead of the camera along its
            // forward.
            Assert.All(ring, k => Assert.Equal(1.1f, Vector3.Distance(k.transform.position, cam.position + cam.forward * 1.6f), 3));
        }

        /// <summary>
        /// The rod fires on release after one held frame; the 120 frames let the beam finish.
        /// </summary>
        void FireRod() => Run("hold mouse0", "frames 1", "release mouse0", "frames 120");

        [Fact]
        public void OkuuRodBlastsTheEnemiesAtTheEndOfTheBeam()
        {
            Run("press 8", "frames 1");
            FireRod();
            Assert.Contains("SUBTERRANEAN SUN", Log);
            // The explosion comes at the far end of the beam, at z 6.75. Maurice, who is reached
            // only through the portals, survives.
            Assert.Contains("[Game] Explosion at (0, 1.5, 6.75), size 14", Log);
            Assert.All(new[] { "Filth", "Stray", "Schism", "Soldier" }, name => Assert.True(Enemy(name).dead));
            Assert.False(Enemy("Maurice").dead);

            NewArena();
            Enemy("Filth").health = 100;
            // The rod is unequipped 100 frames into the beam. From 100, Filth ends at 44.75, so it
            // took 55.25, and no beam clone may remain afterwards.
            Run("press 8", "frames 1", "hold mouse0", "frames 1", "release mouse0", "frames 100", "press 1", "frames 60");
            Assert.Equal(44.75f, Enemy("Filth").health, 3);
            Assert.False(Left("OkuuNuclearBeam"));
        }

        [Fact]
        public void OkuuBeamPassesThroughTheLinkedPortals()
        {
            // Aiming along −z sends the beam through the portals, so it kills Maurice and leaves
            // Filth untouched.
            Run("press 8", "frames 1", "aim 0 0 -1");
            FireRod();
            Assert.True(Enemy("Maurice").dead);
            Assert.False(Enemy("Filth").dead);
        }

        [Fact]
        public void OkuuSecondShotWithinTheCooldownOnlyShowsCooling()
        {
            Run("press 8", "frames 1", "aim 0 0 -1");
            FireRod();
            Run("aim 0 0 1");
            FireRod();
            Assert.Contains("[Game] Subtitle: COOLING", Log);
            // The second shot at Filth falls within the cooldown, so Filth keeps all 5 health.
            Assert.Equal(5, Enemy("Filth").health);
        }

        [Fact]
        public void MegaphoneHeadshotDealsDoubleDamage()
        {
            // Aiming at height 1.25 on Filth scores a headshot. 5 damage is double the 2.5 a body
            // hit deals in RuleTests, and it kills Filth.
            Run("press 8", "press 8", "frames 1", "aim 0 1.25 8", "hold mouse0", "frames 1");
            Assert.Contains("[Game] Filth took 5 damage", Log);
            Assert.True(Enemy("Filth").dead);
            Assert.Contains("LUNATIC HEADSHOT", Log);
            // After release and unequip, 60 frames must leave no lunar wave clone behind.
            Run("release mouse0", "press 1", "frames 60");
            Assert.False(Left("LunarWaveBeam"));
        }

        [Fact]
        public void MegaphoneBlastPiercesEnemiesGlassAndBreakables()
        {
            // One alternate shot along −x must pass through the glass and the crate and still
            // reach both enemies, each left at 1.5.
            Run("press 8", "press 8", "frames 1", "aim -1 0 0", "hold mouse1", "frames 1");
            Assert.Contains("[Game] Glass shatters", Log);
            Assert.Contains("[Game] Crate breaks", Log);
            Assert.Equal(1.5f, Enemy("Schism").health, 3);
            Assert.Equal(1.5f, Enemy("Soldier").health, 3);
        }
    }
}
