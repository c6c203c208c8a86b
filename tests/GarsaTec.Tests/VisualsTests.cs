using RalsaLia;
using RalsaLia.Core;
using UnityEngine;
using Xunit;

namespace GarsaTec.Tests
{
    /// <summary>Static and character visuals: armor stand, item stand, ward, portal, VisEquipment.</summary>
    public class VisualsTests : PluginHost
    {
        [Fact]
        public void ArmorStandVisualRunsAgainOnANewRevisionOrAtTheSafetyDeadline()
        {
            Start(false, Diagnostics);
            var stand = Spawned<ArmorStand>();
            long skips = RuntimeStats.ArmorStandVisualSkips;
            // The repeated call is skipped. A new ArmorStandItem value forces a run.
            stand.UpdateVisual();
            stand.UpdateVisual();
            Assert.Equal(1, stand.m_visualUpdates);
            Assert.Equal(skips + 1, RuntimeStats.ArmorStandVisualSkips);

            stand.m_nview.GetZDO().Set("ArmorStandItem", 3);
            stand.UpdateVisual();
            Assert.Equal(2, stand.m_visualUpdates);

            // After 601 frames an unchanged stand runs once more, at the safety deadline.
            StandInHost.RunFrames(601);
            stand.UpdateVisual();
            Assert.Equal(3, stand.m_visualUpdates);
        }

        [Fact]
        public void ArmorStandClothIsCheckedAboutTenTimesASecondAndTurnedOffBeyondItsDistance()
        {
            Start(false, Diagnostics, ConservativeOff);
            var stand = Spawned<ArmorStand>();
            var cloth = stand.gameObject.AddComponent<Cloth>();
            stand.m_cloths = new[] { cloth };
            // The stand is placed 100 away so its cloth is beyond range.
            stand.transform.position = new Vector3(100f, 0f, 0f);
            long skips = RuntimeStats.ArmorStandClothSkips;

            StandInHost.RunFrames(60);

            // The game's cloth check never ran. The plug-in turned the cloth off and counted
            // between 48 and 52 skipped frames out of the 60.
            Assert.Equal(0, stand.m_clothChecks);
            Assert.True(stand.m_clothLodded);
            Assert.False(cloth.enabled);
            Assert.InRange(RuntimeStats.ArmorStandClothSkips - skips, 48, 52);
        }

        [Fact]
        public void ItemStandVisualIsSkippedWhileTheRevisionIsUnchanged()
        {
            Start(false, Diagnostics);
            var stand = Spawned<ItemStand>();
            long skips = RuntimeStats.ItemStandVisualSkips;
            stand.UpdateVisual();
            stand.UpdateVisual();
            // Only the call after the item change runs again.
            stand.m_nview.GetZDO().Set("item", "SwordIron");
            stand.UpdateVisual();
            Assert.Equal(2, stand.m_visualUpdates);
            Assert.Equal(skips + 1, RuntimeStats.ItemStandVisualSkips);
        }

        [Fact]
        public void WardStatusIsSkippedWhileEnabledIsUnchangedAndTheFlashStaysAvailable()
        {
            Start(false, Diagnostics);
            var ward = Spawned<PrivateArea>();
            long skips = RuntimeStats.PrivateAreaVisualSkips;
            ward.UpdateStatus();
            // The skipped call sets m_flashAvailable back to true.
            ward.m_flashAvailable = false;
            ward.UpdateStatus();
            Assert.Equal(1, ward.m_statusUpdates);
            Assert.True(ward.m_flashAvailable);
            Assert.Equal(skips + 1, RuntimeStats.PrivateAreaVisualSkips);

            // Enabling the ward changes the gate's input, so the game body runs and turns emission
            // on.
            ward.m_nview.GetZDO().Set(ZDOVars.s_enabled, true);
            ward.UpdateStatus();
            Assert.Equal(2, ward.m_statusUpdates);
            Assert.True(ward.m_emissionOn);
        }

        [Fact]
        public void PortalUpdateIsSkippedAtTheFadeEndpointAndRunsThroughAFade()
        {
            Start(false, Diagnostics);
            var portal = Spawned<TeleportWorld>();
            // At the fade endpoint, only the first of ten frames runs the update.
            StandInHost.RunFrames(10);
            Assert.Equal(1, portal.m_updates);

            // A new target starts a fade. The update runs through the fade and ends at alpha 1,
            // with 61 to 63 runs over 120 frames.
            portal.m_nview.GetZDO().Set(ZDOVars.s_target, "portal-2");
            StandInHost.RunFrames(120);
            Assert.Equal(1f, portal.m_colorAlpha);
            Assert.InRange(portal.m_updates, 61, 63);
        }

        [Fact]
        public void VisEquipmentGatesSkipWhileTheirInputsAreUnchanged()
        {
            Start(false, Diagnostics, ConservativeOff);
            var player = Spawned<VisEquipment>();
            player.m_isPlayer = true;
            var zdo = player.m_nview.GetZDO();
            // For a player the repeated call is skipped. A helmet change reruns both the visuals
            // and the equipment.
            player.UpdateVisuals();
            player.UpdateVisuals();
            Assert.Equal(1, player.m_visualsUpdates);
            zdo.Set(ZDOVars.s_helmetItem, 7);
            player.UpdateVisuals();
            Assert.Equal(2, player.m_visualsUpdates);
            Assert.Equal(2, player.m_equipmentUpdates);

            var npc = new GameObject("npc");
            npc.AddComponent<ZNetView>();
            var character = npc.AddComponent<VisEquipment>();
            // For this NPC the outer UpdateVisuals runs on both calls, while its equipment and
            // color parts are skipped on the second call.
            character.UpdateVisuals();
            character.UpdateVisuals();
            Assert.Equal(2, character.m_visualsUpdates);
            Assert.Equal(1, character.m_equipmentUpdates);
            Assert.Equal(1, character.m_colorUpdates);

            // A changed item quality reruns the equipment part.
            character.m_leftItemQuality = 2;
            character.UpdateEquipmentVisuals();
            Assert.Equal(2, character.m_equipmentUpdates);

            // A left item change does not rerun colors, while a skin color change does.
            character.m_nview.GetZDO().Set(ZDOVars.s_leftItem, 5);
            character.UpdateColors();
            Assert.Equal(1, character.m_colorUpdates);
            character.m_nview.GetZDO().Set(ZDOVars.s_skinColor, new Vector3(0.5f, 0.4f, 0.3f));
            character.UpdateColors();
            Assert.Equal(2, character.m_colorUpdates);
        }

        [Fact]
        public void AGateOffInTheConfigLeavesTheGameMethodAndOnAgainStartsItsCacheOver()
        {
            Start();
            var stand = Spawned<ItemStand>();
            stand.UpdateVisual();
            // With the gate off both calls reach the game body, which makes the count 3.
            Launch.Settings.ItemStandVisualRevision.Value = false;
            StandInHost.RunFrames(1);
            stand.UpdateVisual();
            stand.UpdateVisual();
            Assert.Equal(3, stand.m_visualUpdates);

            // Turning the gate back on starts its cache over. The first call runs and the second
            // is skipped, which makes the count 4.
            Launch.Settings.ItemStandVisualRevision.Value = true;
            StandInHost.RunFrames(1);
            stand.UpdateVisual();
            stand.UpdateVisual();
            Assert.Equal(4, stand.m_visualUpdates);
        }
    }
}
