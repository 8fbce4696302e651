/*
 * Turns apple stacks into other items and applies effects to eaters and harvesters. Every def
 * lookup goes through a small shared cache of defs. A rotting stack is replaced by the same count
 * of its configured target def, either on the map or inside its container. Food poisoning is added
 * to a humanlike eater when the eaten item is the bad-apple def or lists it among its ingredients.
 * Cut plants of the plant subclass sometimes drop one apple. On a space or orbit map that holds a
 * grav engine, a timed check moves a random share of each apple stack into golden apple stacks.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace StarryGoldenApples
{
    /// <summary>
    /// Each def is looked up by defName on first access and then cached. A missing def yields null,
    /// and because null is not cached, the lookup runs again on the next access.
    /// </summary>
    internal static class SgaThingDefs
    {
        private static ThingDef apple;
        private static ThingDef badApple;
        private static ThingDef gravEngine;
        private static ThingDef starryGoldenApple;

        public static ThingDef Apple => apple ?? (apple = DefDatabase<ThingDef>.GetNamedSilentFail("SGA_Apple"));

        public static ThingDef BadApple => badApple ?? (badApple = DefDatabase<ThingDef>.GetNamedSilentFail("SGA_BadApple"));

        public static ThingDef GravEngine => gravEngine ?? (gravEngine = DefDatabase<ThingDef>.GetNamedSilentFail("GravEngine"));

        public static ThingDef StarryGoldenApple => starryGoldenApple ?? (starryGoldenApple = DefDatabase<ThingDef>.GetNamedSilentFail("SGA_StarryGoldenApple"));
    }

    public class CompProperties_RotIntoThing : CompProperties
    {
        /// <summary>
        /// Def that a rotting stack becomes. When it is null, the stack is left unchanged.
        /// </summary>
        public ThingDef targetDef;

        public CompProperties_RotIntoThing()
        {
            compClass = typeof(CompRotIntoThing);
        }
    }

    public class CompRotIntoThing : ThingComp
    {
        private CompProperties_RotIntoThing Props => (CompProperties_RotIntoThing)props;

        public override void CompTickRare()
        {
            base.CompTickRare();
            TryConvertIfRotting();
        }

        /// <summary>
        /// Runs only at the Rotting stage and keeps the count, so a rotting stack of 30 becomes 30
        /// of the target def, split by its stack limit.
        /// </summary>
        private void TryConvertIfRotting()
        {
            if (parent == null || parent.Destroyed || parent.stackCount <= 0)
            {
                return;
            }

            CompRottable rottable = parent.GetComp<CompRottable>();
            if (rottable == null || rottable.Stage != RotStage.Rotting)
            {
                return;
            }

            ThingDef targetDef = Props.targetDef;
            if (targetDef == null)
            {
                return;
            }

            int count = parent.stackCount;
            // Position and Map are read before Destroy, because Destroy despawns the thing and
            // they are no longer available afterwards.
            if (parent.Spawned)
            {
                IntVec3 position = parent.Position;
                Map map = parent.Map;
                parent.Destroy(DestroyMode.Vanish);
                PlaceThingStacks(targetDef, count, position, map);
                return;
            }

            // An unspawned stack counts only if its holder exposes a container. The stack is
            // removed from that container, then destroyed, and the replacements go into the same
            // container; what it can't take is placed beside the spawned holder. With no
            // container, the stack stays as it is.
            ThingOwner owner = parent.ParentHolder?.GetDirectlyHeldThings();
            if (owner == null)
            {
                return;
            }

            Thing holder = parent.SpawnedParentOrMe;
            owner.Remove(parent);
            parent.Destroy(DestroyMode.Vanish);
            AddThingStacksToOwner(targetDef, count, owner, holder);
        }

        private static void PlaceThingStacks(ThingDef targetDef, int count, IntVec3 position, Map map)
        {
            int remaining = count;
            // A stack limit of zero or less is treated as no limit, so the whole count becomes one
            // stack. With a limit of 30 and 75 items, the loop makes stacks of 30, 30 and 15.
            int stackLimit = targetDef.stackLimit > 0 ? targetDef.stackLimit : remaining;
            while (remaining > 0)
            {
                Thing thing = ThingMaker.MakeThing(targetDef);
                thing.stackCount = remaining > stackLimit ? stackLimit : remaining;
                remaining -= thing.stackCount;
                GenPlace.TryPlaceThing(thing, position, map, ThingPlaceMode.Near);
            }
        }

        private static void AddThingStacksToOwner(ThingDef targetDef, int count, ThingOwner owner, Thing holder)
        {
            int remaining = count;
            int stackLimit = targetDef.stackLimit > 0 ? targetDef.stackLimit : remaining;
            while (remaining > 0)
            {
                Thing thing = ThingMaker.MakeThing(targetDef);
                thing.stackCount = remaining > stackLimit ? stackLimit : remaining;
                remaining -= thing.stackCount;
                if (owner.TryAdd(thing, thing.stackCount) < thing.stackCount && holder != null)
                {
                    GenPlace.TryPlaceThing(thing, holder.Position, holder.Map, ThingPlaceMode.Near);
                }
            }
        }
    }

    public class CompProperties_BadApplePoisonOnIngested : CompProperties
    {
        public CompProperties_BadApplePoisonOnIngested()
        {
            compClass = typeof(CompBadApplePoisonOnIngested);
        }
    }

    public class CompBadApplePoisonOnIngested : ThingComp
    {
        public override void PostIngested(Pawn ingester)
        {
            base.PostIngested(ingester);
            // Non-humanlike eaters are never poisoned, and neither are eaters of food that holds
            // no bad apple.
            if (!ShouldPoison(ingester) || !ContainsBadApple(parent))
            {
                return;
            }

            // An eater who already has food poisoning gets no second poisoning.
            if (ingester.health != null && ingester.health.hediffSet != null && ingester.health.hediffSet.HasHediff(HediffDefOf.FoodPoisoning))
            {
                return;
            }

            FoodUtility.AddFoodPoisoningHediff(ingester, parent, FoodPoisonCause.Rotten);
        }

        private static bool ShouldPoison(Pawn pawn)
        {
            return pawn != null && pawn.RaceProps != null && pawn.RaceProps.Humanlike;
        }

        private static bool ContainsBadApple(ThingWithComps thing)
        {
            ThingDef badAppleDef = SgaThingDefs.BadApple;
            if (thing == null || badAppleDef == null)
            {
                return false;
            }

            if (thing.def == badAppleDef)
            {
                return true;
            }

            // Cooked food records the defs of its ingredients, so a meal made with bad apples is
            // caught here.
            CompIngredients ingredients = thing.GetComp<CompIngredients>();
            return ingredients != null && ingredients.ingredients != null && ingredients.ingredients.Contains(badAppleDef);
        }
    }

    public class AppleDroppingPlant : Plant
    {
        private const float AppleDropChance = 0.005f;

        public override void PlantCollected(Pawn by, PlantDestructionMode plantDestructionMode)
        {
            Map map = Map;
            IntVec3 position = Position;
            // Only cutting on a map counts as a harvest here. Map and position are read before the
            // base call, which may remove the plant.
            bool harvested = plantDestructionMode == PlantDestructionMode.Cut && map != null;
            base.PlantCollected(by, plantDestructionMode);

            // A chance of 0.005 means about one apple per 200 qualifying harvests.
            if (!harvested || !Rand.Chance(AppleDropChance))
            {
                return;
            }

            ThingDef appleDef = SgaThingDefs.Apple;
            if (appleDef == null)
            {
                return;
            }

            Thing apple = ThingMaker.MakeThing(appleDef);
            apple.stackCount = 1;
            GenPlace.TryPlaceThing(apple, position, map, ThingPlaceMode.Near);
        }
    }

    public class CompProperties_StarryTransform : CompProperties
    {
        /// <summary>
        /// Chance for each item in the stack at each check. With the default interval of 2500
        /// ticks, one in-game hour, a stack of 50 expects about one golden apple per hour.
        /// </summary>
        public float chancePerHour = 0.02f;
        public int ticksPerCheck = 2500;

        public CompProperties_StarryTransform()
        {
            compClass = typeof(CompStarryTransform);
        }
    }

    public class CompStarryTransform : ThingComp
    {
        private const int DefaultTicksPerCheck = 2500;
        private const int RareTickInterval = 250;

        /// <summary>
        /// Countdown in ticks to the next check. It drops by 250 on each rare tick.
        /// </summary>
        private int ticksToCheck = DefaultTicksPerCheck;

        private CompProperties_StarryTransform Props => (CompProperties_StarryTransform)props;

        /// <summary>
        /// The interval is clamped to at least one rare tick, so a value of 100 acts as 250.
        /// </summary>
        private int TicksPerCheck => Props.ticksPerCheck < RareTickInterval ? RareTickInterval : Props.ticksPerCheck;

        public override void PostSpawnSetup(bool respawningAfterLoad)
        {
            base.PostSpawnSetup(respawningAfterLoad);
            if (!respawningAfterLoad)
            {
                // A random starting countdown spreads the checks of new stacks over the interval.
                // After a load, the saved countdown is kept instead.
                ticksToCheck = Rand.RangeInclusive(RareTickInterval, TicksPerCheck);
            }
        }

        public override void CompTickRare()
        {
            base.CompTickRare();

            // Adding the interval back instead of resetting keeps any overshoot. For example, a
            // countdown of 100 goes to -150, then to 2350 with the default interval.
            ticksToCheck -= RareTickInterval;
            if (ticksToCheck > 0)
            {
                return;
            }

            ticksToCheck += TicksPerCheck;
            TryTransformInSpace();
        }

        public override void PostExposeData()
        {
            base.PostExposeData();
            Scribe_Values.Look(ref ticksToCheck, "ticksToStarryCheck", DefaultTicksPerCheck);
            // A countdown that loads as zero or less is set to 250, so the next rare tick triggers
            // a check.
            if (Scribe.mode == LoadSaveMode.PostLoadInit && ticksToCheck <= 0)
            {
                ticksToCheck = RareTickInterval;
            }
        }

        private void TryTransformInSpace()
        {
            if (parent == null || !parent.Spawned || parent.stackCount <= 0)
            {
                return;
            }

            Map map = parent.Map;
            if (!IsOdysseyGravshipInSpace(map))
            {
                return;
            }

            ThingDef resultDef = SgaThingDefs.StarryGoldenApple;
            if (resultDef == null)
            {
                return;
            }

            // Each item is rolled on its own, so a stack of 10 at 0.02 may give anywhere from 0 to
            // 10 golden apples.
            int transformCount = GetTransformCount(parent.stackCount, Props.chancePerHour);
            if (transformCount <= 0)
            {
                return;
            }

            IntVec3 position = parent.Position;
            // The original stack is shrunk in place and destroyed only when every item has
            // transformed. Its position was saved first, because a destroyed stack has no
            // position.
            parent.stackCount -= transformCount;
            if (parent.stackCount <= 0)
            {
                parent.Destroy(DestroyMode.Vanish);
            }

            PlaceTransformedApples(resultDef, transformCount, position, map);
        }

        private static int GetTransformCount(int stackCount, float chancePerHour)
        {
            bool canTransform = chancePerHour > 0f && stackCount > 0;
            if (!canTransform)
            {
                return 0;
            }

            // A chance of 1 or more transforms the whole stack without rolling.
            if (chancePerHour >= 1f)
            {
                return stackCount;
            }

            int transformCount = 0;
            for (int i = 0; i < stackCount; i++)
            {
                if (Rand.Chance(chancePerHour))
                {
                    transformCount++;
                }
            }

            return transformCount;
        }

        private static void PlaceTransformedApples(ThingDef targetDef, int count, IntVec3 position, Map map)
        {
            int remaining = count;
            // Splits the output by the golden apple stack limit, the same way rotting output is
            // split.
            int stackLimit = targetDef.stackLimit > 0 ? targetDef.stackLimit : remaining;
            while (remaining > 0)
            {
                Thing thing = ThingMaker.MakeThing(targetDef);
                thing.stackCount = remaining > stackLimit ? stackLimit : remaining;
                remaining -= thing.stackCount;
                GenPlace.TryPlaceThing(thing, position, map, ThingPlaceMode.Near);
            }
        }

        /// <summary>
        /// True only when the map's biome defName is one of the two space names and at least one
        /// grav engine is listed on the map. A missing grav engine def gives false.
        /// </summary>
        private static bool IsOdysseyGravshipInSpace(Map map)
        {
            if (map == null || map.Biome == null)
            {
                return false;
            }

            string biome = map.Biome.defName;
            if (biome != "Space" && biome != "Orbit")
            {
                return false;
            }

            ThingDef gravEngineDef = SgaThingDefs.GravEngine;
            return gravEngineDef != null && map.listerThings != null && map.listerThings.ThingsOfDef(gravEngineDef).Count > 0;
        }
    }
}
