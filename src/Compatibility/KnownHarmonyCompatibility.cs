/*
 * Decides who owns a game method that other Harmony patchers also touch. ShouldDelegateProactively
 * hands fixed type/method pairs to an installed provider before anything is patched, driven by the
 * ModCompatibility install flags. RequiresExactOwnerProtection flags owner lists that contain a
 * sibling or known provider. Evaluate turns a method's actual foreign owner list into None,
 * Coexist, Delegate or Conflict. All target matching goes through Is, which compares the declaring
 * type's simple name and the method name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace RalsaLia.Compatibility;

// Harmony ownership policy for methods shared with known providers.
internal static class KnownHarmonyCompatibility
{
    // Targets that are handed to an installed provider before any patch is applied.
    internal static bool ShouldDelegateProactively(MethodBase target, out string reason)
    {
        // Rules are tried top to bottom and the first match supplies the reason, so when two
        // terrain providers are both installed, the first rule's message is the one reported; a
        // null target never delegates.
        reason = null;
        if (target == null) return false;

        if (ModCompatibility.FarLandsInstalled &&
            (Is(target, "Heightmap", "RebuildRenderMesh") || Is(target, "Heightmap", "OnEnable") || Is(target, "Heightmap", "OnDestroy")))
        {
            reason = "terrain render mesh delegated to optional FarLands";
            return true;
        }

        if (ModCompatibility.ValheimTuneInstalled &&
            (Is(target, "Heightmap", "RebuildRenderMesh") || Is(target, "Heightmap", "OnEnable") || Is(target, "Heightmap", "OnDestroy")))
        {
            reason = "delegated dedicated render-mesh skip to optional ValheimTune";
            return true;
        }
        // Only RebuildRenderMesh is delegated here, not OnEnable or OnDestroy; when both providers
        // are installed, the reason names the one whose flag is checked first in the conditional.
        if ((ModCompatibility.ValheimEnhancedEditionInstalled || ModCompatibility.ValheimPerformanceOverhaulInstalled) && Is(target, "Heightmap", "RebuildRenderMesh"))
        {
            reason = ModCompatibility.ValheimEnhancedEditionInstalled
                ? "terrain render mesh delegated to optional ValheimEnhancedEdition"
                : "terrain render mesh delegated to optional ValheimPerformanceOverhaul";
            return true;
        }
        if (ModCompatibility.ValheimPerformanceOverhaulInstalled &&
            (Is(target, "LightFlicker", "CustomUpdate") ||
             Is(target, "LightLod", "OnEnable") || Is(target, "LightLod", "OnDisable") || Is(target, "LightLod", "OnDestroy") ||
             Is(target, "SmokeRenderer", "LateUpdate") || Is(target, "SmokeRenderer", "AddSmokeToChunk") || Is(target, "SmokeRenderer", "TransferSmokeBetweenChunks")))
        {
            reason = "VPO owns the optional overlapping light/smoke presentation pipeline";
            return true;
        }

        if (ModCompatibility.AbsoluteOverhaulInstalled &&
            (Is(target, "CraftingStation", "UpdateKnownStationsInRange") ||
             Is(target, "CraftingStation", "HaveBuildStationInRange") ||
             Is(target, "CraftingStation", "FindClosestStationInRange") ||
             Is(target, "CraftingStation", "FindStationsInRange") ||
             Is(target, "CraftingStation", "CustomUpdate") ||
             Is(target, "CraftingStation", "PokeInUse") ||
             Is(target, "CraftingStation", "GetExtensions") ||
             Is(target, "StationExtension", "OtherExtensionInRange")))
        {
            reason = "BAO linked crafting-station coverage owns these query semantics";
            return true;
        }

        if ((ModCompatibility.CharacterCustomizationInstalled || ModCompatibility.AbsoluteOverhaulInstalled) &&
            (Is(target, "VisEquipment", "UpdateVisuals") ||
             Is(target, "VisEquipment", "UpdateEquipmentVisuals") ||
             Is(target, "VisEquipment", "UpdateColors")))
        {
            reason = "BAO/CharacterCustomization character visual refresh dependencies take priority";
            return true;
        }

        // AutoStackItems is the one ItemDrop method CompatibilityPolicy leaves unprotected, so
        // these two rules decide whether it is delegated.
        if ((ModCompatibility.AbsoluteOverhaulInstalled || ModCompatibility.MonsterMayhemInstalled) &&
            Is(target, "ItemDrop", "AutoStackItems"))
        {
            reason = "vanilla ownership/loot transaction preserved with BAO or MonsterMayhem";
            return true;
        }
        if (ModCompatibility.ValheimPerformanceFixesInstalled &&
            Is(target, "ItemDrop", "AutoStackItems"))
        {
            reason = "vanilla item stacking retained with ValheimPerformanceFixes early auto-stack";
            return true;
        }

        if (ModCompatibility.AudioPatchInstalled && Is(target, "ZSFX", "CustomUpdate"))
        {
            reason = "delegated ZSFX.CustomUpdate to optional AudioPatch provider";
            return true;
        }
        return false;
    }

    // True when any owner is a sibling mod or a known provider.
    internal static bool RequiresExactOwnerProtection(IList<string> owners)
    {
        // A null list is false, and an empty list falls through the loop to false. A single
        // matching owner is enough, compared case-insensitively; the sibling-prefix check also
        // covers the listed GUIDs that begin with that prefix.
        if (owners == null) return false;

        for (int i = 0; i < owners.Count; i++)
        {
            string o = owners[i];
            if (ModCompatibility.IsBrivovelHarmonyOwner(o) ||
                string.Equals(o, ModCompatibility.ValheimCommunityPatchGuid, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(o, ModCompatibility.FarLandsGuid, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(o, ModCompatibility.ValheimEnhancedEditionGuid, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(o, ModCompatibility.ValheimPerformanceOverhaulGuid, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(o, ModCompatibility.ValheimTuneGuid, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(o, ModCompatibility.ValheimPerformanceFixesGuid, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(o, ModCompatibility.AudioPatchGuid, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    // Unknown foreign owners yield a conflict; known providers are delegated to.
    internal static ForeignPatchDisposition Evaluate(MethodBase target, IList<string> foreignOwners,
        out string reason)
    {
        reason = null;
        // A missing target, a null list or an empty list yields None with a null reason before any
        // owner is examined.
        if (target == null || foreignOwners == null || foreignOwners.Count == 0)
            return ForeignPatchDisposition.None;

        // Each class of owner only records a reason and the decision is made after the loop, so a
        // later owner of the same class overwrites an earlier one's reason and the last one seen
        // is reported.
        bool coexist = false;
        string coexistReason = null, delegateReason = null, conflictReason = null;
        for (int i = 0; i < foreignOwners.Count; i++)
        {
            string owner = foreignOwners[i];
            // Null or empty owner strings are skipped, so a list made only of them ends as None.
            if (string.IsNullOrEmpty(owner))
            {
                continue;
            }

            if (string.Equals(owner, ModCompatibility.ValheimEnhancedEditionGuid, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(owner, ModCompatibility.ValheimPerformanceOverhaulGuid, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(owner, ModCompatibility.FarLandsGuid, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(owner, ModCompatibility.ValheimTuneGuid, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(owner, ModCompatibility.AudioPatchGuid, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(owner, ModCompatibility.ValheimPerformanceFixesGuid, StringComparison.OrdinalIgnoreCase))
            {
                delegateReason = "delegated shared method to optional rendering provider " + owner;
            }
            else if (string.Equals(owner, ModCompatibility.ValheimCommunityPatchGuid, StringComparison.OrdinalIgnoreCase))
            {
                delegateReason = "delegated to ValheimCommunityPatch on shared target " + Describe(target);
            }
            else if (string.Equals(owner, ModCompatibility.CharacterCustomizationGuid, StringComparison.OrdinalIgnoreCase) &&
                Is(target, "VisEquipment", "UpdateColors"))
            {
                // On any VisEquipment method other than UpdateColors, the CharacterCustomization
                // GUID fails this branch, and because it carries the sibling prefix it lands in
                // the sibling branch below instead.
                delegateReason = "delegated to BrivovelCharacterCustomization colour pipeline";
            }
            else if (string.Equals(owner, ModCompatibility.RuneRailsGuid, StringComparison.OrdinalIgnoreCase) &&
                IsRuneRailsStationCompositionTarget(target))
            {
                // Counts as coexisting only on the three station-range queries; on any other
                // target the RuneRails GUID, which has the sibling prefix, falls through to the
                // sibling branch and becomes a Delegate.
                coexist = true; coexistReason = "compatible RuneRails postfix composition";
            }
            else if (string.Equals(owner, ModCompatibility.AbsoluteOverhaulGuid, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(owner, ModCompatibility.MonsterMayhemGuid, StringComparison.OrdinalIgnoreCase))
            {
                delegateReason = "delegated to " + owner + " on shared target " + Describe(target);
            }
            else if (ModCompatibility.IsBrivovelHarmonyOwner(owner))
            {
                delegateReason = "delegated to Brivovel sibling " + owner + " on " + Describe(target);
            }
            else conflictReason = "unaudited foreign Harmony owner " + owner + " on " + Describe(target);
        }

        // Precedence is Conflict, then Delegate, then Coexist, so one unrecognised owner outweighs
        // any number of known ones. Example: on CraftingStation.HaveBuildStationInRange, owners
        // RuneRails GUID plus "x.y" give Conflict with the "x.y" reason, while the RuneRails GUID
        // alone gives Coexist.
        if (conflictReason != null)
        {
            reason = conflictReason;
            return ForeignPatchDisposition.Conflict;
        }
        if (delegateReason != null)
        {
            reason = delegateReason;
            return ForeignPatchDisposition.Delegate;
        }
        if (coexist)
        {
            reason = coexistReason;
            return ForeignPatchDisposition.Coexist;
        }
        return ForeignPatchDisposition.None;
    }

    /// <summary>
    /// Targets on which a RuneRails patch is treated as compatible postfix composition rather than
    /// competing ownership.
    /// </summary>
    private static bool IsRuneRailsStationCompositionTarget(MethodBase target)
    {
        return Is(target, "CraftingStation", "HaveBuildStationInRange") ||
               Is(target, "CraftingStation", "FindStationsInRange") ||
               Is(target, "CraftingStation", "FindClosestStationInRange");
    }
    /// <summary>
    /// Matches on the simple type name and the method name only, exact and case-sensitive, so every
    /// overload, and a same-named type in any namespace, also matches.
    /// </summary>
    private static bool Is(MethodBase target, string typeName, string methodName)
    {
        return target != null && target.DeclaringType != null &&
            target.DeclaringType.Name == typeName && target.Name == methodName;
    }
    private static string Describe(MethodBase method)
    {
        // Builds "Namespace.Type.Method" for reason strings, falling back to the bare method name
        // when there is no declaring type, or to "<null>" when there is no method.
        if (method == null) return "<null>";
        return method.DeclaringType == null ? method.Name :
            method.DeclaringType.FullName + "." + method.Name;
    }
}
