/*
 * Stand-in of the game, not the game: the defs, their database and the DefOf binding, with only
 * the members that the mod calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace Verse
{
    public class Def
    {
        /// <summary>
        /// Every def that the loader made, in load order; DefDatabase reads it by type.
        /// </summary>
        internal static readonly List<Def> loaded = new List<Def>();

        public string defName;

        public override string ToString()
        {
            return defName;
        }
    }

    public class BuildableDef : Def
    {
        public List<StatModifier> statBases;
        public List<ThingDefCountClass> costList;
    }

    public class ThingDef : BuildableDef
    {
        public Type thingClass = typeof(Thing);
        public BuildableDef entityDefToBuild;
    }

    public class TerrainDef : BuildableDef
    {
    }

    public class RoofDef : Def
    {
    }

    public class StatModifier
    {
        public StatDef stat;
        public float value;
    }

    public class ThingDefCountClass
    {
        public ThingDef thingDef;
        public int count;
    }

    public static class DefDatabase<T> where T : Def
    {
        public static T GetNamed(string defName, bool errorOnFail = true)
        {
            T def = Def.loaded.OfType<T>().FirstOrDefault(d => d.defName == defName);
            if (def == null && errorOnFail)
            {
                Log.Error("Failed to find " + typeof(T).Name + " named " + defName);
            }
            return def;
        }
    }
}

namespace RimWorld
{
    public class StatDef : Def
    {
    }

    /// <summary>
    /// Marks a static class whose fields the loader binds to the defs of the same names.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute
    {
    }

    public static class DefOfHelper
    {
        internal static bool bindingNow;

        public static void EnsureInitializedInCtor(Type defOf)
        {
            if (!bindingNow)
            {
                Log.Warning("DefOf class " + defOf.Name + " is used before the defs are bound");
            }
        }
    }

    [DefOf]
    public static class RoofDefOf
    {
        public static RoofDef RoofRockThick;
    }
}
