// The game's part: load the stand-in Core and this mod folder, run each job, print what came back.
using RimWorld;
using StarryGoldenApples;
using Verse;

string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
Console.WriteLine("Loaded: " + string.Join(", ", ModLoader.LoadMods(Path.Combine(root, "stubs", "Core"), root)));

// Rot into thing: rotting stacks on the map and in an inventory, a fresh stack.
Map ground = new Map();
Pawn pawn = new Pawn { RaceProps = { Humanlike = true } };
ThingWithComps held = Make("SGA_Apple", 40);
pawn.inventory.innerContainer.TryAdd(held, 40);
foreach (ThingWithComps rotting in new[] { held, Make("SGA_Apple", 75, ground) })
{
    rotting.GetComp<CompRottable>().Stage = RotStage.Rotting;
}

Make("SGA_Apple", 5, ground);
ground.TickRare();
held.TickRare();
Console.WriteLine($"Rotting 75 and fresh 5 on the map -> {Stacks(ground.listerThings.AllThings)}");
Console.WriteLine($"Rotting 40 in an inventory -> {Stacks(pawn.inventory.innerContainer)}");

// Poisoning: a bad apple twice, meals with and without bad apples, an animal.
ThingWithComps meal = Make("MealSimple", 1);
meal.GetComp<CompIngredients>().ingredients.Add(SgaThingDefs.BadApple);
Pawn diner = new Pawn { RaceProps = { Humanlike = true } };
foreach ((Pawn eater, ThingWithComps food) in new[] { (pawn, Make("SGA_BadApple", 1)), (pawn, Make("SGA_BadApple", 1)), (diner, Make("MealSimple", 1)), (diner, meal), (new Pawn(), Make("SGA_BadApple", 1)) })
{
    food.Ingested(eater);
    Console.WriteLine($"{(eater.RaceProps.Humanlike ? "Human" : "Animal")} ate {food.def.defName}, hediffs: {eater.health.hediffSet.hediffs.Count}");
}

// Apple drop: 1000 plants cut, with a seeded Rand.
Rand.Seed = 1;
Map field = new Map();
for (int i = 0; i < 1000; i++)
{
    ((Plant)Make("Plant_Potato", 1, field)).PlantCollected(pawn, PlantDestructionMode.Cut);
}

Console.WriteLine($"1000 plants cut -> {Stacks(field.listerThings.AllThings)}");

// Starry transform beside a grav engine in orbit, and a save and load.
Map orbit = new Map { Biome = new BiomeDef { defName = "Orbit" } };
Make("GravEngine", 1, orbit);
ThingWithComps apples = Make("SGA_Apple", 50, orbit);
for (int i = 0; i < 100; i++)
{
    orbit.TickRare();
}

Scribe.Run(apples, LoadSaveMode.Saving);
object saved = Scribe.values["ticksToStarryCheck"];
Scribe.Run(Make("SGA_Apple", 1), LoadSaveMode.LoadingVars, LoadSaveMode.PostLoadInit, LoadSaveMode.Saving);
Console.WriteLine($"Orbit, 100 rare ticks -> {Stacks(orbit.listerThings.AllThings)}; countdown saved {saved}, loaded {Scribe.values["ticksToStarryCheck"]}");

static ThingWithComps Make(string defName, int count, Map map = null)
{
    ThingWithComps thing = (ThingWithComps)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamedSilentFail(defName));
    thing.stackCount = count;
    if (map != null)
    {
        GenPlace.TryPlaceThing(thing, new IntVec3 { x = count }, map, ThingPlaceMode.Near);
    }

    return thing;
}

static string Stacks(IEnumerable<Thing> things) => string.Join(", ", things.GroupBy(thing => thing.def.defName).Select(group => $"{group.Key} [{string.Join(" ", group.Select(thing => thing.stackCount))}]"));
