/*
 * Stand-in of the game program, not the game: it loads one mod folder the way the game does, then
 * takes typed commands on one map. Arguments: the mod folder (default: the working directory) and
 * the settings folder (default: Config).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using RimWorld.SketchGen;
using UnityEngine;
using Verse;

public static class Program
{
    public static Map map;
    public static List<Mod> mods;
    private static bool windowOpen;

    public static void Main(string[] args)
    {
        Start(args.Length > 0 ? args[0] : ".", args.Length > 1 ? args[1] : "Config");
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            Run(line);
        }
    }

    /// <summary>
    /// A new game: patches of an earlier start in this process go first, so the mod patches once.
    /// </summary>
    public static void Start(string modFolder, string settingsFolder)
    {
        // UnpatchAll with no id removes every Harmony patch in the process, whichever instance
        // made it; the game never does this, since each of its runs starts in a new process with
        // nothing patched.
        new Harmony("Game").UnpatchAll();
        ModLoader.SettingsFolder = settingsFolder;
        map = new Map();
        Find.Selector = new Selector();
        windowOpen = false;
        mods = ModLoader.Load(modFolder);
    }

    public static void Run(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (words.FirstOrDefault())
            {
                case null:
                    break;
                case "def":
                    BuildableDef def = Named<BuildableDef>(words[1]);
                    Console.WriteLine(def.defName + ": WorkToBuild " + Stat(def, "WorkToBuild") + ", MaxHitPoints " + Stat(def, "MaxHitPoints")
                        + ", cost " + string.Join(", ", (def.costList ?? new List<ThingDefCountClass>()).Select(c => c.count + " " + c.thingDef)));
                    break;
                case "place":
                    Find.Selector.Select(GenSpawn.Spawn(ThingMaker.MakeThing(Named<ThingDef>(words[1])), Cell(words), map, new Rot4()));
                    Show(Cell(words));
                    break;
                case "floor":
                    map.terrainGrid.SetTerrain(Cell(words), Named<TerrainDef>(words[1]));
                    Show(Cell(words));
                    break;
                case "build":
                    ThingDef frameDef = new ThingDef { defName = "Frame_" + words[1], thingClass = typeof(Frame), entityDefToBuild = Named<BuildableDef>(words[1]) };
                    Frame frame = (Frame)GenSpawn.Spawn(ThingMaker.MakeThing(frameDef), Cell(words), map, new Rot4());
                    Find.Selector.Select(frame);
                    frame.CompleteConstruction();
                    Show(Cell(words));
                    break;
                case "noroof":
                    map.areaManager.NoRoof[Cell(words, 1)] = true;
                    Show(Cell(words, 1));
                    break;
                case "cell":
                    Show(Cell(words, 1));
                    break;
                case "sketch":
                    Console.WriteLine(words[1] + " allowed in sketches: " + SketchGenUtility.IsFloorAllowed(Named<TerrainDef>(words[1])));
                    break;
                case "settings":
                    windowOpen = true;
                    Draw();
                    break;
                case "set":
                    if (!windowOpen)
                    {
                        throw new ArgumentException("The settings window is not open");
                    }
                    Listing_Standard.input = string.Join(" ", words.Skip(1));
                    Draw();
                    if (Listing_Standard.input != null)
                    {
                        Listing_Standard.input = null;
                        throw new ArgumentException("No control is labelled " + string.Join(" ", words.Skip(1)));
                    }
                    break;
                case "close":
                    if (windowOpen)
                    {
                        windowOpen = false;
                        mods.ForEach(mod => mod.WriteSettings());
                    }
                    break;
                default:
                    throw new ArgumentException("Unknown command " + words[0]);
            }
        }
        catch (Exception e)
        {
            Log.Error(e.Message);
        }
    }

    private static T Named<T>(string defName) where T : Def
    {
        return DefDatabase<T>.GetNamed(defName, errorOnFail: false) ?? throw new ArgumentException("No " + typeof(T).Name + " named " + defName);
    }

    private static float? Stat(BuildableDef def, string stat)
    {
        return def.statBases?.FirstOrDefault(s => s.stat.defName == stat)?.value;
    }

    private static IntVec3 Cell(string[] words, int at = 2)
    {
        IntVec3 cell = new IntVec3(int.Parse(words[at]), 0, int.Parse(words[at + 1]));
        if (cell.x < 0 || cell.z < 0 || cell.x >= Map.Size || cell.z >= Map.Size)
        {
            throw new ArgumentException("Cell " + cell + " is off the map");
        }
        return cell;
    }

    private static void Show(IntVec3 cell)
    {
        Console.WriteLine("cell " + cell + ": things [" + string.Join(", ", map.ThingsAt(cell)) + "], terrain " + map.terrainGrid.TerrainAt(cell)
            + ", roof " + map.roofGrid.RoofAt(cell) + ", no-roof " + map.areaManager.NoRoof[cell] + ", selected [" + string.Join(", ", Find.Selector.SelectedObjects) + "]");
    }

    private static void Draw()
    {
        foreach (Mod mod in mods)
        {
            Console.WriteLine("== " + mod.SettingsCategory() + " ==");
            mod.DoSettingsWindowContents(new Rect(0f, 0f, 864f, 584f));
        }
    }
}
