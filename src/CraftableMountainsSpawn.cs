/*
 * Three Harmony patches turn placed placeholders into natural rock. After GenSpawn.Spawn places a
 * thing whose def name is a key in placeholdersToStoneTerrains, the postfix destroys it. It then
 * either sets a thick rock roof or spawns the mapped rock thing with a thick roof and rough floor.
 * The terrain postfix swaps a placeholder floor for its mapped rough terrain, and the selector
 * prefix stops destroyed placeholders from being selected.
 */
using System;
using Verse;
using HarmonyLib;
using RimWorld;

namespace CraftableMountains
{
    // ThingDef replace
    [HarmonyPatch(typeof(GenSpawn))]
    [HarmonyPatch("Spawn")]
    [HarmonyPatch(new Type[] { typeof(Thing), typeof(IntVec3), typeof(Map), typeof(Rot4), typeof(WipeMode), typeof(bool), typeof(bool) })]
    internal class Patch_GenSpawn_Spawn_Postfix
    {
        public static void Postfix(Thing newThing, IntVec3 loc, Map map, Rot4 rot, WipeMode wipeMode = WipeMode.Vanish,
            bool respawningAfterLoad = false, bool forbidLeavings = false)
        {
            // Names not in the map, such as the rock def spawned below, fall through, so the
            // nested Spawn call ends there.
            if(CraftableMountainsMod.placeholdersToStoneTerrains.TryGetValue(newThing.def.defName, out string replacerName) && replacerName != null)
            {
                try
                {
                    if (replacerName == "CraftableMountains.THICK_ROOF")
                    {
                        // Deselects before Destroy so the selector holds no destroyed thing.
                        Find.Selector.Deselect(newThing);
                        newThing.Destroy();

                        // Clears the no-roof area mark on the cell before its thick roof is set.
                        map.areaManager.NoRoof[loc] = false;
                        map.roofGrid.SetRoof(loc, RoofDefOf.RoofRockThick);
                    }
                    else
                    {
                        ThingDef replacer = DefDatabase<ThingDef>.GetNamed(replacerName, errorOnFail: false);
                        if (replacer != null)
                        {
                            Find.Selector.Deselect(newThing);
                            newThing.Destroy();
                            // FullRefund wipes anything else occupying the cell and refunds it;
                            // the placeholder is already gone.
                            newThing = GenSpawn.Spawn(replacer, loc, map, WipeMode.FullRefund);

                            map.areaManager.NoRoof[loc] = false;
                            map.roofGrid.SetRoof(loc, RoofDefOf.RoofRockThick);
                            
                            // Builds the rough floor name from the stone, so Granite gives
                            // Granite_Rough; the step is skipped if no such terrain exists.
                            TerrainDef roughTerrain = DefDatabase<TerrainDef>.GetNamed(replacerName + "_Rough", errorOnFail: false);
                            if (roughTerrain != null)
                            {
                                map.terrainGrid.SetTerrain(loc, roughTerrain);
                            }

                            DebugLog.Debug("Patch_GenSpawn_Spawn_Postfix: spawned " + newThing.def.defName);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Failures are caught so spawning continues, and they are logged.
                    if (SettingsHelper.LatestVersion.DebugOutput)
                    {
                        DebugLog.Debug("Exception caught: ");
                    }
                    Log.Error(e.Message);
                }
            }
        }
    }

    // TerrainDef replace
    [HarmonyPatch(typeof(TerrainGrid))]
    [HarmonyPatch("SetTerrain")]
    [HarmonyPatch(new Type[] { typeof(IntVec3), typeof(TerrainDef) })]
    internal class Patch_TerrainGrid_SetTerrain_Postfix
    {
        // Setting the mapped rough terrain calls SetTerrain again, but that name is not a key, so
        // the second pass stops.
        public static void Postfix(TerrainGrid __instance, IntVec3 c, TerrainDef newTerr)
        {
            if(CraftableMountainsMod.placeholdersToStoneTerrains.TryGetValue(newTerr.defName, out string replacerName) && replacerName != null)
            {
                try
                {
                    TerrainDef replacer = DefDatabase<TerrainDef>.GetNamed(replacerName, errorOnFail: false);
                    if (replacer != null)
                    {
                        __instance.SetTerrain(c, replacer);

                        DebugLog.Debug("Patch_TerrainGrid_SetTerrain_Postfix: spawned " + replacer.defName);
                    }
                }
                catch (Exception e)
                {
                    if (SettingsHelper.LatestVersion.DebugOutput)
                    {
                        DebugLog.Debug("Exception caught: ");
                    }
                    Log.Error(e.Message);
                }
            }
        }
    }

    // Selector fix
    [HarmonyPatch(typeof(Selector))]
    [HarmonyPatch("Select")]
    internal class Patch_Selector_Select_Prefix
    {
        /// <summary>
        /// Returning false skips the original Select. Only destroyed placeholder things are
        /// blocked; everything else selects normally.
        /// </summary>
        public static bool Prefix(Selector __instance, object obj)
        {
            if(obj is Thing thing)
            {
                if(thing.Destroyed && CraftableMountainsMod.placeholdersToStoneTerrains.TryGetValue(thing.def.defName, out string replacerName) && replacerName != null)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
