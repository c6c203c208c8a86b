using RalsaLia;
using RalsaLia.Core;
using UnityEngine;
using Xunit;

namespace GarsaTec.Tests
{
    /// <summary>Production visuals: smelter, fireplace, cooking station, idle crafting stations.</summary>
    public class ProductionTests : PluginHost
    {
        [Fact]
        public void SmelterStateIsSkippedWhileItsVisualSignatureIsUnchanged()
        {
            Start(false, Diagnostics);
            var smelter = Spawned<Smelter>();
            var zdo = smelter.m_nview.GetZDO();
            long skips = RuntimeStats.SmelterStateSkips;
            // The first call runs the game body. The second finds the same visual signature and is
            // skipped, which leaves one update.
            smelter.UpdateState();
            smelter.UpdateState();
            Assert.Equal(1, smelter.m_stateUpdates);

            zdo.Set(ZDOVars.s_fuel, 3f);
            smelter.UpdateState();
            Assert.Equal(2, smelter.m_stateUpdates);
            // Going from 3 to 2 fuel leaves the signature unchanged, so the count stays at 2.
            zdo.Set(ZDOVars.s_fuel, 2f);
            smelter.UpdateState();
            Assert.Equal(2, smelter.m_stateUpdates);

            zdo.Set(ZDOVars.s_queued, 1);
            smelter.UpdateState();
            Assert.Equal(3, smelter.m_stateUpdates);
            Assert.True(smelter.m_active);
            // The two skips are the repeated first call and the call after the change of fuel to
            // 2.
            Assert.Equal(skips + 2, RuntimeStats.SmelterStateSkips);
        }

        [Fact]
        public void FireplaceStateIsSkippedWhileItsTierIsUnchangedAndAWetFireAlwaysRuns()
        {
            Start(false, Diagnostics);
            var fire = Spawned<Fireplace>();
            var zdo = fire.m_nview.GetZDO();
            zdo.Set(ZDOVars.s_fuel, 0.9f);
            fire.UpdateState();
            // Fuel of 0.9 and 0.6 land in one tier, so the second call is skipped. Fuel of 0.4
            // falls in another tier, so the call after it runs again.
            zdo.Set(ZDOVars.s_fuel, 0.6f);
            fire.UpdateState();
            Assert.Equal(1, fire.m_stateUpdates);
            zdo.Set(ZDOVars.s_fuel, 0.4f);
            fire.UpdateState();
            Assert.Equal(2, fire.m_stateUpdates);

            // A fire that can turn off and is wet runs without any tier change. The game body then
            // writes state 0 and hides the fire.
            fire.m_canTurnOff = true;
            fire.m_wet = true;
            fire.UpdateState();
            Assert.Equal(3, fire.m_stateUpdates);
            Assert.Equal(0, zdo.GetInt(ZDOVars.s_state, 1));
            Assert.False(fire.m_fireVisible);
        }

        [Fact]
        public void CookingStationVisualIsSkippedWhileSlotsStatusFireAndFuelAreUnchanged()
        {
            Start(false, Diagnostics);
            var station = Spawned<CookingStation>();
            var zdo = station.m_nview.GetZDO();
            long skips = RuntimeStats.CookingStationVisualSkips;
            station.UpdateVisual(true);
            station.UpdateVisual(true);
            Assert.Equal(1, station.m_visualUpdates);
            // Passing false after true counts as a change, because the fire flag is part of what
            // the gate compares.
            station.UpdateVisual(false);
            Assert.Equal(2, station.m_visualUpdates);

            zdo.Set("slot1", "RawMeat");
            station.UpdateVisual(false);
            Assert.Equal(3, station.m_visualUpdates);
            // A key that is neither a slot nor a slot status leaves the visual skipped. Setting
            // slotstatus1 then forces a run.
            zdo.Set("unrelated", 1);
            station.UpdateVisual(false);
            zdo.Set("slotstatus1", 1);
            station.UpdateVisual(false);
            Assert.Equal(4, station.m_visualUpdates);
            // The two skips are the repeated UpdateVisual(true) and the call after the unrelated
            // key.
            Assert.Equal(skips + 2, RuntimeStats.CookingStationVisualSkips);
        }

        [Fact]
        public void AnIdleCraftingStationSleepsUntilUsedAndIsWokenWhenTheToggleGoesOffOrThePluginUnloads()
        {
            Start(false, Diagnostics, ConservativeOff);
            var station = Spawned<CraftingStation>();
            station.m_inUseObject = new GameObject("in use");
            long dormant = RuntimeStats.CraftingStationDormantFrames;

            // A station's sleep shows as leaving CraftingStation.Instances. With a first argument
            // of 1 the station stays listed. With 1.5 it sleeps and adds one dormant frame.
            station.CustomUpdate(1f, 0f);
            Assert.Contains(station, CraftingStation.Instances);
            station.CustomUpdate(1.5f, 0f);
            Assert.DoesNotContain(station, CraftingStation.Instances);
            Assert.Equal(dormant + 1, RuntimeStats.CraftingStationDormantFrames);

            // A sleeping station is put back in the list by each of these: PokeInUse,
            // GetExtensions, the toggle going off, and destruction of the plug-in's GameObject.
            station.PokeInUse();
            Assert.Contains(station, CraftingStation.Instances);
            // Even with a use timer of 5, an update with 2 lets the station sleep again.
            station.m_useTimer = 5f;
            station.CustomUpdate(2f, 0f);
            Assert.DoesNotContain(station, CraftingStation.Instances);
            station.GetExtensions();
            Assert.Contains(station, CraftingStation.Instances);

            station.CustomUpdate(2f, 0f);
            Launch.Settings.CraftingStationIdleDormancy.Value = false;
            // One frame lets the plug-in react to the changed setting before the list is checked.
            StandInHost.RunFrames(1);
            Assert.Contains(station, CraftingStation.Instances);

            Launch.Settings.CraftingStationIdleDormancy.Value = true;
            StandInHost.RunFrames(1);
            station.CustomUpdate(2f, 0f);
            Assert.DoesNotContain(station, CraftingStation.Instances);
            // Destroying the plug-in's GameObject wakes the sleeping station, so it is listed
            // again.
            Object.Destroy(Plugin.gameObject);
            Assert.Contains(station, CraftingStation.Instances);
        }
    }
}
