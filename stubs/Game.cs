// Plain stand-in for the game's engine (Verse, RimWorld) and mod loader, which no registry serves:
// only the members the mod calls, and the least doing that lets its code run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Verse;

namespace Verse
{
    public class Def
    {
        public string defName;
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(ThingWithComps);
        public int stackLimit = 1;
        public List<CompProperties> comps = new List<CompProperties>();
    }

    public class HediffDef : Def
    {
    }

    public static class DefDatabase<T> where T : Def
    {
        public static T GetNamedSilentFail(string defName) => (T)ModLoader.Find(typeof(T), defName);
    }

    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;

        public virtual void CompTickRare()
        {
        }

        public virtual void PostSpawnSetup(bool respawningAfterLoad)
        {
        }

        public virtual void PostExposeData()
        {
        }

        public virtual void PostIngested(Pawn ingester)
        {
        }
    }

    public enum DestroyMode
    {
        Vanish
    }

    public enum ThingPlaceMode
    {
        Near
    }

    public struct IntVec3
    {
        public int x;
    }

    public interface IThingHolder
    {
        ThingOwner GetDirectlyHeldThings();
    }

    // A holder's things; this stand-in neither splits nor merges stacks.
    public class ThingOwner : List<Thing>
    {
        public IThingHolder owner;
        public int maxStacks = int.MaxValue;

        public int TryAdd(Thing thing, int count)
        {
            if (Count >= maxStacks)
            {
                return 0;
            }

            thing.ParentHolder = owner;
            Add(thing);
            return count;
        }
    }

    public class Thing
    {
        public ThingDef def;
        public int stackCount = 1;
        public bool Destroyed;
        public IntVec3 Position;
        public Map Map;
        public IThingHolder ParentHolder;

        public bool Spawned => Map != null;

        /// <summary>
        /// Here only a pawn's inventory is followed, one level up, and the pawn is returned even
        /// when it is not spawned. The game's version walks up any chain of holders until it
        /// reaches a spawned thing.
        /// </summary>
        public Thing SpawnedParentOrMe => Spawned ? this : (ParentHolder as Pawn_InventoryTracker)?.pawn;

        public virtual void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            Map = map;
            map.listerThings.AllThings.Add(this);
        }

        public void Destroy(DestroyMode mode)
        {
            Map?.listerThings.AllThings.Remove(this);
            Map = null;
            Destroyed = true;
        }
    }

    public class ThingWithComps : Thing
    {
        public List<ThingComp> comps = new List<ThingComp>();

        public T GetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            comps.ForEach(comp => comp.PostSpawnSetup(respawningAfterLoad));
        }

        public void TickRare()
        {
            comps.TakeWhile(comp => !Destroyed).ToList().ForEach(comp => comp.CompTickRare());
        }

        public void ExposeData() => comps.ForEach(comp => comp.PostExposeData());

        /// <summary>
        /// The whole stack is destroyed here whatever its count. The game's version takes an amount
        /// of nutrition wanted and can eat only part of a stack.
        /// </summary>
        public void Ingested(Pawn ingester)
        {
            comps.ForEach(comp => comp.PostIngested(ingester));
            Destroy(DestroyMode.Vanish);
        }
    }

    public class Pawn : ThingWithComps
    {
        public RaceProperties RaceProps = new RaceProperties();
        public Pawn_HealthTracker health = new Pawn_HealthTracker();
        public Pawn_InventoryTracker inventory = new Pawn_InventoryTracker();

        public Pawn() => inventory.pawn = this;
    }

    public class RaceProperties
    {
        public bool Humanlike;
    }

    public class Pawn_HealthTracker
    {
        public HediffSet hediffSet = new HediffSet();
    }

    public class HediffSet
    {
        public List<HediffDef> hediffs = new List<HediffDef>();

        public bool HasHediff(HediffDef def) => hediffs.Contains(def);
    }

    public class Pawn_InventoryTracker : IThingHolder
    {
        public Pawn pawn;
        public ThingOwner innerContainer;

        public Pawn_InventoryTracker()
        {
            innerContainer = new ThingOwner { owner = this };
        }

        public ThingOwner GetDirectlyHeldThings() => innerContainer;
    }

    public class Map
    {
        public RimWorld.BiomeDef Biome;
        public ListerThings listerThings = new ListerThings();

        public void TickRare()
        {
            listerThings.AllThings.OfType<ThingWithComps>().ToList().ForEach(thing => thing.TickRare());
        }
    }

    public class ListerThings
    {
        public List<Thing> AllThings = new List<Thing>();

        public List<Thing> ThingsOfDef(ThingDef def) => AllThings.FindAll(thing => thing.def == def);
    }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def)
        {
            Thing thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            foreach (CompProperties props in def.comps)
            {
                ThingComp comp = (ThingComp)Activator.CreateInstance(props.compClass);
                comp.parent = (ThingWithComps)thing;
                comp.props = props;
                comp.parent.comps.Add(comp);
            }

            return thing;
        }
    }

    // Spawns the thing on the given cell, looking for no other.
    public static class GenPlace
    {
        public static bool TryPlaceThing(Thing thing, IntVec3 center, Map map, ThingPlaceMode mode)
        {
            thing.Position = center;
            thing.SpawnSetup(map, false);
            return true;
        }
    }

    public static class Rand
    {
        private static Random random = new Random();

        public static int Seed
        {
            set => random = new Random(value);
        }

        public static bool Chance(float chance) => random.NextDouble() < chance;

        public static int RangeInclusive(int min, int max) => random.Next(min, max + 1);
    }

    public enum LoadSaveMode
    {
        Inactive,
        Saving,
        LoadingVars,
        PostLoadInit
    }

    public static class Scribe
    {
        public static LoadSaveMode mode;

        // Saved values by label, in place of a save file.
        public static Dictionary<string, object> values = new Dictionary<string, object>();

        public static void Run(ThingWithComps thing, params LoadSaveMode[] modes)
        {
            foreach (LoadSaveMode pass in modes)
            {
                mode = pass;
                thing.ExposeData();
            }

            mode = LoadSaveMode.Inactive;
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue)
        {
            // This stub writes the value on every save, even when it equals defaultValue. The game
            // skips writing a default unless forced, and then falls back to the default when
            // loading.
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                Scribe.values[label] = value;
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                value = Scribe.values.TryGetValue(label, out object saved) ? (T)saved : defaultValue;
            }
        }
    }

    public static class ModLoader
    {
        private static readonly List<Action> links = new List<Action>();
        private static readonly List<Def> defs = new List<Def>();

        public static Def Find(Type type, string defName) => defs.FirstOrDefault(def => type.IsInstanceOfType(def) && def.defName == defName);

        // Loads the mods' assemblies and Defs, applies their Patches, and gives the mods' names.
        public static string[] LoadMods(params string[] folders)
        {
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateElement("Defs"));
            foreach (string dll in Files(folders, "Assemblies", "*.dll"))
            {
                Assembly.LoadFrom(dll);
            }

            foreach (XmlNode node in Files(folders, "Defs", "*.xml").SelectMany(file => Read(file).ChildNodes.Cast<XmlNode>()))
            {
                doc.DocumentElement.AppendChild(doc.ImportNode(node, true));
            }

            foreach (XmlElement operation in Files(folders, "Patches", "*.xml").SelectMany(file => Read(file).SelectNodes("Operation").Cast<XmlElement>()))
            {
                foreach (XmlNode target in doc.SelectNodes(operation["xpath"].InnerText).Cast<XmlNode>().ToList())
                {
                    XmlNode value = doc.ImportNode(operation["value"].FirstChild, true);
                    if (operation.GetAttribute("Class") == "PatchOperationReplace")
                    {
                        target.ParentNode.ReplaceChild(value, target);
                    }
                    else
                    {
                        target.AppendChild(value);
                    }
                }
            }

            foreach (XmlElement node in doc.SelectNodes("Defs/*[not(@Abstract='True')]"))
            {
                defs.Add((Def)Make(node, FindType(node.Name)));
            }

            links.ForEach(link => link());
            return folders.Select(folder => Read(Path.Combine(folder, "About", "About.xml"))["name"].InnerText).ToArray();
        }

        private static IEnumerable<string> Files(string[] folders, string kind, string pattern) => folders.Select(folder => Path.Combine(folder, kind))
            .Where(Directory.Exists).SelectMany(path => Directory.GetFiles(path, pattern, SearchOption.AllDirectories));

        private static XmlElement Read(string file)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            return doc.DocumentElement;
        }

        // Fills the fields the children name, over ParentName's; def fields are linked at the end.
        private static object Make(XmlElement node, Type type)
        {
            string parent = node.GetAttribute("ParentName");
            object made = parent == "" ? Activator.CreateInstance(type) : Make((XmlElement)node.OwnerDocument.SelectSingleNode($"Defs/*[@Name='{parent}']"), type);
            foreach (XmlElement child in node.SelectNodes("*"))
            {
                FieldInfo field = type.GetField(child.Name);
                Type fieldType = field?.FieldType;
                if (field == null)
                {
                    continue;
                }

                if (typeof(Def).IsAssignableFrom(fieldType))
                {
                    links.Add(() => field.SetValue(made, Find(fieldType, child.InnerText)));
                }
                else if (typeof(IList).IsAssignableFrom(fieldType))
                {
                    IList list = (IList)Activator.CreateInstance(fieldType);
                    foreach (XmlElement item in child.SelectNodes("li"))
                    {
                        list.Add(Make(item, item.HasAttribute("Class") ? FindType(item.GetAttribute("Class")) : fieldType.GetGenericArguments()[0]));
                    }

                    field.SetValue(made, list);
                }
                else
                {
                    field.SetValue(made, fieldType == typeof(Type) ? FindType(child.InnerText) : Convert.ChangeType(child.InnerText, fieldType, CultureInfo.InvariantCulture));
                }
            }

            return made;
        }

        // A full type name, or a short one in Verse or RimWorld.
        private static Type FindType(string name) => AppDomain.CurrentDomain.GetAssemblies()
            .Select(assembly => assembly.GetType(name) ?? assembly.GetType("Verse." + name) ?? assembly.GetType("RimWorld." + name))
            .First(type => type != null);
    }
}

