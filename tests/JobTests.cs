using RimWorld;
using StarryGoldenApples;
using Verse;
using Xunit;

public class JobTests
{
    // Read before the mods load, so SgaThingDefs meets a missing def.
    private static readonly ThingDef AppleBeforeLoad = SgaThingDefs.Apple;

    /// <summary>
    /// In C#, static field initializers run before this body, which is why AppleBeforeLoad still
    /// sees no def. LoadMods runs once for the whole class, before any test.
    /// </summary>
    static JobTests()
    {
        string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        ModLoader.LoadMods(Path.Combine(root, "stubs", "Core"), root);
    }

    [Fact]
    public void ModLoadsDefsCompsAndPatches()
    {
        Assert.Null(AppleBeforeLoad);
        // The comp indexes follow the order of each def's comps list after patching, because the
        // stub ThingMaker adds comps in that order.
        Assert.Same(SgaThingDefs.BadApple, ((CompProperties_RotIntoThing)SgaThingDefs.Apple.comps[1]).targetDef);
        Assert.IsType<CompStarryTransform>(Make("SGA_Apple", 1).comps[2]);
        Assert.IsType<CompBadApplePoisonOnIngested>(Make("SGA_BadApple", 1).comps[0]);
        Assert.IsType<CompBadApplePoisonOnIngested>(Make("MealSimple", 1).comps[1]);
        Assert.IsType<AppleDroppingPlant>(Make("Plant_Potato", 1));
    }

    [Fact]
    public void OnlyRottingHeldStacksWithATargetBecomeBadApples()
    {
        Map map = NewMap("TemperateForest");
        ThingWithComps onMap = Rotting(Make("SGA_Apple", 75, map));
        Make("SGA_Apple", 5, map);
        // This stack rots but gets props with no target, so it must stay an apple of 6.
        Rotting(Make("SGA_Apple", 6, map)).GetComp<CompRotIntoThing>().props = new CompProperties_RotIntoThing();
        ThingWithComps unheld = Rotting(Make("SGA_Apple", 7));
        ThingWithComps held = Rotting(Make("SGA_Apple", 40));
        Pawn carrier = new Pawn();
        // With one slot, the held stack fills the inventory, so whatever it turns into cannot all
        // fit back inside.
        carrier.inventory.innerContainer.maxStacks = 1;
        // The carrier stands on the map stack's cell, so anything dropped from its inventory can
        // be checked against onMap.Position below.
        GenPlace.TryPlaceThing(carrier, onMap.Position, map, ThingPlaceMode.Near);
        carrier.inventory.innerContainer.TryAdd(held, 40);

        map.TickRare();
        unheld.TickRare();
        held.TickRare();

        // The expected stacks fit 75 splitting into 30, 30 and 15, and 40 held splitting into 30
        // kept in the inventory and 10 dropped beside the carrier. That suggests bad apple stacks
        // hold at most 30.
        Assert.Equal(new[] { 30, 30, 15, 10 }, Counts(map.listerThings.AllThings, SgaThingDefs.BadApple));
        Assert.All(map.listerThings.ThingsOfDef(SgaThingDefs.BadApple), thing => Assert.Equal(onMap.Position, thing.Position));
        Assert.Equal(new[] { 5, 6 }, Counts(map.listerThings.AllThings, SgaThingDefs.Apple));
        Assert.Equal(new[] { 30 }, Counts(carrier.inventory.innerContainer, SgaThingDefs.BadApple));
        // A stack that is neither spawned nor held has nowhere for its result to go, so it is left
        // as it was.
        Assert.False(unheld.Destroyed);
    }

    [Fact]
    public void BadApplesPoisonHumansOnceAndNeverAnimalsOrPlainMeals()
    {
        Pawn[] eaters = { new Pawn { RaceProps = { Humanlike = true } }, new Pawn { RaceProps = { Humanlike = true } }, new Pawn { RaceProps = { Humanlike = true } }, new Pawn() };
        ThingWithComps meal = Make("MealSimple", 1);
        meal.GetComp<CompIngredients>().ingredients.Add(SgaThingDefs.BadApple);

        Make("SGA_BadApple", 1).Ingested(eaters[0]);
        Make("SGA_BadApple", 1).Ingested(eaters[0]);
        meal.Ingested(eaters[1]);
        Make("MealSimple", 1).Ingested(eaters[2]);
        Make("SGA_BadApple", 1).Ingested(eaters[3]);

        // Two bad apples still give one poisoning, a meal gives one through its bad apple
        // ingredient, and the plain meal and the animal give none.
        Assert.Equal(new[] { 1, 1, 0, 0 }, eaters.Select(eater => eater.health.hediffSet.hediffs.Count(def => def == HediffDefOf.FoodPoisoning)));
    }

