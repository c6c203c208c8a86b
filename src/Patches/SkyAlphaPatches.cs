/*
 * Caches the result of a sky-alpha update by skipping the method while the local player stays
 * roughly in place and no nearby build changes happen. FindSkyMethod locates the target by
 * reflection, and installation continues only if that patch is installed and not permanently
 * blocked. The Piece.Awake, Piece.OnDestroy and Door.Interact hooks only set dirty. BeforeSkyAlpha
 * reads dirty together with position, player identity and age to decide whether the original
 * method runs. Caching takes effect only while all four gates are enabled.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using RalsaLia.Core;

namespace RalsaLia.Patches;

internal static class SkyAlphaPatches
{
    private static PatchRuntimeGate skyGate, pieceCreatedGate, pieceRemovedGate, doorChangedGate;
    /// <summary>
    /// dirty starts true so the first call always runs the original, while valid marks that a run
    /// has been recorded.
    /// </summary>
    private static bool dirty = true, valid;
    private static Vector3 previousPosition;
    private static float lastUpdate;
    private static int previousPlayerId;

    internal static void Install(PatchInstaller installer)
    {
        MethodInfo target = FindSkyMethod();
        skyGate = installer.Install("SkyAlpha bounded presentation cache", target,
            AccessTools.Method(typeof(SkyAlphaPatches), "BeforeSkyAlpha"), null, Launch.Settings.SkyAlphaCache, true, true, null);
        // Without the sky patch, the invalidation hooks would only flip an unused flag, so they
        // are not installed.
        if (skyGate == null || skyGate.PermanentlyBlocked) return;

        pieceCreatedGate = installer.Install("SkyAlpha invalidate on Piece.Awake", AccessTools.Method(typeof(Piece), "Awake", Type.EmptyTypes), null,
            AccessTools.Method(typeof(SkyAlphaPatches), "PieceChanged"), Launch.Settings.SkyAlphaCache, true, true, null);
        pieceRemovedGate = installer.Install("SkyAlpha invalidate on Piece.OnDestroy", AccessTools.Method(typeof(Piece), "OnDestroy", Type.EmptyTypes), null,
            AccessTools.Method(typeof(SkyAlphaPatches), "PieceChanged"), Launch.Settings.SkyAlphaCache, true, true, null);
        doorChangedGate = installer.Install("SkyAlpha invalidate on Door.Interact", AccessTools.Method(typeof(Door), "Interact",
            new Type[] { typeof(Humanoid), typeof(bool), typeof(bool) }), null,
            AccessTools.Method(typeof(SkyAlphaPatches), "DoorChanged"), Launch.Settings.SkyAlphaCache, true, true, null);
    }

    /// <summary>
    /// Scans the assembly that holds Player for a parameterless, non-generic, void instance method
    /// named SkyAlpha or UpdateSkyAlpha on a MonoBehaviour type. It returns null if there is no
    /// candidate, more than one candidate, or a type-load failure.
    /// </summary>
    private static MethodInfo FindSkyMethod()
    {
        MethodInfo exact = null;
        try
        {
            Type[] types = typeof(Player).Assembly.GetTypes();
            foreach (Type type in types)
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method.Name != "SkyAlpha" && method.Name != "UpdateSkyAlpha") continue;
                    if (method.IsAbstract || method.IsGenericMethod || method.ReturnType != typeof(void) || method.GetParameters().Length != 0 || !typeof(MonoBehaviour).IsAssignableFrom(type)) continue;
                    // A second candidate makes the target ambiguous, so nothing is patched.
                    if (exact != null) return null;
                    exact = method;
                }
            }
        }
        catch (ReflectionTypeLoadException)
        {
            return null;
        }
        return exact;
    }

    private static bool BeforeSkyAlpha()
    {
        if (skyGate == null || !skyGate.Enabled) return true;
        // If any invalidation hook is off, builds or doors could change without notice, so the
        // original always runs.
        if (pieceCreatedGate == null || !pieceCreatedGate.Enabled || pieceRemovedGate == null || !pieceRemovedGate.Enabled || doorChangedGate == null || !doorChangedGate.Enabled) return true;

        Player local = Player.m_localPlayer;
        if (local == null || local.IsTeleporting())
        {
            // Clearing valid forces a fresh run once the player is back and not teleporting.
            valid = false;
            return true;
        }

        Vector3 currentPosition = local.transform.position;
        float now = Time.unscaledTime;
        // The configured age is bounded to 1 through 5 seconds, so 10 acts as 5.
        float maxAge = Mathf.Clamp(Launch.Settings.SkyAlphaMaxAge.Value, 1f, 5f);
        float movementTolerance = Launch.Settings.SkyAlphaMovementTolerance.Value;
        // Squared distances avoid a square root. With a tolerance of 0.5 the threshold is 0.25, so
        // a 0.6 m move (0.36) refreshes. A clock reading earlier than lastUpdate also forces a
        // refresh.
        bool refresh = !valid || dirty || previousPlayerId != local.GetInstanceID() ||
                       (currentPosition - previousPosition).sqrMagnitude >= movementTolerance * movementTolerance ||
                       now < lastUpdate || now - lastUpdate >= maxAge;
        if (refresh)
        {
            previousPosition = currentPosition;
            previousPlayerId = local.GetInstanceID();
            lastUpdate = now;
            valid = true;
            dirty = false;
            return true;
        }
        RuntimeStats.Inc(ref RuntimeStats.SkyAlphaReused);
        // Returning false skips the original, which keeps its last result.
        return false;
    }

    private static void PieceChanged(Piece __instance)
    {
        if (skyGate == null || !skyGate.Enabled) return;
        Player local = Player.m_localPlayer;
        // Without both positions, distance cannot be judged, so the cache is invalidated to be
        // safe.
        if (local == null || __instance == null) { dirty = true; return; }
        Vector3 delta = __instance.transform.position - local.transform.position;
        float radius = Launch.Settings.SkyAlphaInvalidationRadius.Value;
        // Only horizontal distance counts. With a radius of 20, a piece at dx 12 and dz 16 gives
        // 400, which is at most 400, so it invalidates.
        if (delta.x * delta.x + delta.z * delta.z <= radius * radius) dirty = true;
    }

    private static void DoorChanged() => dirty = true;

    internal static void Invalidate() => dirty = true;

    /// <summary>
    /// Zeroing the stored player id also forces a refresh if the next player's id differs.
    /// </summary>
    internal static void Reset()
    {
        valid = false;
        dirty = true;
        previousPlayerId = 0;
    }
}
