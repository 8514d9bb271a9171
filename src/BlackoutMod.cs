/*
 * Applies all Harmony patches in this assembly once at game startup, which activates the ExitMap,
 * Kill and SetFaction patches.
 */
using HarmonyLib;
using System.Reflection;
using Verse;

namespace Blackout
{
    [StaticConstructorOnStartup]
    public static class BlackoutMod
    {
        static BlackoutMod()
        {
            var harmony = new Harmony("com.WelneVan.Blackout");
            harmony.PatchAll(Assembly.GetExecutingAssembly());

            Log.Message("[Blackout] Non-Lethal Framework initialized.");
        }
    }
}
