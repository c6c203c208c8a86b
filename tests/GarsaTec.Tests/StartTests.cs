/*
 * Checks what a plain client start installs, and that a bad setting value does not stop the start.
 */
using RalsaLia;
using RalsaLia.Core;
using Xunit;

namespace GarsaTec.Tests
{
    public class StartTests : PluginHost
    {
        [Fact]
        public void ClientStartInstallsItsGatesAndLeavesConservativeOnesOut()
        {
            Start();

            Assert.True(Patched(typeof(ItemStand), "UpdateVisual"));
            Assert.False(Patched(typeof(ArmorStand), "Update"));
            // With default settings 21 of 44 patches are active. The first disabled patch is held
            // back by Conservative Mode.
            Assert.StartsWith("patches active=21/44,", Plugin.BuildDiagnosticPatchReport());
            Assert.Contains("first-disabled=[ArmorStand.Update publicized cloth replacement: disabled by Conservative Mode]", Plugin.BuildDiagnosticPatchReport());
            Assert.True(DiagnosticConsole.Registered);
        }

        [Fact]
        public void ANumberTooLargeForItsSettingKeepsTheDefaultAndTheStartGoesOn()
        {
            // The value is too large for an int, so the setting keeps its default of 512 and the
            // start goes on to install its patches.
            Start(false, "[4 Continuous Presentation]\nLightLod Checks Per Frame = 99999999999");

            Assert.Equal(512, Launch.Settings.LightLodChecksPerFrame.Value);
            Assert.True(Patched(typeof(ItemStand), "UpdateVisual"));
        }
    }
}
