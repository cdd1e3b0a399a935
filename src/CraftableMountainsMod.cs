/*
 * Registers the mod: it loads the settings, applies every Harmony patch in the assembly, and
 * defers Init until loading finishes. Init builds the placeholder-to-stone name map that the
 * spawn, terrain and selector patches read, then rescales the build work and material costs of the
 * placeholder defs. Wall and floor costs come from each def's MaxHitPoints, while roof costs come
 * from fixed constants, and both are multiplied by the two percentage settings. One shared
 * Settings instance in SettingsHelper.LatestVersion is edited in place by the settings window.
 * Writing settings reruns the cost scaling so the defs pick up the new values.
 */
using Verse;
using RimWorld;
using UnityEngine;
using HarmonyLib;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;

namespace CraftableMountains
{
    /// <summary>
    /// Static handles to the placeholder defs, bound by name by the DefOf system, so each field
    /// name must match a loaded def name.
    /// </summary>
    public static class CraftableMountains_Defs
    {
        [DefOf]
        public static class ThingDefOf
        {
            /// <summary>
            /// Plain wall placeholders, priced at one material unit per 100 hit points.
            /// </summary>
            public static ThingDef SandstoneCrafted;
            public static ThingDef GraniteCrafted;
            public static ThingDef LimestoneCrafted;
            public static ThingDef SlateCrafted;
            public static ThingDef MarbleCrafted;

            /// <summary>
            /// B wall variants take the same work as plain walls but cost twenty times the
            /// material.
            /// </summary>
            public static ThingDef SandstoneCraftedB;
            public static ThingDef GraniteCraftedB;
            public static ThingDef LimestoneCraftedB;
            public static ThingDef SlateCraftedB;
            public static ThingDef MarbleCraftedB;

            /// <summary>
            /// Roof placeholders all map to the thick-roof marker, and only the metal roof's price
            /// is multiplied by MoneyToCraftScale.
            /// </summary>
            public static ThingDef SandstoneRoofCraftedB;
            public static ThingDef GraniteRoofCraftedB;
            public static ThingDef LimestoneRoofCraftedB;
            public static ThingDef SlateRoofCraftedB;
            public static ThingDef MarbleRoofCraftedB;
            public static ThingDef MetalRoofCraftedB;
            
            static ThingDefOf()
            {
                // Checks that the DefOf binding has run before this type is first used.
                DefOfHelper.EnsureInitializedInCtor(typeof(ThingDefOf));
            }
        }

        [DefOf]
        public static class TerrainDefOf
        {
            /// <summary>
            /// Floor placeholders are priced at a third of the wall formula for the same hit
            /// points.
            /// </summary>
            public static TerrainDef SandstoneFloorCrafted;
            public static TerrainDef GraniteFloorCrafted;
            public static TerrainDef LimestoneFloorCrafted;
            public static TerrainDef SlateFloorCrafted;
            public static TerrainDef MarbleFloorCrafted;

            /// <summary>
            /// B floor variants cost twenty times the plain floor's material.
            /// </summary>
            public static TerrainDef SandstoneFloorCraftedB;
            public static TerrainDef GraniteFloorCraftedB;
            public static TerrainDef LimestoneFloorCraftedB;
            public static TerrainDef SlateFloorCraftedB;
            public static TerrainDef MarbleFloorCraftedB;

            static TerrainDefOf()
            {
                DefOfHelper.EnsureInitializedInCtor(typeof(TerrainDefOf));
            }
        }
    }

    internal class CraftableMountainsMod : Mod
    {

        /// <summary>
        /// Maps each placeholder def name to its replacement: a rock thing, a rough stone terrain,
        /// or the marker CraftableMountains.THICK_ROOF, which names no def. It is assigned in Init.
        /// </summary>
        public static Dictionary<string, string> placeholdersToStoneTerrains;

        /// <summary>
        /// Placements waiting for their frame to complete, keyed by placeholder def name; the frame
        /// patch consumes them from the front.
        /// </summary>
        public static Dictionary<string, List<PendingBuildingData>> placeholdersToPendingData = new Dictionary<string, List<PendingBuildingData>>();

