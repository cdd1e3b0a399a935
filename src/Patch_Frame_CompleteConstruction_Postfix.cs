/*
 * Harmony runs this postfix after Frame.CompleteConstruction finishes. It checks whether the
 * frame's target def appears in the mod's placeholder-to-stone map. If so, it takes the first
 * pending record for that def, destroys the recorded placeholder thing, spawns the stone at the
 * record's cell and map, and gives that cell a thick rock roof. The pending lists are shared state
 * keyed by defName and are consumed from the front.
 */
using System;
using System.Collections.Generic;

using HarmonyLib;
using RimWorld;
using Verse;

namespace CraftableMountains
{
    [HarmonyPatch(typeof(Frame))]
    [HarmonyPatch("CompleteConstruction")]
    internal class Patch_Frame_CompleteConstruction_Postfix
    {
        public static void Postfix(Frame __instance)
        {
            // The as-cast yields null for targets that are not ThingDefs, and those are skipped.
            ThingDef entityDefToBuild = __instance.def.entityDefToBuild as ThingDef;
            if (entityDefToBuild != null)
            {
                if (CraftableMountainsMod.placeholdersToStoneTerrains.TryGetValue(entityDefToBuild.defName, out string stoneThingDefName) && 
                    stoneThingDefName!= null)
                {
                    DebugLog.Debug("Patch_Frame_CompleteConstruction_Postfix: completing " + entityDefToBuild.defName);
                    if (CraftableMountainsMod.placeholdersToPendingData.TryGetValue(entityDefToBuild.defName, out List<PendingBuildingData> dataList) 
                        && dataList!= null && dataList.Count>0)
                    {
                        PendingBuildingData pendingData = dataList[0];
                        // The record is removed before use, so each completion consumes one entry
                        // even if the destruction below throws.
                        dataList.RemoveAt(0);

                        // Failures here are caught so the stone still spawns, and they are logged.
                        try{
                            Find.Selector.Deselect(pendingData.thing);
                            pendingData.thing.Destroy();
                        } catch (Exception e)
                        {
                            if (SettingsHelper.LatestVersion.DebugOutput)
                            {
                                DebugLog.Debug("Exception caught: ");
                            }
                            Log.Error(e.Message);

                        }


                        GenSpawn.Spawn(DefDatabase<ThingDef>.GetNamed(stoneThingDefName), pendingData.loc, pendingData.map, WipeMode.FullRefund);
                        pendingData.map.areaManager.NoRoof[pendingData.loc] = false;
                        pendingData.map.roofGrid.SetRoof(pendingData.loc, RoofDefOf.RoofRockThick);
                    }
                    else
                    {
                        Find.Selector.Deselect(__instance);
                        if (!__instance.Destroyed)
                        {
                            __instance.Destroy(DestroyMode.Refund);
                        }
                    }
                }
            }
        }
    }
}
