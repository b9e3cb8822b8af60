/*
 * Ground cooking and what it rests on: the Volcano_Segment gate, the emitters found, the cook
 * speed, the cap at level 12, the smoke and resuming progress.
 */
using HeatCooking.Core;
using UnityEngine;
using Xunit;
using static HeatCooking.Tests.World;

namespace HeatCooking.Tests
{
    /// <summary>
    /// Drives the plug-in through World: each test loads it, lays out a level, emitters and food
    /// along the x axis, advances frames of 0.1 s, and then reads cook levels and smoke flags. Each
    /// emitter has a core of 3 and a reach of 6, so the gap between an item's x and an emitter's x
    /// decides whether the item cooks at full speed, cooks more slowly or is out of reach. Progress
    /// toward the next level is never read directly; the tests see it only through the level count,
    /// the smoke flag and how long a change takes.
    /// </summary>
    public class CookingTests
    {
        /// <summary>A CookedAmount entry of the wrong type, as corrupt item data holds.</summary>
        private class CorruptEntry : DataEntry { }

        /// <summary>
        /// Food at 5.5 lies inside the reach of 6, so only the segment's active flag decides
        /// whether it cooks. After the segment is turned off again, 3 s are allowed for the last
        /// state to settle, and then the level must hold for 6 more seconds.
        /// </summary>
        [Fact]
        public void VolcanoGate_CooksOnlyWhileTheSegmentIsActiveAndStopsTheSmokeOnLeaving()
        {
            Load();
            var volcano = Level();
            Emitter(volcano, 0f);
            var food = Food(5.5f);
            volcano.SetActive(false);
            Run(6);
            Assert.Equal(0, Cooked(food));

            volcano.SetActive(true);
            Assert.True(RunUntil(() => Cooked(food) == 1 && Smoking(food)));

            volcano.SetActive(false);
            // The smoke must also be off once the segment is gone, not just the level frozen.
            Run(3);
            int level = Cooked(food);
            Assert.False(Smoking(food));
            Run(6);
            Assert.Equal(level, Cooked(food));
        }

        /// <summary>
        /// Food at 1, 21 and 41 each lies 1 from its own emitter: a Hot one that starts inactive, a
        /// Cold one, and a Hot one added only after 4 s of running, which must still be found.
        /// </summary>
        [Fact]
        public void Emitters_InactiveOnesCookOnceOn_NewOnesAreFound_OtherTypesAndDestroyedOnesDoNot()
        {
            Load();
            var volcano = Level();
            var sleeping = Emitter(volcano, 0f);
            sleeping.gameObject.SetActive(false);
            Emitter(volcano, 20f, CharacterAfflictions.STATUSTYPE.Cold);
            var nearSleeping = Food(1f);
            var nearCold = Food(21f);
            var nearLater = Food(41f);
            Run(4);

            var later = Emitter(volcano, 40f);
            Assert.True(RunUntil(() => Cooked(nearLater) > 0));
            Assert.Equal(0, Cooked(nearSleeping));

            // Turning the sleeping emitter on must let its food start cooking, so an inactive
            // emitter is not dropped for good.
            sleeping.gameObject.SetActive(true);
            Assert.True(RunUntil(() => Cooked(nearSleeping) > 0));

            // After the emitter is destroyed, one second is allowed to settle, and then
            // nearLater's level must hold; the food next to the Cold emitter never cooks at all.
            Object.Destroy(later.gameObject);
            Run(1);
            int level = Cooked(nearLater);
            Run(6);
            Assert.Equal(level, Cooked(nearLater));
            Assert.Equal(0, Cooked(nearCold));
        }

        /// <summary>
        /// Layout: food at 1 in the core; nearlyDone at -1, one level below the cap of 12;
        /// outOfReach at 6.1, just past the reach of 6; notCookable at 2; and corrupt at 0.5, whose
        /// entry is replaced by one of the wrong type.
        /// </summary>
        [Fact]
        public void GroundCooking_RisesALevelAtEachFullProgressWithSmokeUpTo12_OnlyInReach_SkippingCorruptData()
        {
            Load();
            Emitter(Level(), 0f);
            var food = Food(1f);
            var nearlyDone = Food(-1f, cooked: 11);
            var outOfReach = Food(6.1f);
            var notCookable = Food(2f, cookable: false);
            var corrupt = Food(0.5f, cooked: null);
            corrupt.data.data[DataEntryKey.CookedAmount] = new CorruptEntry();

            // Smoke shows while progress builds, before the level leaves 0, and clears once level
            // 1 is reached.
            Assert.True(RunUntil(() => Smoking(food)));
            Assert.Equal(0, Cooked(food));
            Assert.True(RunUntil(() => Cooked(food) == 1));
            Assert.False(Smoking(food));

            // Ten more seconds take nearlyDone to 12 and no further, with no smoke; the corrupt
            // item is passed over without smoking.
            Run(10);
            Assert.Equal(12, Cooked(nearlyDone));
            Assert.False(Smoking(nearlyDone));
            Assert.Equal(0, Cooked(outOfReach));
            Assert.Equal(0, Cooked(notCookable));
            Assert.False(Smoking(corrupt));
        }

        /// <summary>
        /// With multiplier 2 and floor 0.1, the speed is 2 at 2.9 inside the core, 1 at the core
        /// edge at 3, and the floor of 0.1 at 5.9 near the edge of reach. With innerFade 0 there is
        /// no core, so 2.9 gives 2 × (1 − 2.9 / 6) ≈ 1.033.
        /// </summary>
        [Fact]
        public void ComputeCookSpeed_FallsOffToTheEdgeIsFullInTheCoreAndIsScaledAndFloored()
        {
            Load("CookSpeedMultiplier = 2\nMinimumCookSpeed = 0.1");
            var emitter = Emitter(Level(), 0f);
            var cooker = new ItemCooker(new CookingTracker());

            Assert.Equal(2f, cooker.ComputeCookSpeed(new Vector3(2.9f, 0f, 0f), emitter), 3);
            Assert.Equal(1f, cooker.ComputeCookSpeed(new Vector3(3f, 0f, 0f), emitter), 3);
            Assert.Equal(0.1f, cooker.ComputeCookSpeed(new Vector3(5.9f, 0f, 0f), emitter), 3);
            emitter.innerFade = 0f;
            Assert.Equal(2f * (1f - 2.9f / 6f), cooker.ComputeCookSpeed(new Vector3(2.9f, 0f, 0f), emitter), 3);
        }

        /// <summary>
        /// The item is carried out to 30, past reach, until its smoke clears, and is then brought
        /// back. Fresh food at -5.5 is the same distance away but starts from zero, so carried
        /// reaching level 1 while fresh is still at 0 shows the earlier progress was kept.
        /// </summary>
        [Fact]
        public void Resume_AnItemCarriedOutKeepsItsProgressAndCompletesFromItWhenBack()
        {
            Load();
            Emitter(Level(), 0f);
            var carried = Food(5.5f);
            Assert.True(RunUntil(() => Smoking(carried)));

            MoveTo(carried, 30f);
            Run(2);
            Assert.False(Smoking(carried));

            MoveTo(carried, 5.5f);
            var fresh = Food(-5.5f);
            Assert.True(RunUntil(() => Cooked(carried) == 1));
            Assert.Equal(0, Cooked(fresh));
        }
    }
}