        public CraftableMountainsMod(ModContentPack mcp) : base(mcp)
        {
            // GetSettings loads the saved values, and the fallback keeps LatestVersion non-null
            // for updateDefs and the patches.
            SettingsHelper.LatestVersion = GetSettings<Settings>() ?? new Settings();

            Harmony harmony = new Harmony("lorrero.CraftableMountains");

            Assembly assembly = Assembly.GetExecutingAssembly();
            // Applies every HarmonyPatch class in this assembly, which covers the spawn, terrain,
            // selector and sketch floor patches.
            harmony.PatchAll(assembly);

            // Runs after the current long event finishes, so the DefOf fields are bound before
            // updateDefs reads them.
            LongEventHandler.ExecuteWhenFinished(Init);
        }

        private static void Init()
        {
            // Walls and B walls map to the rock thing of the same stone, floors map to its _Rough
            // terrain, and roofs map to the marker. The spawn postfix also builds the rough floor
            // name from a wall's value.
            placeholdersToStoneTerrains = new Dictionary<string, string>()
            {
                { "SandstoneCrafted", "Sandstone" },
                { "GraniteCrafted", "Granite" },
                { "LimestoneCrafted", "Limestone" },
                { "SlateCrafted", "Slate" },
                { "MarbleCrafted", "Marble" },
                { "SandstoneCraftedB", "Sandstone" },
                { "GraniteCraftedB", "Granite" },
                { "LimestoneCraftedB", "Limestone" },
                { "SlateCraftedB", "Slate" },
                { "MarbleCraftedB", "Marble" },
                { "SandstoneFloorCrafted", "Sandstone_Rough" },
                { "GraniteFloorCrafted", "Granite_Rough" },
                { "LimestoneFloorCrafted", "Limestone_Rough" },
                { "SlateFloorCrafted", "Slate_Rough" },
                { "MarbleFloorCrafted", "Marble_Rough" },
                { "SandstoneFloorCraftedB", "Sandstone_Rough" },
                { "GraniteFloorCraftedB", "Granite_Rough" },
                { "LimestoneFloorCraftedB", "Limestone_Rough" },
                { "SlateFloorCraftedB", "Slate_Rough" },
                { "MarbleFloorCraftedB", "Marble_Rough" },
                { "SandstoneRoofCraftedB", "CraftableMountains.THICK_ROOF" },
                { "GraniteRoofCraftedB", "CraftableMountains.THICK_ROOF" },
                { "LimestoneRoofCraftedB", "CraftableMountains.THICK_ROOF" },
                { "SlateRoofCraftedB", "CraftableMountains.THICK_ROOF" },
                { "MarbleRoofCraftedB", "CraftableMountains.THICK_ROOF" },
                { "MetalRoofCraftedB", "CraftableMountains.THICK_ROOF" }
            };

            // Runs once at load; WriteSettings calls it again whenever settings are saved.
            updateDefs();
        }

