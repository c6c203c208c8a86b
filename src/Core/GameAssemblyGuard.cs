using System;
using System.Reflection;
using BepInEx.Logging;

namespace RalsaLia.Core
{
    /// <summary>
    /// MVID guard — compares the game assembly MVID
    /// with the build the mod was made for.
    /// </summary>
    internal static class GameAssemblyGuard
    {
        /// <summary>
        /// Expected identity of the game build the mod was written against; any rebuild of the
        /// assembly changes its MVID, so a mismatch means the game changed.
        /// </summary>
        internal static readonly Guid ExpectedValheimMvid = new Guid("DB11C804-EBEF-403D-8E77-AC219F14BF46");

        private static readonly Guid currentValheimMvid = ResolveCurrentMvid();

        internal static Guid CurrentValheimMvid => currentValheimMvid;
        internal static bool IsExpectedBuild => currentValheimMvid == ExpectedValheimMvid;

        private static Guid ResolveCurrentMvid()
        {
            try
            {
                return typeof(ZNet).Assembly.ManifestModule.ModuleVersionId;
            }
            catch
            {
                // Any failure resolving the assembly yields Guid.Empty, which never equals the
                // expected value, so IsExpectedBuild reports false.
                return Guid.Empty;
            }
        }
    }
}
