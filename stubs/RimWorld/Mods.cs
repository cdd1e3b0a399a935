/*
 * Stand-in of the game, not the game: mods, their settings, the log and the game's loading steps
 * (About, assemblies, mods, defs, DefOf binding, queued actions), with only the members that the
 * mod calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public class ModContentPack
    {
        public readonly string RootDir;

        public ModContentPack(string rootDir)
        {
            RootDir = Path.GetFullPath(rootDir);
        }

        public string FolderName
        {
            get { return Path.GetFileName(RootDir.TrimEnd(Path.DirectorySeparatorChar)); }
        }
    }

    public abstract class Mod
    {
        private ModSettings modSettings;

        public ModContentPack Content { get; }

        public Mod(ModContentPack content)
        {
            Content = content;
        }

        /// <summary>
        /// Creates the settings once, filled from Mod_(folder)_(class).xml in the settings folder
        /// when that file exists.
        /// </summary>
        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = new T();
                modSettings.path = Path.Combine(ModLoader.SettingsFolder, "Mod_" + Content.FolderName + "_" + GetType().Name + ".xml");
                if (File.Exists(modSettings.path))
                {
                    Scribe_Values.loading = XElement.Load(modSettings.path);
                    modSettings.ExposeData();
                    Scribe_Values.loading = null;
                }
            }
            return (T)modSettings;
        }

        public virtual void WriteSettings()
        {
            modSettings?.Write();
        }

        public virtual void DoSettingsWindowContents(Rect inRect)
        {
        }

        public virtual string SettingsCategory()
        {
            return "";
        }
    }

    public abstract class ModSettings
    {
        internal string path;

        public virtual void ExposeData()
        {
        }

        public void Write()
        {
            Scribe_Values.saving = new XElement("ModSettings");
            ExposeData();
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            Scribe_Values.saving.Save(path);
            Scribe_Values.saving = null;
        }
    }

    public static class Scribe_Values
    {
        internal static XElement saving;
        internal static XElement loading;

        /// <summary>
        /// Saving adds the value under its key; loading reads the key, and a missing key gives the
        /// default.
        /// </summary>
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            // Saving writes every value, even one equal to defaultValue, unlike RimWorld, which
            // leaves such a value out of the file unless forceSave is set.
            if (saving != null)
            {
                saving.Add(new XElement(label, Convert.ToString(value, CultureInfo.InvariantCulture)));
            }
            else if (loading != null)
            {
                XElement node = loading.Element(label);
                value = node == null ? defaultValue : (T)Convert.ChangeType(node.Value, typeof(T), CultureInfo.InvariantCulture);
            }
        }
    }

    public static class LongEventHandler
    {
        internal static readonly List<Action> toExecuteWhenFinished = new List<Action>();

        public static void ExecuteWhenFinished(Action action)
        {
            toExecuteWhenFinished.Add(action);
        }
    }

    public static class Log
    {
        public static void Message(string text)
        {
            Console.WriteLine(text);
        }

        public static void Warning(string text)
        {
            Console.WriteLine("Warning: " + text);
        }

        public static void Error(string text)
        {
            Console.WriteLine("Error: " + text);
        }
    }

    /// <summary>
    /// The game's loading steps for one mod folder, in the game's order.
    /// </summary>
    public static class ModLoader
    {
        public static string SettingsFolder = "Config";

        public static List<Mod> Load(string folder)
        {
            XElement about = XElement.Load(Path.Combine(folder, "About", "About.xml"));
            Log.Message("Loading mod " + about.Element("name")?.Value);
            List<Assembly> assemblies = new List<Assembly> { typeof(Def).Assembly };
            foreach (string dll in Directory.GetFiles(Path.Combine(folder, "Assemblies"), "*.dll"))
            {
                assemblies.Add(Assembly.LoadFrom(Path.GetFullPath(dll)));
            }
            List<Type> types = assemblies.SelectMany(a => a.GetTypes()).ToList();

            List<Mod> mods = types.Where(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract)
                .Select(t => (Mod)Activator.CreateInstance(t, new ModContentPack(folder))).ToList();

            // Defs: Core first, then the mod's; a def takes each field it lacks from its parent.
            Def.loaded.Clear();
            List<XElement> nodes = new List<XElement>();
            string core = Path.Combine(Path.GetDirectoryName(typeof(Def).Assembly.Location), "Core", "Defs.xml");
            foreach (string file in Directory.GetFiles(Path.Combine(folder, "Defs"), "*.xml", SearchOption.AllDirectories).Prepend(core))
            {
                nodes.AddRange(XElement.Load(file).Elements());
            }
            Dictionary<string, XElement> named = nodes.Where(n => n.Attribute("Name") != null).ToDictionary(n => n.Attribute("Name").Value);
            List<Action> crossReferences = new List<Action>();
            foreach (XElement node in nodes.Where(n => n.Attribute("Abstract")?.Value != "True"))
            {
                // Def classes are looked up only in the game's own assembly, under Verse and
                // RimWorld; the game also finds def classes that mods define in their assemblies.
                Type defType = typeof(Def).Assembly.GetType("Verse." + node.Name.LocalName) ?? typeof(Def).Assembly.GetType("RimWorld." + node.Name.LocalName);
                Def def = (Def)Activator.CreateInstance(defType);
                foreach (XElement field in Fields(node, named))
                {
                    FieldInfo info = defType.GetField(field.Name.LocalName);
                    if (info == null)
                    {
                        continue;
                    }
                    if (info.FieldType == typeof(Type))
                    {
                        info.SetValue(def, types.First(t => t.FullName == field.Value));
                    }
                    else if (info.FieldType == typeof(List<StatModifier>))
                    {
                        info.SetValue(def, field.Elements().Select(e =>
                        {
                            StatModifier modifier = new StatModifier { value = float.Parse(e.Value, CultureInfo.InvariantCulture) };
                            crossReferences.Add(() => modifier.stat = DefDatabase<StatDef>.GetNamed(e.Name.LocalName));
                            return modifier;
                        }).ToList());
                    }
                    else if (info.FieldType == typeof(List<ThingDefCountClass>))
                    {
                        info.SetValue(def, field.Elements().Select(e =>
                        {
                            ThingDefCountClass count = new ThingDefCountClass { count = int.Parse(e.Value, CultureInfo.InvariantCulture) };
                            crossReferences.Add(() => count.thingDef = DefDatabase<ThingDef>.GetNamed(e.Name.LocalName));
                            return count;
                        }).ToList());
                    }
                    else
                    {
                        // Any other field gets the node's text as a string, so only string fields
                        // load here; the game also parses numbers, bools and def references.
                        info.SetValue(def, field.Value);
                    }
                }
                Def.loaded.Add(def);
            }
            crossReferences.ForEach(resolve => resolve());

            // DefOf: each static field of a [DefOf] class gets the def of its name.
            DefOfHelper.bindingNow = true;
            foreach (Type defOf in types.Where(t => t.GetCustomAttribute<DefOf>() != null))
            {
                foreach (FieldInfo field in defOf.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    Def def = Def.loaded.FirstOrDefault(d => d.defName == field.Name && field.FieldType.IsInstanceOfType(d));
                    if (def == null)
                    {
                        Log.Error("Failed to bind " + defOf.Name + "." + field.Name + ": no such def");
                    }
                    field.SetValue(null, def);
                }
            }
            DefOfHelper.bindingNow = false;

            List<Action> queued = LongEventHandler.toExecuteWhenFinished.ToList();
            LongEventHandler.toExecuteWhenFinished.Clear();
            queued.ForEach(action => action());
            return mods;
        }

        /// <summary>
        /// The def's own fields, then those of its ParentName chain that it does not set itself.
        /// </summary>
        private static List<XElement> Fields(XElement node, Dictionary<string, XElement> named)
        {
            List<XElement> fields = node.Elements().ToList();
            string parent = node.Attribute("ParentName")?.Value;
            if (parent != null)
            {
                // A field the child sets replaces the parent's whole node here, unlike RimWorld,
                // which merges a child's list nodes into the parent's unless the child marks them
                // Inherit="False".
                fields.AddRange(Fields(named[parent], named).Where(p => fields.All(f => f.Name != p.Name)));
            }
            return fields;
        }
    }
}
