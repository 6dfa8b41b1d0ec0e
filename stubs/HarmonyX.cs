// Stand-in for the two members of HarmonyX, the Harmony that BepInEx ships, that Lib.Harmony lacks;
// both hand on to Lib.Harmony.
using System;

namespace HarmonyLib
{
    public static class HarmonyX
    {
        extension(Harmony)
        {
            // A Harmony with a new id, which applies the patches of the given type.
            public static Harmony CreateAndPatchAll(Type type)
            {
                var harmony = new Harmony("harmony-auto-" + Guid.NewGuid());
                harmony.CreateClassProcessor(type).Patch();
                return harmony;
            }
        }

        // Removes every patch of this Harmony's id.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
