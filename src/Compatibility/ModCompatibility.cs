/*
 * Detects other installed mods by reading BepInEx's Chainloader.PluginInfos, which is keyed by
 * plugin GUID. ModCompatibility holds the GUID constants and one install flag per provider; each
 * flag is recomputed on every read, and the Harmony ownership rules consult them.
 * ExternalVisualModCatalog sorts plugins into categories by GUID or display-name fragments. It
 * caches two provider flags behind a plugin-count and 10-second check, and it formats a sorted
 * text report.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Bootstrap;
using RalsaLia.Services;
using UnityEngine;

namespace RalsaLia.Compatibility;

// Runtime-only compatibility report. No third-party type is referenced, no
// Harmony patch is registered and no mod setting/gameplay state is modified.
internal static class ModCompatibility
{
    internal const string BetterBuildGuid = "brivovel.beldevio.BrivovelBetterBuild";
    internal const string FarLandsGuid = "ru.ashgrove.farlands";
    internal const string FiresGhettoNetworkingGuid = "com.Cindermoor.FiresGhettoNetworkMod";
    internal const string ValheimCommunityPatchGuid = "Lanternwright.ValheimCommunityPatch";
    internal const string RuneRailsGuid = "brivovel.beldevio.BrivovelRuneRails";
    internal const string CharacterCustomizationGuid = "brivovel.beldevio.BrivovelCharacterCustomization";
    internal const string AbsoluteOverhaulGuid = "brivovel.beldevio.BrivovelAbsoluteOverhaul";
    internal const string MonsterMayhemGuid = "brivovel.beldevio.BrivovelMonsterMayhem";
    internal const string ValheimPerformanceFixesGuid = "vpf.ValheimPerformanceFixes";
    internal const string AudioPatchGuid = "hearthlow.AudioPatch";
    internal const string ValheimEnhancedEditionGuid = "com.tidewell.valheimenhancededition";
    internal const string ValheimPerformanceOverhaulGuid = "com.Brambleholt.ValheimPerformanceOverhaul_WATER";
    internal const string ValheimTuneGuid = "quillmere.valheimtune";

    /// <summary>
    /// True for any non-empty owner that starts with this prefix in any letter case, so
    /// "BRIVOVEL_x" and "brivovel.y" both pass; null or empty is false.
    /// </summary>
    internal static bool IsBrivovelHarmonyOwner(string owner)
    {
        return !string.IsNullOrEmpty(owner) &&
            (owner.StartsWith("brivovel.", StringComparison.OrdinalIgnoreCase) ||
             owner.StartsWith("brivovel_", StringComparison.OrdinalIgnoreCase) ||
             owner.StartsWith("Brivovel", StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// A null list is false; the loop stops at the first owner that passes IsBrivovelHarmonyOwner.
    /// </summary>
    internal static bool HasBrivovelHarmonyOwner(IList<string> owners)
    {
        if (owners == null) return false;
        for (int i = 0; i < owners.Count; i++)
            if (IsBrivovelHarmonyOwner(owners[i])) return true;
        return false;
    }
    /// <summary>
    /// Lists the installed plugins whose GUID has the sibling prefix, sorted case-insensitively.
    /// Example: GUIDs "brivovel.z" and "Brivovel.a" give "installed=2 [Brivovel.a, brivovel.z]";
    /// with no matches the result is "installed=0" with no brackets.
    /// </summary>
    internal static string BuildBrivovelInventory()
    {
        var matches = new List<string>();
        foreach (string guid in Chainloader.PluginInfos.Keys)
            if (IsBrivovelHarmonyOwner(guid)) matches.Add(guid);
        matches.Sort(StringComparer.OrdinalIgnoreCase);
        var builder = new StringBuilder("installed=").Append(matches.Count);
        for (int i = 0; i < matches.Count; i++)
            builder.Append(i == 0 ? " [" : ", ").Append(matches[i]);
        if (matches.Count != 0) builder.Append(']');
        return builder.ToString();
    }

    /// <summary>
    /// Each flag is a fresh dictionary lookup on every read, not cached, so it reflects the plugin
    /// set at the moment of the call.
    /// </summary>
    internal static bool FarLandsInstalled { get { return Chainloader.PluginInfos.ContainsKey(FarLandsGuid); } }
    internal static bool BetterBuildInstalled { get { return Chainloader.PluginInfos.ContainsKey(BetterBuildGuid); } }
    internal static bool ValheimCommunityPatchInstalled { get { return Chainloader.PluginInfos.ContainsKey(ValheimCommunityPatchGuid); } }
    internal static bool RuneRailsInstalled { get { return Chainloader.PluginInfos.ContainsKey(RuneRailsGuid); } }
    internal static bool CharacterCustomizationInstalled
    {
        get
        {
            // Also counts as installed when any sibling-prefixed GUID contains "RaceCustomization"
            // in any case, so this flag can be true while the exact CharacterCustomizationGuid is
            // absent; exact-GUID comparisons elsewhere will then not match it.
            if (Chainloader.PluginInfos.ContainsKey(CharacterCustomizationGuid)) return true;
            foreach (string guid in Chainloader.PluginInfos.Keys)
                if (IsBrivovelHarmonyOwner(guid) &&
                    guid.IndexOf("RaceCustomization", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            return false;
        }
    }
    internal static bool AbsoluteOverhaulInstalled { get { return Chainloader.PluginInfos.ContainsKey(AbsoluteOverhaulGuid); } }
    internal static bool MonsterMayhemInstalled { get { return Chainloader.PluginInfos.ContainsKey(MonsterMayhemGuid); } }
    internal static bool ValheimPerformanceFixesInstalled { get { return Chainloader.PluginInfos.ContainsKey(ValheimPerformanceFixesGuid); } }
    internal static bool ValheimEnhancedEditionInstalled { get { return Chainloader.PluginInfos.ContainsKey(ValheimEnhancedEditionGuid); } }
    internal static bool ValheimPerformanceOverhaulInstalled { get { return Chainloader.PluginInfos.ContainsKey(ValheimPerformanceOverhaulGuid); } }
    internal static bool ValheimTuneInstalled { get { return Chainloader.PluginInfos.ContainsKey(ValheimTuneGuid); } }
    internal static bool AudioPatchInstalled { get { return Chainloader.PluginInfos.ContainsKey(AudioPatchGuid); } }
    internal static bool FiresGhettoNetworkingInstalled { get { return Chainloader.PluginInfos.ContainsKey(FiresGhettoNetworkingGuid); } }
}

/// <summary>
/// Sorts plugins into visual-provider categories and caches whether a competing renderer or a
/// camera owner is present.
/// </summary>
internal static class ExternalVisualModCatalog
{
    /// <summary>
    /// Unscaled time after which the cached flags are rescanned; it starts at 0.
    /// </summary>
    private static float nextRecheck;
    private static bool competingRenderer;
    private static bool cameraOwner;
    /// <summary>
    /// -1 can never equal a real plugin count, so the first read of either flag always scans.
    /// </summary>
    private static int lastPluginCount = -1;

    internal static bool CompetingSharedRendererInstalled
    {
        get
        {
            // Both properties refresh first, so any read may trigger a full scan of the plugin
            // list.
            RefreshProviderFlags();
            return competingRenderer;
        }
    }

    internal static bool CameraOwnerDetected
    {
        get
        {
            RefreshProviderFlags();
            return cameraOwner;
        }
    }

    private static void RefreshProviderFlags()
    {
        float now = Time.unscaledTime;
        int count = Chainloader.PluginInfos.Count;
        // The cached flags are reused only when the plugin count is unchanged and the current time
        // is non-negative and before the deadline. Example: a scan at t=3 sets the deadline to 13;
        // a read at t=8 with the same count reuses the flags, while a read at t=13, or after a
        // plugin is added, rescans.
        if (count == lastPluginCount && now >= 0f && now < nextRecheck) return;
        lastPluginCount = count;
        nextRecheck = now + 10f;
        // Both flags are cleared before the scan so that a provider no longer listed stops
        // counting.
        competingRenderer = false;
        cameraOwner = false;
        foreach (KeyValuePair<string, BepInEx.PluginInfo> entry in Chainloader.PluginInfos)
        {
            string guid = entry.Key;
            // A missing PluginInfo or Metadata becomes an empty name, and Contains rejects empty
            // text, so such plugins can only match by GUID.
            string name = entry.Value != null && entry.Value.Metadata != null ? entry.Value.Metadata.Name : string.Empty;
            if (IsPup(guid, name) || IsFarLands(guid, name) || IsRenderHeim(guid, name) ||
                IsEnhancedEdition(guid, name) || IsPerformanceOverhaul(guid, name)) competingRenderer = true;
            if (IsImmersiveCamera(guid, name) || IsCinematicCamera(guid, name) || IsValheimVisuals(guid, name)) cameraOwner = true;
        }
    }

    internal static string BuildDiagnosticReport()
    {
        // The rented array is sized from the plugin count because there is at most one entry per
        // plugin; only the first matchCount slots are written, sorted and read, and the array is
        // returned in finally even if building the report throws.
        string[] matches = ReusableBufferPool<string>.Rent(Chainloader.PluginInfos.Count);
        int matchCount = 0;
        try
        {
            foreach (KeyValuePair<string, BepInEx.PluginInfo> entry in Chainloader.PluginInfos)
            {
                string guid = entry.Key;
                string name = entry.Value != null && entry.Value.Metadata != null ? entry.Value.Metadata.Name : string.Empty;
                // The chain stops at the first category that matches, so a plugin that fits
                // several checks gets only the earliest one; for example, a GUID matching FarLands
                // is never reported as a grass optimizer.
                string category =
                    IsFarLands(guid, name) ? "distant-terrain-buildings-and-grass" :
                    IsPup(guid, name) ? "static-building-clusters" :
                    IsRenderHeim(guid, name) ? "distant-terrain-renderer" :
                    IsEnhancedEdition(guid, name) ? "world-geometry-batching-and-terrain-cache" :
                    IsPerformanceOverhaul(guid, name) ? "world-render-batching-and-light-culling" :
                    IsSteadyFrame(guid, name) ? "world-grass-optimizer" :
                    IsValheimVisuals(guid, name) ? "visual-postfx-owner" :
                    IsCinematicCamera(guid, name) ? "camera-postfx-owner" :
                    IsImmersiveCamera(guid, name) ? "camera-owner" :
                    IsShadowFix(guid, name) ? "shader-fix-provider" : null;
                if (category == null) continue;
                matches[matchCount++] = category + " | guid=" + guid + " | display=" + name;
            }

            // Each line starts with its category, so sorting places plugins of one category
            // together.
            Array.Sort(matches, 0, matchCount, StringComparer.OrdinalIgnoreCase);
            StringBuilder builder = new StringBuilder(256);
            for (int i = 0; i < matchCount; i++) builder.AppendLine(matches[i]);
            if (matchCount == 0) builder.AppendLine("No matching external visual providers reported by BepInEx.");
            builder.Append("detectedProviders=").Append(matchCount).AppendLine();
            // Reading these properties can run RefreshProviderFlags, so building the report may
            // also refresh the cached flags.
            builder.Append("cameraMemoBypassed=").Append(CameraOwnerDetected).AppendLine();
            builder.Append("farLandsTerrainCacheDelegated=").Append(ModCompatibility.FarLandsInstalled).AppendLine();
            builder.Append("farLandsGrassAndCameraCullingDelegated=").Append(ModCompatibility.FarLandsInstalled).AppendLine();
            builder.Append("experimentalGpuInstancingBlocked=").Append(CompetingSharedRendererInstalled).AppendLine();
            builder.AppendLine("SteadyFrame and ValheimVisuals are advisory detections, NOT proof of a Harmony conflict.");
            builder.AppendLine("BCO does not change foreign camera, shader, streaming, grass, ZDO or gameplay systems.");
            return builder.ToString();
        }
        finally
        {
            ReusableBufferPool<string>.Return(matches);
        }
    }

    /// <summary>
    /// These first three checks need an exact GUID match, ignoring case; the ones below accept a
    /// fragment anywhere in the GUID or the display name.
    /// </summary>
    private static bool IsFarLands(string guid, string name) { return string.Equals(guid, ModCompatibility.FarLandsGuid, StringComparison.OrdinalIgnoreCase); }
    private static bool IsEnhancedEdition(string guid, string name) { return string.Equals(guid, ModCompatibility.ValheimEnhancedEditionGuid, StringComparison.OrdinalIgnoreCase); }
    private static bool IsPerformanceOverhaul(string guid, string name) { return string.Equals(guid, ModCompatibility.ValheimPerformanceOverhaulGuid, StringComparison.OrdinalIgnoreCase); }
    private static bool IsSteadyFrame(string guid, string name) { return Contains(guid, "ru.ashgrove.steadyframe") || Contains(name, "SteadyFrame"); }
    private static bool IsValheimVisuals(string guid, string name) { return Contains(guid, "ru.ashgrove.valheimvisuals") || Contains(name, "ValheimVisuals"); }
    private static bool IsCinematicCamera(string guid, string name) { return Contains(guid, "BrivovelCinematicCamera") || Contains(name, "BrivovelCinematicCamera"); }
    private static bool IsPup(string guid, string name) { return Contains(guid, "PUP_FPS") || Contains(name, "PUP FPS") || Contains(name, "PUP_FPS"); }
    private static bool IsRenderHeim(string guid, string name) { return Contains(guid, "renderheim") || Contains(name, "RenderHeim"); }
    private static bool IsImmersiveCamera(string guid, string name) { return Contains(guid, "cameracull") || Contains(guid, "ImmersiveCameraEnhanced") || Contains(name, "Immersive Camera Enhanced"); }
    private static bool IsShadowFix(string guid, string name) { return Contains(guid, "ShadowPerson") || Contains(name, "ShadowPerson") || Contains(name, "Shadow Person Material"); }
    /// <summary>
    /// Case-insensitive substring test; null or empty text never matches.
    /// </summary>
    private static bool Contains(string text, string fragment) { return !string.IsNullOrEmpty(text) && text.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0; }
}
