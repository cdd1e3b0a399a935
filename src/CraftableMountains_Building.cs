/*
 * Defines a building type whose PostMake override only runs the base.
 */
using HarmonyLib;
using RimWorld;
using Verse;

namespace CraftableMountains
{
    public class CraftableMountains_Building : Building
    {
        public override void PostMake()
        {
            base.PostMake();
        }
    }
}