        /// <summary>
        /// Overwrites WorkToBuild and the first cost entry of each placeholder def. Every value is
        /// computed from MaxHitPoints or constants and not from the current cost, so repeat calls
        /// with the same settings give the same result and never compound.
        /// </summary>
        private static void updateDefs()
        {
            List<ThingDef> things = new List<ThingDef>();
            things.Add(CraftableMountains_Defs.ThingDefOf.SandstoneCrafted);
            things.Add(CraftableMountains_Defs.ThingDefOf.GraniteCrafted);
            things.Add(CraftableMountains_Defs.ThingDefOf.LimestoneCrafted);
            things.Add(CraftableMountains_Defs.ThingDefOf.SlateCrafted);
            things.Add(CraftableMountains_Defs.ThingDefOf.MarbleCrafted);

            foreach (ThingDef thingDef in things)
            {
                // A def lacking either stat is left unchanged.
                StatModifier maxHP = thingDef.statBases.FirstOrDefault(x => x.stat.defName == "MaxHitPoints");
                StatModifier workToBuild = thingDef.statBases.FirstOrDefault(x => x.stat.defName == "WorkToBuild");
                if (maxHP != null && workToBuild != null)
                {
                    // Uses 60 work per hit point at 100%: MaxHitPoints 500 gives 30000, and a 50%
                    // work setting gives 15000.
                    workToBuild.value = Mathf.Round(60.0f * maxHP.value * SettingsHelper.LatestVersion.WorkRequiredModifier / 100.0f);
                    // Only the first cost entry is scaled; any others keep their def values.
                    if (thingDef.costList.Count > 0)
                    {
                        // Charges one unit per 100 hit points, scaled by the materials percent:
                        // 500 HP at 100% gives 5. The clamp below keeps at least 1, so 50 HP still
                        // costs 1.
                        thingDef.costList[0].count = Mathf.RoundToInt((maxHP.value / 100.0f) * SettingsHelper.LatestVersion.MaterialsRequiredModifier / 100.0f);
                        thingDef.costList[0].count = Mathf.Max(1, thingDef.costList[0].count);
                    }
                }
            }

            things = new List<ThingDef>();
            things.Add(CraftableMountains_Defs.ThingDefOf.SandstoneCraftedB);
            things.Add(CraftableMountains_Defs.ThingDefOf.GraniteCraftedB);
            things.Add(CraftableMountains_Defs.ThingDefOf.LimestoneCraftedB);
            things.Add(CraftableMountains_Defs.ThingDefOf.SlateCraftedB);
            things.Add(CraftableMountains_Defs.ThingDefOf.MarbleCraftedB);

            foreach (ThingDef thingDef in things)
            {
                StatModifier maxHP = thingDef.statBases.FirstOrDefault(x => x.stat.defName == "MaxHitPoints");
                StatModifier workToBuild = thingDef.statBases.FirstOrDefault(x => x.stat.defName == "WorkToBuild");
                if (maxHP != null && workToBuild != null)
                {
                    workToBuild.value = Mathf.Round(60.0f * maxHP.value * SettingsHelper.LatestVersion.WorkRequiredModifier / 100.0f);
                    if (thingDef.costList.Count > 0)
                    {
                        // Charges twenty times the plain rate: 500 HP at 100% gives 100 units, and
                        // at 1% gives 1.
                        thingDef.costList[0].count = Mathf.RoundToInt(20.0f * maxHP.value / 100.0f * SettingsHelper.LatestVersion.MaterialsRequiredModifier / 100.0f);
                        thingDef.costList[0].count = Mathf.Max(1, thingDef.costList[0].count);
                    }
                }
            }

            List<TerrainDef> terrains = new List<TerrainDef>();
            terrains.Add(CraftableMountains_Defs.TerrainDefOf.SandstoneFloorCrafted);
            terrains.Add(CraftableMountains_Defs.TerrainDefOf.GraniteFloorCrafted);
            terrains.Add(CraftableMountains_Defs.TerrainDefOf.LimestoneFloorCrafted);
            terrains.Add(CraftableMountains_Defs.TerrainDefOf.SlateFloorCrafted);
            terrains.Add(CraftableMountains_Defs.TerrainDefOf.MarbleFloorCrafted);

            foreach (TerrainDef terrainDef in terrains)
            {
                // A terrain def may have null statBases, and the ?. operator turns that case into
                // a skipped def.
                StatModifier maxHP = terrainDef.statBases?.FirstOrDefault(x => x.stat.defName == "MaxHitPoints");
                StatModifier workToBuild = terrainDef.statBases?.FirstOrDefault(x => x.stat.defName == "WorkToBuild");
                if (maxHP != null && workToBuild != null)
                {
                    // Uses a third of the wall work: 600 HP at 100% gives 60*600/3 = 12000.
                    workToBuild.value = Mathf.Round(60.0f * maxHP.value / 3.0f * SettingsHelper.LatestVersion.WorkRequiredModifier / 100.0f);
                    if (terrainDef.costList.Count > 0)
                    {
                        // 500 HP at 100% gives 500/3/100 ≈ 1.67, which rounds to 2.
                        terrainDef.costList[0].count = Mathf.RoundToInt(maxHP.value / 3.0f / 100.0f * SettingsHelper.LatestVersion.MaterialsRequiredModifier / 100.0f);
                        terrainDef.costList[0].count = Mathf.Max(1, terrainDef.costList[0].count);
                    }
                }
            }

            terrains = new List<TerrainDef>();
            terrains.Add(CraftableMountains_Defs.TerrainDefOf.SandstoneFloorCraftedB);
            terrains.Add(CraftableMountains_Defs.TerrainDefOf.GraniteFloorCraftedB);
            terrains.Add(CraftableMountains_Defs.TerrainDefOf.LimestoneFloorCraftedB);
            terrains.Add(CraftableMountains_Defs.TerrainDefOf.SlateFloorCraftedB);
            terrains.Add(CraftableMountains_Defs.TerrainDefOf.MarbleFloorCraftedB);

            foreach (TerrainDef terrainDef in terrains)
            {
                StatModifier maxHP = terrainDef.statBases?.FirstOrDefault(x => x.stat.defName == "MaxHitPoints");
                StatModifier workToBuild = terrainDef.statBases?.FirstOrDefault(x => x.stat.defName == "WorkToBuild");
                if (maxHP != null && workToBuild != null)
                {
                    workToBuild.value = Mathf.Round(60.0f * maxHP.value / 3.0f * SettingsHelper.LatestVersion.WorkRequiredModifier / 100.0f);
                    if (terrainDef.costList.Count > 0)
                    {
                        // 500 HP at 100% gives 20*500/3/100 ≈ 33.3, which rounds to 33.
                        terrainDef.costList[0].count = Mathf.RoundToInt(20.0f * maxHP.value / 3.0f / 100.0f * SettingsHelper.LatestVersion.MaterialsRequiredModifier / 100.0f);
                        terrainDef.costList[0].count = Mathf.Max(1, terrainDef.costList[0].count);
                    }
                }
            }

            things = new List<ThingDef>();
            things.Add(CraftableMountains_Defs.ThingDefOf.SandstoneRoofCraftedB);
            things.Add(CraftableMountains_Defs.ThingDefOf.GraniteRoofCraftedB);
            things.Add(CraftableMountains_Defs.ThingDefOf.LimestoneRoofCraftedB);
            things.Add(CraftableMountains_Defs.ThingDefOf.SlateRoofCraftedB);
            things.Add(CraftableMountains_Defs.ThingDefOf.MarbleRoofCraftedB);
            things.Add(CraftableMountains_Defs.ThingDefOf.MetalRoofCraftedB);

            foreach (ThingDef thingDef in things)
            {
                // Roofs are priced from constants, so MaxHitPoints is not read.
                StatModifier workToBuild = thingDef.statBases?.FirstOrDefault(x => x.stat.defName == "WorkToBuild");
                if (workToBuild != null)
                {
                    // Gives 40500 at 100% and 81000 at 200%.
                    workToBuild.value = Mathf.Round(approxWorkPerUnitRoof * SettingsHelper.LatestVersion.WorkRequiredModifier / 100.0f);
                    if (thingDef.costList.Count > 0)
                    {
                        // A reference comparison against the bound DefOf field picks out the metal
                        // roof.
                        if(thingDef == CraftableMountains_Defs.ThingDefOf.MetalRoofCraftedB)
                        {
                            // At 100%, 149.99939 * 2.2 ≈ 330.0 rounds to 330; at 1% it gives 3.
                            thingDef.costList[0].count = Mathf.RoundToInt(billToBuildOneRoofMetal * SettingsHelper.LatestVersion.MaterialsRequiredModifier / 100.0f * MoneyToCraftScale);
                        } 
                        else
                        {
                            // Rounds to 150 at 100%; at 1%, 1.4999939 rounds to 1.
                            thingDef.costList[0].count = Mathf.RoundToInt(billToBuildOneRoof * SettingsHelper.LatestVersion.MaterialsRequiredModifier / 100.0f);
                        }
                        thingDef.costList[0].count = Mathf.Max(1, thingDef.costList[0].count);
                    }
                }
            }
        }

