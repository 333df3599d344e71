// Stand-in for two Harmony members that Lib.Harmony 2.4.3 lacks and the plug-in calls. They hand
// on to the real Harmony: PatchAll(Type) patches one annotated class, UnpatchSelf removes this
// instance's patches.
using System;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }

        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
