/*
 * Recognises add-ons by a case-insensitive owner prefix and reports which known plugins are
 * present in the BepInEx plugin table. Most installed-checks are a single key lookup of a fixed
 * GUID, while CharacterCustomizationInstalled can fall back to scanning every key.
 * HasBrivovelHarmonyOwner and BuildBrivovelInventory both rely on IsBrivovelHarmonyOwner, the
 * first for a caller's list of owner strings and the second for every loaded plugin GUID.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Bootstrap;

namespace RalsaLia.Compatibility;

/// <summary>
/// Identifies Brivovel add-ons by GUID prefix and answers installed-checks against the BepInEx
/// plugin table, which is read on every call.
/// </summary>
internal static class ModCompatibility
{
    /// <summary>
    /// These constants are looked up as keys in the plugin table, unlike the owner test, which only
    /// checks how a string begins and ignores case.
    /// </summary>
    internal const string BetterBuildGuid = "brivovel.beldevio.BrivovelBetterBuild";
    internal const string FiresGhettoNetworkingGuid = "com.sampleauthor.SampleAuthorsGhettoNetworkMod";
    internal const string ValheimCommunityPatchGuid = "communityauthor.ValheimCommunityPatch";
    internal const string RuneRailsGuid = "brivovel.beldevio.BrivovelRuneRails";
    internal const string CharacterCustomizationGuid = "brivovel.beldevio.BrivovelCharacterCustomization";
    internal const string AbsoluteOverhaulGuid = "brivovel.beldevio.BrivovelAbsoluteOverhaul";
    internal const string MonsterMayhemGuid = "brivovel.beldevio.BrivovelMonsterMayhem";

    internal static bool IsBrivovelHarmonyOwner(string owner)
    {
        // A null or empty owner never counts as Brivovel.
        if (string.IsNullOrEmpty(owner))
        {
            return false;
        }

        // Matching ignores case, so any owner beginning with "brivovel" matches, including the
        // dotted and underscored forms.
        return owner.StartsWith("brivovel.", StringComparison.OrdinalIgnoreCase)
            || owner.StartsWith("brivovel_", StringComparison.OrdinalIgnoreCase)
            || owner.StartsWith("Brivovel", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool HasBrivovelHarmonyOwner(IList<string> owners)
    {
        // A null list counts as having no owners; null or empty entries inside it are rejected by
        // the owner test instead of throwing.
        if (owners == null)
        {
            return false;
        }

        for (int i = 0; i < owners.Count; i++)
        {
            // Returns at the first matching owner, so the rest of the list is not examined.
            if (IsBrivovelHarmonyOwner(owners[i]))
            {
                return true;
            }
        }

        return false;
    }

    internal static string BuildBrivovelInventory()
    {
        List<string> installed = new List<string>();
        foreach (string guid in Chainloader.PluginInfos.Keys)
        {
            if (IsBrivovelHarmonyOwner(guid))
            {
                installed.Add(guid);
            }
        }

        // Sorting ignores case, so the GUIDs come out in a fixed order no matter how the plugin
        // table enumerates its keys.
        installed.Sort(StringComparer.OrdinalIgnoreCase);
        StringBuilder builder = new StringBuilder();
        // Two matches give "installed=2 [brivovel.a, brivovel.b]"; none gives just "installed=0"
        // with no brackets.
        builder.Append("installed=").Append(installed.Count);
        for (int i = 0; i < installed.Count; i++)
        {
            builder.Append(i == 0 ? " [" : ", ").Append(installed[i]);
        }

        if (installed.Count > 0)
        {
            builder.Append(']');
        }

        return builder.ToString();
    }

    internal static bool BetterBuildInstalled => Chainloader.PluginInfos.ContainsKey(BetterBuildGuid);

    internal static bool ValheimCommunityPatchInstalled => Chainloader.PluginInfos.ContainsKey(ValheimCommunityPatchGuid);

    internal static bool RuneRailsInstalled => Chainloader.PluginInfos.ContainsKey(RuneRailsGuid);

    internal static bool CharacterCustomizationInstalled
    {
        get
        {
            // The exact GUID is tried first as a single key lookup; the linear scan below runs
            // only when it is absent.
            if (Chainloader.PluginInfos.ContainsKey(CharacterCustomizationGuid))
            {
                return true;
            }

            // Fallback: a Brivovel plugin whose GUID contains "RaceCustomization" in any case also
            // counts.
            foreach (string guid in Chainloader.PluginInfos.Keys)
            {
                // Both tests must pass: a GUID such as "brivovel.x.RaceCustomization" matches,
                // while one containing RaceCustomization without the prefix does not.
                if (IsBrivovelHarmonyOwner(guid) && guid.IndexOf("RaceCustomization", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }
    }

    internal static bool AbsoluteOverhaulInstalled => Chainloader.PluginInfos.ContainsKey(AbsoluteOverhaulGuid);

    internal static bool MonsterMayhemInstalled => Chainloader.PluginInfos.ContainsKey(MonsterMayhemGuid);

    internal static bool FiresGhettoNetworkingInstalled => Chainloader.PluginInfos.ContainsKey(FiresGhettoNetworkingGuid);
}