        /// <summary>
        /// Roof pricing constants; the stone and metal bill bases are equal, so metal differs only
        /// by MoneyToCraftScale.
        /// </summary>
        const float approxWorkPerUnitRoof = 40500f;
        const float billToBuildOneRoof = 149.99939f;
        const float billToBuildOneRoofMetal = 149.99939f;
        const float MoneyToCraftScale = 2.2f;

        // Mod settings interface
        public override void DoSettingsWindowContents(Rect inRect)
        {
            // The sliders edit SettingsHelper.LatestVersion directly, so values change before they
            // are saved.
            Settings.DrawSettings(inRect);

            base.DoSettingsWindowContents(inRect);
        }

        // Friendly name to be shown in settings window in another mods category
        public override string SettingsCategory()
        {
            return "Craftable Mountains";
        }

        // Save the latest version
        public override void WriteSettings()
        {
            Settings.WriteAll();

            base.WriteSettings();

            // Reapplies the costs after saving so the defs reflect the new percentages.
            updateDefs();
        }
    }

    /// <summary>
    /// Persisted settings: two percentage modifiers, where 100 means unchanged, and the debug flag.
    /// The single instance is shared by the window, updateDefs and the patches.
    /// </summary>
    internal class Settings : ModSettings
    {
        private static Vector2 scrollPosition = Vector2.zero;

