/*
 * Makes mining leave deposits untouched by rewriting the IL of MinerComponent.InternalUpdate when
 * the plugin loads. Awake reads two config switches and hands SetInfiniteResources to Harmony, and
 * OnDestroy removes the patches again. The transpiler uses Find to compare each instruction's text
 * form against string patterns. It looks for three decrements: a vein's amount, the planet's
 * per-type total and a vein group's amount. Where all three are found, the constant 1 being
 * subtracted becomes 0. Ore and oil are each handled only when their switch is on, with the oil
 * search starting at instruction 460 instead of 100.
 */
using System.Collections.Generic;
using System;
using HarmonyLib;
using System.Reflection.Emit;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace InfiniteResources
{
    [BepInPlugin("com.DrabeRex.InfiniteResources", "Infinite Resources", "1.0.0")]
    public class dspInfiniteResources : BaseUnityPlugin
    {
        /// <summary>
        /// Gates only the informational log lines in the transpiler; error lines are written
        /// regardless.
        /// </summary>
        public static bool debugmode = true;

        public void Awake()
        {
            // Copied to a static field because the transpiler is static and has no access to the
            // instance Logger.
            logger = Logger;
            // Bind returns the value already saved in the config file if there is one, otherwise
            // the default true.
            configEnableVein = Config.Bind("General", "EnableInfiniteVeins", true, "Enable Infinite Ore Veins");
            configEnableOil = Config.Bind("General", "EnableInfiniteOil", true, "Enable Infinite OIL Veins");
            // The switches must be bound before this call, because Harmony runs the transpiler
            // during patching and it reads configEnableVein and configEnableOil then; changing
            // them afterwards has no effect until the method is patched again.
            _harmony = HarmonyLib.Harmony.CreateAndPatchAll(typeof(SetInfiniteResources));
        }

        private void OnDestroy()
        {
            // Removes every patch applied through this Harmony instance, restoring the original
            // method body.
            _harmony.UnpatchSelf();
        }

        //needle is IL instructions as string arr, searchoffset skips X lines to search for needle
        public static int Find(List<CodeInstruction> haystack, string[] needle, int searchoffset = 0)
        {
            // The upper bound keeps i + j inside the list, e.g. 500 instructions and a 6-entry
            // needle give a last start of 494; a searchoffset past that returns -1.
            for (int i = searchoffset; i <= haystack.Count - needle.Length; i++)
            {
                var found = true;
                for (int j = 0; j < needle.Length; j++)
                {
                    // The comparison is exact text, so operand details such as member names and
                    // local indexes must match character for character.
                    if (haystack[i + j].ToString() != needle[j])
                    {
                        found = false;
                        break;
                    }
                }
                if (found)
                    return i;
            }
            return -1; // not found
        }

        /// <summary>
        /// Static so the static transpiler can log.
        /// </summary>
        public static ManualLogSource logger;
        /// <summary>
        /// Read inside the transpiler at patch time, not on every miner update.
        /// </summary>
        public static ConfigEntry<bool> configEnableVein;
        public static ConfigEntry<bool> configEnableOil;

        /// <summary>
        /// Kept so OnDestroy can undo exactly these patches.
        /// </summary>
        private Harmony _harmony;



            /// <summary>
            /// Expresses the same six instructions as veinPattern as Harmony CodeMatch predicates;
            /// the transpiler itself searches with the string patterns.
            /// </summary>
            private static CodeMatch[] veinMatch = new CodeMatch[]{ 
                new CodeMatch(OpCodes.Ldflda, typeof(int), "VeinData::amount"),
                new CodeMatch(OpCodes.Dup, null, null),
                new CodeMatch(OpCodes.Ldind_I4, null, null),
                new CodeMatch(OpCodes.Ldc_I4_1, null, null),
                new CodeMatch(OpCodes.Sub, null, null),
                new CodeMatch(OpCodes.Stind_I4, null, null)
            };
            /// <summary>
            /// Position of "ldc.i4.1 NULL" inside veinPattern (3), planetPattern or
            /// oilplanetPattern (9) and groupPattern (3); both the ore and the oil pass use it.
            /// </summary>
            private static int[] ileditoffset = { 3, 9, 3 };
            //string arr for easier find function use
            private static string[] veinPattern = {
                "ldflda System.Int32 VeinData::amount",
                "dup NULL",
                "ldind.i4 NULL",
                "ldc.i4.1 NULL",
                "sub NULL",
                "stind.i4 NULL"
            };


            /// <summary>
            /// CodeMatch form of planetPattern, with get_planet matched by method name only.
            /// </summary>
            private static CodeMatch[] veinPlanetMatch = new CodeMatch[]{
                new CodeMatch(i => i.opcode == OpCodes.Callvirt && ((MethodInfo)i.operand).Name == "get_planet", null),
                new CodeMatch(OpCodes.Ldfld, typeof(long), "PlanetData::veinAmounts"),
                new CodeMatch(OpCodes.Ldarg_2, null, null),  
                new CodeMatch(OpCodes.Ldloc_1, null, null),
                new CodeMatch(OpCodes.Ldelema, typeof(VeinData), null),
                new CodeMatch(OpCodes.Ldfld, typeof(EVeinType), "VeinData::type"),
                new CodeMatch(OpCodes.Ldelema, typeof(long), null),
                new CodeMatch(OpCodes.Dup, null, null), 
                new CodeMatch(OpCodes.Ldind_I8, null, null), 
                new CodeMatch(OpCodes.Ldc_I4_1, null, null), 
                new CodeMatch(OpCodes.Conv_I8, null, null), 
                new CodeMatch(OpCodes.Sub, null, null)
            };
            /// <summary>
            /// Decrement of the planet's veinAmounts entry indexed by the vein's type, with the
            /// vein index taken from local 1.
            /// </summary>
            private static string[] planetPattern = {
                "callvirt PlanetData PlanetFactory::get_planet()",
                "ldfld System.Int64[] PlanetData::veinAmounts",
                "ldarg.2 NULL",
                "ldloc.1 NULL",
                "ldelema VeinData",
                "ldfld EVeinType VeinData::type",
                "ldelema System.Int64",
                "dup NULL",
                "ldind.i8 NULL",
                "ldc.i4.1 NULL",
                "conv.i8 NULL",
                "sub NULL"
            };


            /// <summary>
            /// Same as planetPattern except the vein index comes from local 8.
            /// </summary>
            private static string[] oilplanetPattern = {
                "callvirt PlanetData PlanetFactory::get_planet()",
                "ldfld System.Int64[] PlanetData::veinAmounts",
                "ldarg.2 NULL",
                "ldloc.s 8 (System.Int32)",
                "ldelema VeinData",
                "ldfld EVeinType VeinData::type",
                "ldelema System.Int64",
                "dup NULL",
                "ldind.i8 NULL",
                "ldc.i4.1 NULL",
                "conv.i8 NULL",
                "sub NULL"
            };


            /// <summary>
            /// CodeMatch form of groupPattern.
            /// </summary>
            private static CodeMatch[] groupMatch = new CodeMatch[]{
                new CodeMatch(OpCodes.Ldflda, typeof(long), "PlanetData/VeinGroup::amount"),
                new CodeMatch(OpCodes.Dup, null, null),
                new CodeMatch(OpCodes.Ldind_I8, null, null),
                new CodeMatch(OpCodes.Ldc_I4_1, null, null),
                new CodeMatch(OpCodes.Conv_I8, null, null),
                new CodeMatch(OpCodes.Sub, null, null),
                new CodeMatch(OpCodes.Stind_I8, null, null)
            };
            /// <summary>
            /// 64-bit decrement, so conv.i8 widens the constant before sub; a 0 placed there still
            /// widens to 0L.
            /// </summary>
            private static string[] groupPattern = {
                "ldflda System.Int64 VeinGroup::amount",
                "dup NULL",
                "ldind.i8 NULL",
                "ldc.i4.1 NULL",
                "conv.i8 NULL",
                "sub NULL",
                "stind.i8 NULL"
            }; 

            /// <summary>
            /// Ldloc_S is given no operand here, so this form would accept any short local index,
            /// unlike the string pattern, which requires 8.
            /// </summary>
            private static CodeMatch[] oilPlanetMatch = new CodeMatch[] {
                new CodeMatch(i => i.opcode == OpCodes.Callvirt && ((MethodInfo)i.operand).Name == "get_planet", null),
                new CodeMatch(OpCodes.Ldfld, typeof(long), "PlanetData::veinAmounts"),
                new CodeMatch(OpCodes.Ldarg_2, null, null),
                new CodeMatch(OpCodes.Ldloc_S, null, null),
                new CodeMatch(OpCodes.Ldelema, typeof(VeinData), null),
                new CodeMatch(OpCodes.Ldfld, typeof(EVeinType), "VeinData::type"),
                new CodeMatch(OpCodes.Ldelema, typeof(long), null),
                new CodeMatch(OpCodes.Dup, null, null),
                new CodeMatch(OpCodes.Ldind_I8, null, null),
                new CodeMatch(OpCodes.Ldc_I4_1, null, null),
                new CodeMatch(OpCodes.Conv_I8, null, null),
                new CodeMatch(OpCodes.Sub, null, null)
            };


        /// <summary>
        /// Holds the patch methods that Awake passes to CreateAndPatchAll; HarmonyPatch ties
        /// Transpiler to MinerComponent.InternalUpdate.
        /// </summary>
        private static class SetInfiniteResources
        {

            //Vein Transpiler
            /// <summary>Infinite Ore Veins</summary>
            [HarmonyTranspiler, HarmonyPatch(typeof(MinerComponent), nameof(MinerComponent.InternalUpdate))]
            public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                if (debugmode)
                {
                    logger.LogInfo("Parsing MinerComponent.InternalUpdate()");
                }
                if (instructions == null)
                {
                    logger.LogInfo("ERROR: instructions was NULL!!");
                }
                var matcher = new CodeMatcher(instructions);
                if (debugmode)
                {
                    logger.LogInfo("Parsing Vein amount; instructions length = " + matcher.Length);
                }

                // Opcodes are changed in place on these instruction objects and this same list is
                // returned.
                var ins = matcher.Instructions();
                if (configEnableVein.Value) 
                {
                    // The first 100 instructions are skipped, and each pattern's first match after
                    // that is used.
                    int index = Find(ins, veinPattern, 100);
                    int indexPlanet = Find(ins, planetPattern, 100);
                    int indexGroup = Find(ins, groupPattern, 100);
                    // If any of the three sites is missing, nothing is edited, so either all three
                    // counters stop dropping or none do.
                    if (index == -1 || indexPlanet == -1 || indexGroup == -1)
                    {
                        logger.LogError("ERROR: Vein IL Instructions not found");
                        logger.LogError(String.Format("ERROR: {0} - {1} - {2}", index, indexPlanet, indexGroup));
                        
                    }
                    else if ( 
                        ins[index + ileditoffset[0]].opcode != OpCodes.Ldc_I4_1 ||
                        ins[indexPlanet + ileditoffset[1]].opcode != OpCodes.Ldc_I4_1 ||
                        ins[indexGroup + ileditoffset[2]].opcode != OpCodes.Ldc_I4_1
                    )
                    {
                        logger.LogError("ERROR: Vein IL Instructions not found");
                        logger.LogError(String.Format("ERROR: {0} - {1} - {2}", index, indexPlanet, indexGroup));
                        
                    }
                    else
                    {
                        // With ldc.i4.0 the sequence becomes load, subtract 0, store: a vein
                        // amount of 5 is read and 5 is written back.
                        ins[index + ileditoffset[0]].opcode = OpCodes.Ldc_I4_0;
                        ins[indexPlanet + ileditoffset[1]].opcode = OpCodes.Ldc_I4_0;
                        ins[indexGroup + ileditoffset[2]].opcode = OpCodes.Ldc_I4_0;
                    }
                }
                
                //Oil

                if (configEnableOil.Value)
                {
                    // Runs after the ore edits, whose sites now read "ldc.i4.0 NULL" and no longer
                    // match, so this search cannot land on them again even if they lie beyond 460.
                    int index = Find(ins, veinPattern, 460);
                    int indexPlanet = Find(ins, oilplanetPattern, 460);
                    int indexGroup = Find(ins, groupPattern, 460);
                    if (index == -1 || indexPlanet == -1 || indexGroup == -1)
                    {
                        logger.LogError("ERROR: OIL IL Instructions not found");
                        logger.LogError(String.Format("ERROR: {0} - {1} - {2}", index, indexPlanet, indexGroup));

                    }
                    else if (
                        ins[index + ileditoffset[0]].opcode != OpCodes.Ldc_I4_1 ||
                        ins[indexPlanet + ileditoffset[1]].opcode != OpCodes.Ldc_I4_1 ||
                        ins[indexGroup + ileditoffset[2]].opcode != OpCodes.Ldc_I4_1
                    )
                    {
                        logger.LogError("ERROR: OIL IL Instructions not found");
                        logger.LogError(String.Format("ERROR: {0} - {1} - {2}", index, indexPlanet, indexGroup));

                    }
                    else
                    {
                        // Same edit as the ore pass, applied to the sites found from 460 on.
                        ins[index + ileditoffset[0]].opcode = OpCodes.Ldc_I4_0;
                        ins[indexPlanet + ileditoffset[1]].opcode = OpCodes.Ldc_I4_0;
                        ins[indexGroup + ileditoffset[2]].opcode = OpCodes.Ldc_I4_0;
                    }
                }
                

                // Harmony uses the returned sequence as the new method body.
                return ins;
            }



        }
    }


}