namespace RimWorld
{
    public class BiomeDef : Def
    {
    }

    public enum RotStage
    {
        Fresh,
        Rotting
    }

    public class CompProperties_Rottable : CompProperties
    {
        public CompProperties_Rottable()
        {
            compClass = typeof(CompRottable);
        }
    }

    // The game rots stacks over days; here the stage is set by hand.
    public class CompRottable : ThingComp
    {
        public RotStage Stage;
    }

    public class CompProperties_Ingredients : CompProperties
    {
        public CompProperties_Ingredients()
        {
            compClass = typeof(CompIngredients);
        }
    }

    public class CompIngredients : ThingComp
    {
        public List<ThingDef> ingredients = new List<ThingDef>();
    }

    public static class HediffDefOf
    {
        public static HediffDef FoodPoisoning => DefDatabase<HediffDef>.GetNamedSilentFail("FoodPoisoning");
    }

    public enum FoodPoisonCause
    {
        Rotten
    }

    public static class FoodUtility
    {
        /// <summary>
        /// Here the ingestible and cause go unused, and the def is appended once per call. The
        /// game's version makes a full hediff for the pawn.
        /// </summary>
        public static void AddFoodPoisoningHediff(Pawn pawn, Thing ingestible, FoodPoisonCause cause)
        {
            pawn.health.hediffSet.hediffs.Add(HediffDefOf.FoodPoisoning);
        }
    }

    public enum PlantDestructionMode
    {
        Smash,
        Cut
    }

    public class Plant : ThingWithComps
    {
        public virtual void PlantCollected(Pawn by, PlantDestructionMode plantDestructionMode)
        {
            Destroy(DestroyMode.Vanish);
        }
    }
}