        // Settings setup
        private static readonly bool debugOutput = false;
        /// <summary>
        /// The defaults are kept separately so the field initialisers, Reset and ExposeData all
        /// share one source.
        /// </summary>
        private static readonly int workRequiredModifier = 100;
        private static readonly int materialsRequiredModifier = 100;

        // Copy default settings, remember to use the same names
        public bool DebugOutput = debugOutput;
        public int WorkRequiredModifier = workRequiredModifier;
        public int MaterialsRequiredModifier = materialsRequiredModifier;

        // Reset settings to default
        public void Reset()
        {
            DebugOutput = debugOutput;
            WorkRequiredModifier = workRequiredModifier;
            MaterialsRequiredModifier = materialsRequiredModifier;
        }

        // Save and load settings from file
        public override void ExposeData()
        {
            // The keys must stay unchanged to read existing saves; a missing key loads the default
            // given here.
            Scribe_Values.Look(ref DebugOutput, "debugOutput", debugOutput);
            Scribe_Values.Look(ref WorkRequiredModifier, "workRequiredModifier", workRequiredModifier);
            Scribe_Values.Look(ref MaterialsRequiredModifier, "materialsRequiredModifier", materialsRequiredModifier);
            base.ExposeData();
        }

        public static void WriteAll()
        {
        }

        // Build the settings inteface
        public static void DrawSettings(Rect rect)
        {
            // Insets the area by 20 on the left and bottom.
            rect.xMin += 20.0f;
            rect.yMax -= 20.0f;

            Listing_Standard l = new Listing_Standard(GameFont.Small);

            // The content is a fixed 500 units tall, and the outer rect scrolls when it is shorter
            // than that.
            Rect viewRect = new Rect(0f, 0f, rect.width - 30f, 500f);

            Widgets.BeginScrollView(rect, ref Settings.scrollPosition, viewRect);

            l.Begin(viewRect);
            {
                l.Gap();
                // The slider runs from 1 to 500 percent, and its float result is rounded back to a
                // whole percent.
                SettingsHelper.LatestVersion.WorkRequiredModifier = Mathf.RoundToInt(l.SliderLabeled("Required work amount scaling: " + SettingsHelper.LatestVersion.WorkRequiredModifier.ToString() + "%", SettingsHelper.LatestVersion.WorkRequiredModifier, 1, 500, 0.5f));
                l.Gap();
                SettingsHelper.LatestVersion.MaterialsRequiredModifier = Mathf.RoundToInt(l.SliderLabeled("Required materials scaling: " + SettingsHelper.LatestVersion.MaterialsRequiredModifier.ToString() + "%", SettingsHelper.LatestVersion.MaterialsRequiredModifier, 1, 500, 0.5f));
                l.GapLine();

                // Writes straight into the shared flag that DebugLog.Debug and the patch error
                // handlers check.
                l.CheckboxLabeled("Debug output? Don't use unless necessary", ref SettingsHelper.LatestVersion.DebugOutput, "May dump some extra data to console");
                l.GapLine();

                if (l.ButtonText("Default Settings"))
                {
                    // Restores the defaults in the shared instance; the defs update only when
                    // settings are next written.
                    SettingsHelper.LatestVersion.Reset();
                }
                l.GapLine();
            }
            l.End();

            Widgets.EndScrollView();
        }
    }

    /// <summary>
    /// Single access point for the live Settings instance, which the mod constructor assigns.
    /// </summary>
    internal static class SettingsHelper
    {
        // Get the latest saved settings, used everywhere in the code
        public static Settings LatestVersion;

        // Restore all settings to the defaults
        public static void Reset()
        {
            LatestVersion.Reset();
        }
    }

    /// <summary>
    /// Groups a cell, map, rotation and thing for one building placement.
    /// </summary>
    internal class PendingBuildingData
    {
        public IntVec3 loc;
        public Map map;
        public Rot4 rot;
        public Thing thing;
    }
}
