/*
 * Keeps generated sketches from using placeholder floors: when the original check allows a floor
 * whose def name ends in FloorCrafted or FloorCraftedB, this postfix returns false instead.
 */
using System;
using Verse;
using RimWorld;
using HarmonyLib;

namespace CraftableMountains
{
    [HarmonyPatch(typeof(RimWorld.SketchGen.SketchGenUtility))]
    [HarmonyPatch("IsFloorAllowed")]
    internal class Patch_SketchGenUtility_IsFloorAllowed_Postfix
    {
        public static void Postfix(ref bool __result, TerrainDef floor)
        {
            if (__result)
            {
                if (floor.defName.EndsWith("FloorCrafted") || floor.defName.EndsWith("FloorCraftedB"))
                {
                    __result = false;
                    return;
                }
            }
        }
    }  
}
