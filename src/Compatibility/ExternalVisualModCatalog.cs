/*
 * Detects installed BepInEx plugins of interest by case-insensitive substring matches on each
 * plugin's GUID and display name. Two cached flags, one for competing shared renderers and one for
 * camera owners, are recomputed by RefreshProviderFlags when either property is read after the
 * cache has expired or the plugin count has changed. BuildDiagnosticReport separately labels every
 * matching plugin, sorts the lines and appends both flag values, so building the report can itself
 * trigger a rescan.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Bootstrap;

namespace RalsaLia.Compatibility;

internal static class ExternalVisualModCatalog
{
    internal static bool CompetingSharedRendererInstalled
    {
        get
        {
            // Refreshing first means the flag reflects a scan at most ten seconds old, or a fresh
            // one right after the plugin count changes.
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

    /// <summary>
    /// The scan is skipped only when the plugin count matches the last scan and the unscaled clock
    /// is between zero and the deadline; the first call always scans because lastPluginCount starts
    /// at -1. Example: a scan at time 3.0 sets the deadline to 13.0, so a read at 12.9 with an
    /// unchanged count reuses the flags and a read at 13.0 rescans.
    /// </summary>
    private static void RefreshProviderFlags()
    {
        float now = UnityEngine.Time.unscaledTime;
        int count = Chainloader.PluginInfos.Count;
        if (count == lastPluginCount && now >= 0f && now < nextRecheck)
        {
            return;
        }

        lastPluginCount = count;
        nextRecheck = now + 10f;
        // Both flags are cleared before the loop and only set to true inside it, so a plugin that
        // is gone stops counting after the next rescan.
        competingRenderer = false;
        cameraOwner = false;
        foreach (KeyValuePair<string, BepInEx.PluginInfo> pair in Chainloader.PluginInfos)
        {
            string guid = pair.Key;
            string name = pair.Value?.Metadata == null ? string.Empty : pair.Value.Metadata.Name;
            if (IsPup(guid, name) || IsRenderHeim(guid, name))
            {
                competingRenderer = true;
            }

            if (IsImmersiveCamera(guid, name) || IsCinematicCamera(guid, name) || IsValheimVisuals(guid, name))
            {
                cameraOwner = true;
            }
        }
    }

    internal static string BuildDiagnosticReport()
    {
        string[] labels = RalsaLia.Services.ReusableBufferPool<string>.Rent(Chainloader.PluginInfos.Count);
        int count = 0;
        try
        {
            foreach (KeyValuePair<string, BepInEx.PluginInfo> pair in Chainloader.PluginInfos)
            {
                string guid = pair.Key;
                string name = pair.Value?.Metadata == null ? string.Empty : pair.Value.Metadata.Name;
                // The first matching test wins, so a plugin that fits several categories gets one
                // line with the earliest label in this chain.
                string label = IsPup(guid, name) ? "static-building-clusters"
                    : IsRenderHeim(guid, name) ? "distant-terrain-renderer"
                    : IsSteadyFrame(guid, name) ? "world-grass-optimizer"
                    : IsValheimVisuals(guid, name) ? "visual-postfx-owner"
                    : IsCinematicCamera(guid, name) ? "camera-postfx-owner"
                    : IsImmersiveCamera(guid, name) ? "camera-owner"
                    : IsShadowFix(guid, name) ? "shader-fix-provider"
                    : null;
                if (label == null)
                {
                    continue;
                }

                labels[count++] = label + " | guid=" + guid + " | display=" + name;
            }

            // Sorting whole lines case-insensitively groups entries by label and then by GUID, so
            // the order does not depend on how the plugin table enumerates.
            Array.Sort(labels, 0, count, StringComparer.OrdinalIgnoreCase);
            StringBuilder report = new StringBuilder(256);
            for (int i = 0; i < count; i++)
            {
                report.AppendLine(labels[i]);
            }

            if (count == 0)
            {
                report.AppendLine("No matching external visual providers reported by BepInEx.");
            }

            report.Append("detectedProviders=").Append(count).AppendLine();
            // These two reads go through the cached properties, so they may show a scan up to ten
            // seconds old or trigger a new one.
            report.Append("cameraMemoBypassed=").Append(CameraOwnerDetected).AppendLine();
            report.Append("experimentalGpuInstancingBlocked=").Append(CompetingSharedRendererInstalled).AppendLine();
            report.AppendLine("SteadyFrame and ValheimVisuals are advisory detections, NOT proof of a Harmony conflict.");
            report.AppendLine("BCO does not change foreign camera, shader, streaming, grass, ZDO or gameplay systems.");
            return report.ToString();
        }
        finally
        {
            // The rented buffer goes back to the pool even when building the report throws.
            RalsaLia.Services.ReusableBufferPool<string>.Return(labels);
        }
    }

    private static bool IsSteadyFrame(string guid, string name)
    {
        return Contains(guid, "ru.visualsauthor.steadyframe") || Contains(name, "SteadyFrame");
    }

    private static bool IsValheimVisuals(string guid, string name)
    {
        return Contains(guid, "ru.visualsauthor.valheimvisuals") || Contains(name, "ValheimVisuals");
    }

    private static bool IsCinematicCamera(string guid, string name)
    {
        return Contains(guid, "BrivovelCinematicCamera") || Contains(name, "BrivovelCinematicCamera");
    }

    private static bool IsPup(string guid, string name)
    {
        return Contains(guid, "PUP_FPS") || Contains(name, "PUP FPS") || Contains(name, "PUP_FPS");
    }

    private static bool IsRenderHeim(string guid, string name)
    {
        return Contains(guid, "renderheim") || Contains(name, "RenderHeim");
    }

    private static bool IsImmersiveCamera(string guid, string name)
    {
        return Contains(guid, "cameracull") || Contains(guid, "ImmersiveCameraEnhanced") || Contains(name, "Immersive Camera Enhanced");
    }

    private static bool IsShadowFix(string guid, string name)
    {
        return Contains(guid, "ShadowPerson") || Contains(name, "ShadowPerson") || Contains(name, "Shadow Person Material");
    }

    /// <summary>
    /// Null or empty text never matches; otherwise this is an ordinal, case-insensitive substring
    /// search.
    /// </summary>
    private static bool Contains(string text, string fragment)
    {
        return !string.IsNullOrEmpty(text)
            && text.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static int lastPluginCount = -1;
    private static float nextRecheck;
    private static bool competingRenderer;
    private static bool cameraOwner;
}
