using System.Reflection;
using HarmonyLib;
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

            var owners = Harmony.GetPatchInfo(AccessTools.Method(typeof(ItemStand), "UpdateVisual")).Owners;
            Assert.Contains(Launch.PluginGuid, owners);
            Assert.Null(Harmony.GetPatchInfo(AccessTools.Method(typeof(ArmorStand), "Update")));
            Assert.StartsWith("patches active=21/44,", Plugin.BuildDiagnosticPatchReport());
            Assert.Contains("first-disabled=[ArmorStand.Update publicized cloth replacement: disabled by Conservative Mode]", Plugin.BuildDiagnosticPatchReport());
            Assert.True(DiagnosticConsole.Registered);
        }
    }
}
