/*
 * Starts the mod through the game stand-in's loader, as stubs/Game does, with the settings folder
 * in a fresh temp folder, and drives it with the game's typed commands.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Verse;
using Xunit;

/// <summary>
/// xUnit makes a new instance for each test, so each test gets its own settings folder and a fresh
/// Start, and it runs the tests of one class one at a time, which these tests need since Program's
/// map, mods and Console output are static.
/// </summary>
public class ModTests
{
    /// <summary>
    /// The mod folder is found by walking up from the test binaries to the first folder holding
    /// About/About.xml.
    /// </summary>
    private static readonly string root = FindRoot(AppContext.BaseDirectory);
    /// <summary>
    /// A fresh temp folder per test keeps a settings file written in one test from being read by
    /// the next test's Start.
    /// </summary>
    private readonly string config = Directory.CreateTempSubdirectory().FullName;

    public ModTests()
    {
        Start();
    }

    private static string FindRoot(string dir)
    {
        // AppContext.BaseDirectory ends with a separator, so trimming the '/' makes
        // GetDirectoryName go up a folder: "/repo/tests/bin/" gives "/repo/tests", not
        // "/repo/tests/bin". If no folder has About.xml, GetDirectoryName of the root returns null
        // and Path.Combine throws.
        return File.Exists(Path.Combine(dir, "About", "About.xml")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
    }

    private void Start()
    {
        // Start runs inside Run so the loader's messages are captured and dropped rather than
        // printed.
        Run(() => Program.Start(root, config));
    }

    /// <summary>
    /// What the game prints while it runs the commands.
    /// </summary>
    private static string Run(params string[] lines)
    {
        // Program.Run catches each command's exception and prints it through Log.Error, so a
        // failing command shows up as an "Error: " line in the returned text rather than failing
        // the test.
        return Run(() => lines.ToList().ForEach(Program.Run));
    }

    private static string Run(Action action)
    {
        // Console.Out is swapped for a StringWriter and restored in finally, so an action that
        // throws does not leave later output redirected.
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    private static Type ModType(string name)
    {
        // The mod's types are reached through the assembly the loader took from Assemblies;
        // Assembly.GetType returns null when there is no type of that name.
        return Program.mods[0].GetType().Assembly.GetType("CraftableMountains." + name);
    }

    [Fact]
    public void StartAppliesThePatchesAndRunsInitAfterBinding()
    {
        // The names are sorted so the order in which Harmony lists the patched methods does not
        // matter.
        Assert.Equal(new[] { "CompleteConstruction", "IsFloorAllowed", "Select", "SetTerrain", "Spawn" },
            Harmony.GetAllPatchedMethods().Select(m => m.Name).OrderBy(n => n));
        Assert.Equal("Craftable Mountains", Program.mods.Single().SettingsCategory());
        Assert.Contains("GraniteCrafted: WorkToBuild 30000,", Run("def GraniteCrafted"));
    }

    [Fact]
    public void LoadScalesWorkAndCostOfEveryKind()
    {
        // The empty last item adds the line end that Console.WriteLine puts after the last printed
        // line; the other exact-output asserts below use the same trick.
        Assert.Equal(string.Join(Environment.NewLine,
            "SlateCrafted: WorkToBuild 30000, MaxHitPoints 500, cost 5 BlocksSlate",
            "SlateCraftedB: WorkToBuild 30000, MaxHitPoints 500, cost 100 BlocksSlate",
            "SlateFloorCrafted: WorkToBuild 2000, MaxHitPoints 100, cost 1 BlocksSlate",
            "SlateFloorCraftedB: WorkToBuild 2000, MaxHitPoints 100, cost 7 BlocksSlate",
            "SlateRoofCraftedB: WorkToBuild 40500, MaxHitPoints 500, cost 150 BlocksSlate",
            "MetalRoofCraftedB: WorkToBuild 40500, MaxHitPoints 500, cost 330 Steel", ""),
            Run("def SlateCrafted", "def SlateCraftedB", "def SlateFloorCrafted", "def SlateFloorCraftedB", "def SlateRoofCraftedB", "def MetalRoofCraftedB"));
    }

    [Fact]
    public void PlacedWallsBecomeRockUnderThickRoofOnRoughFloor()
    {
        // noroof first marks (1, 1) so that the second line shows placing clears it: the placed
        // thing is Granite, not GraniteCrafted, the floor becomes rough stone, the roof
        // RoofRockThick, and nothing is selected.
        Assert.Equal(string.Join(Environment.NewLine,
            "cell (1, 1): things [], terrain , roof , no-roof True, selected []",
            "cell (1, 1): things [Granite], terrain Granite_Rough, roof RoofRockThick, no-roof False, selected []",
            "cell (2, 1): things [Marble], terrain Marble_Rough, roof RoofRockThick, no-roof False, selected []", ""),
            Run("noroof 1 1", "place GraniteCrafted 1 1", "place MarbleCraftedB 2 1"));
        // A placeholder is made as every building is, with its hit points.
        Assert.Equal(500, ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("GraniteCrafted")).HitPoints);
    }

    [Fact]
    public void PlacedRoofsBecomeThickRockRoof()
    {
        // Both cells are marked first, so the asserted no-roof False shows that placing a roof
        // clears the mark.
        Run("noroof 1 1", "noroof 2 1");
        Assert.Equal(string.Join(Environment.NewLine,
            "cell (1, 1): things [], terrain , roof RoofRockThick, no-roof False, selected []",
            "cell (2, 1): things [], terrain , roof RoofRockThick, no-roof False, selected []", ""),
            Run("place MarbleRoofCraftedB 1 1", "place MetalRoofCraftedB 2 1"));
    }

    [Fact]
    public void LaidFloorsBecomeRoughStone()
    {
        Assert.Equal(string.Join(Environment.NewLine,
            "cell (1, 1): things [], terrain Slate_Rough, roof , no-roof False, selected []",
            "cell (2, 1): things [], terrain Limestone_Rough, roof , no-roof False, selected []", ""),
            Run("floor SlateFloorCrafted 1 1", "floor LimestoneFloorCraftedB 2 1"));
    }

    [Fact]
    public void SelectorRefusesOnlyDestroyedPlaceholders()
    {
        // A plain Granite wall is selected as usual; placing SlateCrafted next leaves only that
        // Granite selected.
        Assert.Contains("things [Granite], terrain , roof , no-roof False, selected [Granite]", Run("place Granite 1 1"));
        Assert.Contains("selected [Granite]", Run("place SlateCrafted 2 1"));
        // A destroyed thing that is not a placeholder is still added to the selection.
        Thing destroyed = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Granite"));
        destroyed.Destroy();
        Find.Selector.Select(destroyed);
        Assert.Contains(destroyed, Find.Selector.SelectedObjects);
    }

    [Fact]
    public void FramesOfPlaceholdersCompleteIntoStone()
    {
        // The selection carries over between commands, so the third line lists every frame
        // selected so far; the wall's frame at (1, 1) is absent from it, and the floor's frame
        // leaves no thing at (2, 1).
        Assert.Equal(string.Join(Environment.NewLine,
            "cell (1, 1): things [Granite], terrain Granite_Rough, roof RoofRockThick, no-roof False, selected []",
            "cell (2, 1): things [], terrain Granite_Rough, roof , no-roof False, selected [Frame_GraniteFloorCrafted]",
            "cell (3, 1): things [Granite], terrain , roof , no-roof False, selected [Frame_GraniteFloorCrafted, Frame_Granite]", ""),
            Run("build GraniteCrafted 1 1", "build GraniteFloorCrafted 2 1", "build Granite 3 1"));
    }

    [Fact]
    public void FrameConsumesThePendingRecordFirst()
    {
        Run("place Granite 5 5", "settings", "set Debug on");
        Thing recorded = Program.map.ThingsAt(new IntVec3(5, 0, 5)).Single();
        // PendingBuildingData is known only at run time, so the list and its records are made by
        // reflection.
        IList pending = (IList)Activator.CreateInstance(typeof(System.Collections.Generic.List<>).MakeGenericType(ModType("PendingBuildingData")));
        foreach (Thing thing in new[] { recorded, null })
        {
            object record = Activator.CreateInstance(ModType("PendingBuildingData"));
            // The first record points at the recorded Granite at (5, 5); the second has a null
            // thing and points at (5, 6).
            record.GetType().GetField("loc").SetValue(record, new IntVec3(5, 0, thing == null ? 6 : 5));
            record.GetType().GetField("map").SetValue(record, Program.map);
            record.GetType().GetField("thing").SetValue(record, thing);
            pending.Add(record);
        }
        ((IDictionary)ModType("CraftableMountainsMod").GetField("placeholdersToPendingData").GetValue(null))["SlateCrafted"] = pending;

        // Building SlateCrafted at (1, 1) uses the first record: the recorded Granite is destroyed
        // and Slate with a thick roof appears at (5, 5), leaving one record.
        string output = Run("build SlateCrafted 1 1", "cell 5 5");
        Assert.True(recorded.Destroyed);
        Assert.Contains("cell (5, 5): things [Slate], terrain , roof RoofRockThick", output);
        Assert.Single(pending);
        // A record whose thing can't be destroyed still gets its stone; the error is logged.
        output = Run("build SlateCrafted 1 2", "cell 5 6");
        // The second build takes the record with a null thing, and the exception this raises is
        // logged with the mod's prefix.
        Assert.Contains("CraftableMountains: Exception caught: ", output);
        Assert.Contains("cell (5, 6): things [Slate], terrain , roof RoofRockThick", output);
        Assert.Empty(pending);
    }

    [Fact]
    public void SketchesRefusePlaceholderFloorsOnly()
    {
        // GraniteFloorCrafted is refused while FlagstoneGranite is allowed.
        Assert.Equal("GraniteFloorCrafted allowed in sketches: False" + Environment.NewLine + "FlagstoneGranite allowed in sketches: True" + Environment.NewLine,
            Run("sketch GraniteFloorCrafted", "sketch FlagstoneGranite"));
    }

    [Fact]
    public void SettingsWindowTakesTypedValuesAndResets()
    {
        string output = Run("settings");
        Assert.StartsWith("== Craftable Mountains ==", output);
        Assert.Contains("Required work amount scaling: 100% [slider 1 to 500: 100]", output);
        Assert.Contains("Required materials scaling: 100% [slider 1 to 500: 100]", output);
        Assert.Contains("Debug output? Don't use unless necessary [off]", output);
        Assert.Contains("(Default Settings)", output);
        // Each draw starts with its "== ... ==" heading, so Split("==").Last() keeps only the last
        // draw; 250.4 is shown as 250% in the label.
        Assert.Contains("Required work amount scaling: 250%", Run("set Required work 250.4", "settings").Split("==").Last());
        // The typed 900 is clamped by SliderLabeled to its max of 500.
        Assert.Contains("[slider 1 to 500: 500]", Run("set Required materials 900"));
        // "Default press" splits at its last space: "Default" matches the start of the "Default
        // Settings" button label, so ButtonText returns true and the values go back to 100%, 100%
        // and off.
        output = Run("set Debug on", "set Default press", "settings").Split("==").Last();
        Assert.Contains("Required work amount scaling: 100% [slider 1 to 500: 100]", output);
        Assert.Contains("Required materials scaling: 100%", output);
        Assert.Contains("[off]", output);
    }

    [Fact]
    public void ClosingSavesRescalesAndTheNextStartReadsBack()
    {
        // close writes the settings file into this test's temp folder.
        Run("settings", "set Required work 50", "set Required materials 200", "close");
        // Work 50% of 30000 gives 15000, and materials 200% of 5 gives 10.
        Assert.Contains("GraniteCrafted: WorkToBuild 15000, MaxHitPoints 500, cost 10 BlocksGranite", Run("def GraniteCrafted"));
        // A second Start reads the file that close wrote, so the same numbers come back.
        Start();
        Assert.Contains("GraniteCrafted: WorkToBuild 15000, MaxHitPoints 500, cost 10 BlocksGranite", Run("def GraniteCrafted"));
        // A key missing from the file loads its default.
        File.WriteAllText(Directory.GetFiles(config).Single(), "<ModSettings><workRequiredModifier>200</workRequiredModifier></ModSettings>");
        Start();
        Assert.Contains("GraniteCrafted: WorkToBuild 60000, MaxHitPoints 500, cost 5 BlocksGranite", Run("def GraniteCrafted"));
    }

    [Fact]
    public void DebugOutputLogsThePatchesOnlyWhenOn()
    {
        // Debug is off after a fresh Start, so no line carries the mod's prefix.
        Assert.DoesNotContain("CraftableMountains:", Run("place GraniteCrafted 1 1", "floor GraniteFloorCrafted 2 1", "build GraniteCrafted 3 1"));
        // Distinct keeps each message once, in first-seen order, since a message can be printed
        // more than once across the three commands.
        Assert.Equal(new[] { "CraftableMountains: Patch_GenSpawn_Spawn_Postfix: spawned Granite",
            "CraftableMountains: Patch_TerrainGrid_SetTerrain_Postfix: spawned Granite_Rough",
            "CraftableMountains: Patch_Frame_CompleteConstruction_Postfix: completing GraniteCrafted" },
            Run("settings", "set Debug on", "place GraniteCrafted 1 1", "floor GraniteFloorCrafted 2 1", "build GraniteCrafted 3 1")
                .Split(Environment.NewLine).Where(l => l.StartsWith("CraftableMountains:")).Distinct());
    }
}
