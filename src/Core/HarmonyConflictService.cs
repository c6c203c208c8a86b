using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace RalsaLia.Core
{
    /// <summary>
    /// Centralised foreign-Harmony-owner introspection helpers.
    ///
    ///   * GetForeignOwners(target) returns owners that are NOT
    ///     "brivovel.beldevio.GarsaTec".
    ///   * TryGetFirstForeignOwner() returns the first such owner.
    ///   * HasOwner(target, owner) checks for a specific owner.
    /// </summary>
    internal static class HarmonyConflictService
    {
        /// <summary>
        /// Our own owner ID and empty IDs are skipped, and duplicates are dropped while keeping
        /// first-seen order. The result is empty, never null, when the target is null or unpatched.
        /// </summary>
        internal static List<string> GetForeignOwners(MethodBase target)
        {
            var owners = new List<string>();
            var info = GetPatchInfo(target);
            if (info == null || info.Owners == null)
            {
                return owners;
            }

            foreach (var owner in info.Owners)
            {
                if (string.IsNullOrEmpty(owner)
                    || owner == Launch.PluginGuid)
                {
                    continue;
                }

                if (!owners.Contains(owner))
                {
                    owners.Add(owner);
                }
            }

            return owners;
        }

        /// <summary>
        /// Returns the first owner by Harmony's owner order; owner is null whenever false is
        /// returned.
        /// </summary>
        internal static bool TryGetFirstForeignOwner(MethodBase target, out string owner)
        {
            var owners = GetForeignOwners(target);
            owner = owners.Count == 0 ? null : owners[0];
            return owners.Count != 0;
        }

        /// <summary>
        /// This is an exact, case-sensitive match, and a null or empty owner never counts as
        /// present.
        /// </summary>
        internal static bool HasOwner(MethodBase target, string owner)
        {
            if (string.IsNullOrEmpty(owner))
            {
                return false;
            }

            var info = GetPatchInfo(target);
            if (info == null || info.Owners == null)
            {
                return false;
            }

            foreach (var o in info.Owners)
            {
                if (o == owner)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Thin wrapper around Harmony.GetPatchInfo. Returns null when the
        /// target is null or Harmony has no patch info for it.
        /// </summary>
        private static HarmonyLib.Patches GetPatchInfo(MethodBase target)
        {
            if (target == null)
            {
                return null;
            }

            return Harmony.GetPatchInfo(target);
        }
    }
}
