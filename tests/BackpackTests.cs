/*
 * Backpack items (CookBackpackItems): the items a BackpackVisuals shows cook at the backpack's
 * position; which position that is, and which items are skipped.
 */
using System.Linq;
using HeatCooking.Core;
using UnityEngine;
using Xunit;
using static HeatCooking.Tests.World;

namespace HeatCooking.Tests
{
    public class BackpackTests
    {
        /// <summary>Visuals at x below the owner's object (none: a root object), showing the items.</summary>
        private static BackpackVisuals Visuals(Component owner, float x, params Item[] items)
        {
            var go = new GameObject("BackpackVisuals");
            go.transform.parent = owner?.transform;
            go.transform.position = new Vector3(x, 0f, 0f);
            var visuals = go.AddComponent<BackpackVisuals>();
            visuals.backpackData = new BackpackData();
            // Slots are filled from 0 in argument order and each item is marked Backpack;
            // backpackData keeps its four empty slots.
            for (byte slot = 0; slot < items.Length; slot++)
            {
                items[slot].itemState = ItemState.Backpack;
                visuals.spawnedVisualItems[slot] = items[slot];
            }
            return visuals;
        }

        private static Backpack BackpackItem(float x)
        {
            var go = new GameObject("Backpack");
            go.transform.position = new Vector3(x, 0f, 0f);
            return go.AddComponent<Backpack>();
        }

        [Fact]
        public void BackpackItems_CookAtTheWearersPositionWithTheFastestEmitterInReach()
        {
            Load("CookBackpackItems = true");
            var volcano = Level();
            Emitter(volcano, 0f);
            Emitter(volcano, 5f).amount = 5f;
            var climber = Climber(2f);
            var apple = Food(50f);
            Visuals(climber, 50f, apple);
            var alongside = Food(2f);

            // The ground food at x 2 sets the pace: when it has two levels, the apple, shown at x
            // 50 but worn by the climber at x 2, must have four, which the test's name puts down
            // to cooking at the wearer's spot with the fastest emitter in reach.
            Assert.True(RunUntil(() => Cooked(alongside) == 2));
            Assert.Equal(4, Cooked(apple));

            MoveTo(climber, 20f);
            // One Run after the move comes before the level is read, and the following Run(4) must
            // add nothing, since at x 20 the wearer is 15 or more from both emitters.
            Run(1);
            int level = Cooked(apple);
            Run(4);
            Assert.Equal(level, Cooked(apple));
        }

        [Fact]
        public void BackpackItems_DoNotCookWithTheSettingOff()
        {
            Load();
            Emitter(Level(), 0f);
            var apple = Food(2f);
            Visuals(Climber(2f), 2f, apple);
            Run(6);
            Assert.Equal(0, Cooked(apple));
        }

        [Fact]
        public void BackpackItems_AreNotCookedAgainWhenAnotherPassCookedThemThisTick()
        {
            Load("CookBackpackItems = true");
            Emitter(Level(), 0f);
            var alongside = Food(2f);
            var onGround = Food(2f);
            Visuals(Climber(2f), 2f, onGround);
            // This item is both shown in the backpack and marked Ground, so two passes can reach
            // it; matching the ground food's level 2 shows it got one step per tick, not two.
            onGround.itemState = ItemState.Ground;

            Assert.True(RunUntil(() => Cooked(alongside) == 2));
            Assert.Equal(2, Cooked(onGround));
        }

        [Fact]
        public void BackpackTargets_TakeTheWearerThenTheHolderThenTheBackpackThenTheVisualsPosition()
        {
            Load("CookBackpackItems = true");
            Visuals(Climber(5f), 50f, Food(0f));
            var heldPack = BackpackItem(2f);
            heldPack.holderCharacter = Climber(1f);
            Visuals(heldPack, 20f, Food(0f));
            Visuals(BackpackItem(3f), 30f, Food(0f));
            Visuals(null, 4f, Food(0f));

            var targets = new ItemCooker(new CookingTracker()).GetBackpackCookTargets();
            // The expected order follows creation: wearer at 5 over visuals at 50, holder at 1
            // over a held backpack at 2, a lone backpack item at 3 over visuals at 30, then the
            // root visuals at their own 4.
            Assert.Equal(new[] { 5f, 1f, 3f, 4f }, targets.Select(target => target.position.x));
        }

        [Fact]
        public void BackpackTargets_SkipItemsThatCannotCookHaveNoCookedEntryOrAreDone()
        {
            Load("CookBackpackItems = true");
            var raw = Food(0f);
            Visuals(Climber(0f), 0f, Food(0f, cookable: false), Food(0f, cooked: null), Food(0f, cooked: 12), raw);

            // The uncookable item, the one without a cooked entry and the one at level 12 are all
            // skipped, leaving only raw.
            var target = Assert.Single(new ItemCooker(new CookingTracker()).GetBackpackCookTargets());
            Assert.Same(raw, target.item);
        }
    }
}
