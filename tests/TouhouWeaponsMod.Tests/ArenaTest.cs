/*
 * Base for the arena tests. A static constructor sends console output into one shared StringWriter
 * and loads the plug-in. Each instance builds a new Arena and then empties that writer, so Log
 * holds only what the test itself causes. Helpers run script lines, find enemies by name and
 * compare the "roots:" line of the arena state. Parallel runs are disabled for the whole assembly
 * because every test shares the static log, the plug-in's static fields and the bundle file on
 * disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TouhouWeaponsMod;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TouhouWeaponsMod.Tests
{
    // Each test plays a fresh arena of the host example, after its first frame, with the plug-in loaded once.
    public abstract class ArenaTest
    {
        static readonly StringWriter log = new StringWriter();
        protected static readonly string BundlePath = Path.Combine(AppContext.BaseDirectory, "touhouweapons");
        protected Arena.Arena A;

        static ArenaTest()
        {
            Console.SetOut(log);
            Arena.Arena.LoadPlugin();
        }

        protected ArenaTest()
        {
            NewArena();
            // Clearing after NewArena drops whatever setup and the first frame printed.
            log.GetStringBuilder().Clear();
        }

        protected static string Log => log.ToString();

        protected void Run(params string[] lines)
        {
            foreach (string line in lines) A.Run(line);
        }

        protected EnemyIdentifier Enemy(string name) => A.Enemies.First(e => e.name == name);

        /// <summary>
        /// Only the first line of State is compared, so the expected text is just the on/off list
        /// that follows "roots: ".
        /// </summary>
        protected void Roots(string expected) => Assert.Equal("roots: " + expected, A.State().Split('\n')[0]);

        protected void NewArena()
        {
            A = new Arena.Arena();
            Arena.Arena.Frames(1);
        }

        // Loads the plug-in again over the given bundle text (null: no bundle file), runs the check, then loads the shipped bundle again.
        protected static void WithBundle(string bundle, Action check)
        {
            string shipped = File.ReadAllText(BundlePath);
            try
            {
                // A null bundle deletes the file, which tests the plug-in's handling of a missing
                // bundle.
                if (bundle == null) File.Delete(BundlePath);
                else File.WriteAllText(BundlePath, bundle);
                Reload();
                check();
            }
            finally
            {
                // The shipped text is written back in finally, so even a failing check leaves the
                // file and the loaded assets as later tests expect.
                File.WriteAllText(BundlePath, shipped);
                Reload();
            }
        }

        static void Reload()
        {
            // Unpatching under the same Harmony id before LoadPlugin keeps the patches from being
            // applied twice.
            new Harmony("com.ralsalor.touhouweapons").UnpatchAll("com.ralsalor.touhouweapons");
            // Every public static field of Plugin is nulled, so an asset the new bundle lacks
            // stays null instead of keeping the earlier bundle's object.
            foreach (FieldInfo field in typeof(Plugin).GetFields(BindingFlags.Public | BindingFlags.Static)) field.SetValue(null, null);
            log.GetStringBuilder().Clear();
            Arena.Arena.LoadPlugin();
        }
    }
}