    [Fact]
    public void CutPlantsSometimesDropAnAppleAndSmashedOnesNever()
    {
        Map cut = new Map();
        Map smashed = new Map();
        // The seed makes the 1000 chance rolls repeatable, so the range below is stable.
        Rand.Seed = 1;
        for (int i = 0; i < 1000; i++)
        {
            ((Plant)Make("Plant_Potato", 1, cut)).PlantCollected(null, PlantDestructionMode.Cut);
            ((Plant)Make("Plant_Potato", 1, smashed)).PlantCollected(null, PlantDestructionMode.Smash);
        }

        Assert.InRange(Counts(cut.listerThings.AllThings, SgaThingDefs.Apple).Length, 1, 20);
        // Smashed plants destroy themselves and drop nothing, so their map ends empty.
        Assert.Empty(smashed.listerThings.AllThings);
    }

    [Fact]
    public void ApplesInOrbitTurnGoldenOverTime()
    {
        Rand.Seed = 2;
        Map map = NewMap("Orbit", true);
        ThingWithComps apples = Make("SGA_Apple", 50, map);
        for (int i = 0; i < 100; i++)
        {
            map.TickRare();
        }

        int golden = Counts(map.listerThings.AllThings, SgaThingDefs.StarryGoldenApple).Sum();
        Assert.InRange(golden, 1, 49);
        // Apples that turn are taken from the original stack, so the two counts always sum to the
        // starting 50.
        Assert.Equal(50, apples.stackCount + golden);
    }

    [Fact]
    public void WholeStackTurnsOnlyInSpaceBesideAGravEngine()
    {
        // Each case gives the biome, whether a grav engine is present, and the golden stacks
        // expected. With a chance of 1, the first case turns all 80 apples, which come out as 75
        // and 5.
        foreach ((string biome, bool engine, int[] golden) in new[] { ("Space", true, new[] { 75, 5 }), ("TemperateForest", true, new int[0]), ("Orbit", false, new int[0]) })
        {
            Map map = NewMap(biome, engine);
            ThingWithComps apples = Make("SGA_Apple", 80, map);
            apples.GetComp<CompStarryTransform>().props = new CompProperties_StarryTransform { chancePerHour = 1f };
            for (int i = 0; i < 10; i++)
            {
                map.TickRare();
            }

            Assert.Equal(golden, Counts(map.listerThings.AllThings, SgaThingDefs.StarryGoldenApple));
            Assert.Equal(golden.Length > 0, apples.Destroyed);
        }
    }

    [Fact]
    public void CountdownKeepsOvershootAndSurvivesSaveAndLoad()
    {
        Map map = NewMap("TemperateForest");
        ThingWithComps apples = Make("SGA_Apple", 5);
        // The value is written straight into the shared store, as if a save file held a countdown
        // of 100.
        Scribe.values["ticksToStarryCheck"] = 100;
        Scribe.Run(apples, LoadSaveMode.LoadingVars, LoadSaveMode.PostLoadInit);
        // Spawning with respawningAfterLoad true mirrors a load. The 2350 below depends on the
        // loaded 100 still being in place when the map ticks.
        apples.SpawnSetup(map, true);
        map.TickRare();
        Scribe.Run(apples, LoadSaveMode.Saving);
        // 2350 fits one 250-tick rare tick taking 100 to -150, with an hour of 2500 ticks added
        // onto that overshoot.
        Assert.Equal(2350, Scribe.values["ticksToStarryCheck"]);

        Scribe.values["ticksToStarryCheck"] = 0;
        // A saved 0 does not come back as 0: after the load passes, the value saved is 250.
        Scribe.Run(apples, LoadSaveMode.LoadingVars, LoadSaveMode.PostLoadInit, LoadSaveMode.Saving);
        Assert.Equal(250, Scribe.values["ticksToStarryCheck"]);
    }

    private static Map NewMap(string biome, bool gravEngine = false)
    {
        Map map = new Map { Biome = new BiomeDef { defName = biome } };
        if (gravEngine)
        {
            Make("GravEngine", 1, map);
        }

        return map;
    }

    private static ThingWithComps Make(string defName, int count, Map map = null)
    {
        ThingWithComps thing = (ThingWithComps)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamedSilentFail(defName));
        thing.stackCount = count;
        if (map != null)
        {
            // Every placed thing goes on the same cell, x = 3, so position checks compare equal
            // cells.
            GenPlace.TryPlaceThing(thing, new IntVec3 { x = 3 }, map, ThingPlaceMode.Near);
        }

        return thing;
    }

    private static ThingWithComps Rotting(ThingWithComps thing)
    {
        thing.GetComp<CompRottable>().Stage = RotStage.Rotting;
        return thing;
    }

    /// <summary>
    /// Stack counts come out in list order, which is why the assertions above compare ordered
    /// arrays.
    /// </summary>
    private static int[] Counts(IEnumerable<Thing> things, ThingDef def) => things.Where(thing => thing.def == def).Select(thing => thing.stackCount).ToArray();
}
