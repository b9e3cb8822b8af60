/*
 * Held items (CookHeldItems): equipped through CharacterItems.EquipSlotRpc, recorded by the patch
 * on the master client, cooked at the holder's position; and the tracker's rules.
 */
using System.Linq;
using HeatCooking.Core;
using Photon.Pun;
using UnityEngine;
using Xunit;
using static HeatCooking.Tests.World;

namespace HeatCooking.Tests
{
    /// <summary>
    /// Checks that an equipped item cooks where its holder stands, and checks the tracker's
    /// bookkeeping. Equipping goes through CharacterItems.EquipSlotRpc, and the tests expect
    /// HeldItemTracker to record the item only when this client is master. GetHeldItem and
    /// GetAllHeldItems then drop entries whose item has left the hand or been destroyed, while
    /// SetHeldItem with null leaves a still-held item in place.
    /// </summary>
    public class HeldItemTests
    {
        /// <summary>
        /// The sausage lies at 50, far from every emitter, so it can cook only through the climber
        /// at 2, and it must reach level 2 together with alongside, a ground item at the same spot.
        /// The emitter at 5 has ten times the amount, but the climber is nearer the one at 0.
        /// </summary>
        [Fact]
        public void HeldItem_CooksAtTheNearestEmitterWhileItsHolderIsInReach_UntilPutAway()
        {
            Load("CookHeldItems = true");
            var volcano = Level();
            Emitter(volcano, 0f);
            Emitter(volcano, 5f).amount = 5f;
            var climber = Climber(2f);
            var sausage = Food(50f);
            var alongside = Food(2f);
            climber.GetComponent<CharacterItems>().EquipSlotRpc(0, sausage.photonView.ViewID);

            Assert.True(RunUntil(() => Cooked(alongside) == 2));
            Assert.Equal(2, Cooked(sausage));

            // Once the climber is out of reach, the level may still change within one second, and
            // after that it must hold with the smoke off.
            MoveTo(climber, 20f);
            Run(1);
            int level = Cooked(sausage);
            Run(4);
            Assert.Equal(level, Cooked(sausage));
            Assert.False(Smoking(sausage));

            // Equipping bread in another slot is expected to destroy the sausage object, which
            // Unity's overloaded == reports as equal to null, and the tracker must then hold the
            // bread.
            var bread = Food(50f);
            climber.GetComponent<CharacterItems>().EquipSlotRpc(1, bread.photonView.ViewID);
            Assert.True(sausage == null);
            Assert.Same(bread, HeldItemTracker.GetHeldItem(climber));
        }

        /// <summary>
        /// The level loads while this client is not master, so the first equip is not recorded, and
        /// after switching to master the same equip is. No cooking follows, because CookHeldItems
        /// is left unset and a manager does not start on a client that was not master when the
        /// level loaded.
        /// </summary>
        [Fact]
        public void HeldItem_IsNotRecordedOffTheMasterAndDoesNotCookWithTheSettingOff()
        {
            Load();
            Emitter(Level(master: false), 0f);
            var climber = Climber(2f);
            var sausage = Food(50f);
            climber.GetComponent<CharacterItems>().EquipSlotRpc(0, sausage.photonView.ViewID);
            Assert.Null(HeldItemTracker.GetHeldItem(climber));

            PhotonNetwork.IsMasterClient = true;
            climber.GetComponent<CharacterItems>().EquipSlotRpc(0, sausage.photonView.ViewID);
            Assert.Same(sausage, HeldItemTracker.GetHeldItem(climber));
            Run(6);
            Assert.Equal(0, Cooked(sausage));
        }

        /// <summary>
        /// A null report to SetHeldItem must not erase an item the climber still has equipped.
        /// </summary>
        [Fact]
        public void Tracker_AnEmptyHandsReportKeepsTheItemTheCharacterStillHolds()
        {
            Load();
            var climber = Climber(0f);
            var sausage = Food(0f);
            climber.GetComponent<CharacterItems>().EquipSlotRpc(0, sausage.photonView.ViewID);

            HeldItemTracker.SetHeldItem(climber, null);
            Assert.Contains(HeldItemTracker.GetAllHeldItems(), pair => pair.Key == climber && pair.Value == sausage);
        }

        /// <summary>
        /// The tracker checks its cached item on every read, so an item whose state is Ground or
        /// whose object is destroyed is no longer returned, even right after SetHeldItem stored it.
        /// </summary>
        [Fact]
        public void Tracker_ACachedItemThatWasDroppedOrDestroyedIsNoLongerReturned()
        {
            Load();
            var climber = Climber(0f);
            var items = climber.GetComponent<CharacterItems>();
            var sausage = Food(0f);
            items.EquipSlotRpc(0, sausage.photonView.ViewID);
            HeldItemTracker.SetHeldItem(climber, sausage);
            sausage.itemState = ItemState.Ground;
            Assert.Null(HeldItemTracker.GetHeldItem(climber));
            Assert.DoesNotContain(HeldItemTracker.GetAllHeldItems(), pair => pair.Key == climber);

            var bread = Food(0f);
            items.EquipSlotRpc(1, bread.photonView.ViewID);
            HeldItemTracker.SetHeldItem(climber, bread);
            Object.Destroy(bread.gameObject);
            Assert.Null(HeldItemTracker.GetHeldItem(climber));
        }
    }
}
