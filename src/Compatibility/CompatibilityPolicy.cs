/*
 * Decides whether a method's declaring type is in a fixed deny-list of network, structural, AI,
 * combat, siege, dropped-item and world-destruction types, returning true with a readable reason
 * when it is. Matching uses only the declaring type's simple name, so the namespace is ignored,
 * and so is the method name except for one ItemDrop exemption.
 */
using System;
using System.Reflection;

namespace RalsaLia.Compatibility;

// Shared safety gate for high-impact methods.
internal static class CompatibilityPolicy
{
    /// <summary>
    /// Returns false with a null reason for a null method, a method with no declaring type, or any
    /// type not listed; every comparison is exact and case-sensitive.
    /// </summary>
    internal static bool IsProtectedTarget(MethodBase target, out string reason)
    {
        reason = null;
        if (target == null || target.DeclaringType == null) return false;
        Type type = target.DeclaringType;
        string name = type.Name;
        if (name == "ZDOMan" || name == "ZNetScene" || name == "ZRoutedRpc" ||
            name == "ZRpc" || name == "ZNet" || name == "ZDO" ||
            name == "ZNetView" || name == "ZSyncTransform" ||
            name == "ZSyncAnimation" || name == "ZSteamSocket" ||
            name == "ZPlayFabSocket" || name == "MonoUpdaters")
        {
            reason = "network/dispatcher infrastructure is reserved for vanilla/FiresGhettoNetworking";
            return true;
        }
        if (name == "WearNTear" || name == "WearNTearUpdater")
        {
            reason = "structural integrity is reserved for BrivovelBetterBuild";
            return true;
        }
        if (name == "BaseAI" || name == "MonsterAI" || name == "AnimalAI" ||
            name == "SpawnSystem" || name == "Procreation")
        {
            reason = "AI/spawn gameplay simulation is outside the optimizer safety scope";
            return true;
        }
        if (name == "Player" || name == "Character" || name == "Humanoid" ||
            name == "Attack" || name == "Projectile" || name == "Missile")
        {
            reason = "combat/character simulation is outside the optimizer safety scope";
            return true;
        }
        if (name == "Catapult" || name == "SiegeMachine")
        {
            reason = "siege launch/impact physics and network-coupled gameplay are outside the optimizer safety scope";
            return true;
        }
        // Must come before the ItemDrop group below: it leaves ItemDrop.AutoStackItems unprotected
        // while every other ItemDrop method stays blocked.
        if (name == "ItemDrop" && target.Name == "AutoStackItems") return false;
        if (name == "ItemDrop" || name == "Floating" || name == "Fish")
        {
            reason = "dropped-item/floating physics is outside the optimizer safety scope";
            return true;
        }
        if (name == "Destructible" || name == "MineRock" || name == "MineRock5" ||
            name == "TreeBase" || name == "TreeLog")
        {
            reason = "world damage/destruction simulation is outside the optimizer safety scope";
            return true;
        }
        return false;
    }
}
