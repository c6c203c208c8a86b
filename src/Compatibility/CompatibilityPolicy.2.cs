/*
 * Classifies a patch target as protected by the simple name of its declaring type. It returns true
 * with a reason for network, structural, AI, combat, siege, dropped-item and world-damage types,
 * and false otherwise.
 */
using System;
using System.Reflection;

namespace RalsaLia.Compatibility
{
    internal static class CompatibilityPolicy
    {
        internal static bool IsProtectedTarget(MethodBase target, out string reason)
        {
            reason = null;
            // A null method, or one with no declaring type, counts as unprotected and leaves
            // reason null.
            if(target == null || target.DeclaringType == null) return false;
            Type type=target.DeclaringType;
            string name=type.Name;
            // Only Type.Name is compared, so a type with one of these names in any namespace is
            // protected as well.
            if(name == "ZDOMan" || name == "ZNetScene" || name == "ZRoutedRpc" || name == "ZRpc" || name == "ZNet" || name == "ZDO" || name == "ZNetView" || name == "ZSyncTransform" || name == "ZSyncAnimation" || name == "ZSteamSocket" || name == "ZPlayFabSocket" || name == "MonoUpdaters")
            { reason = "network/dispatcher infrastructure is reserved for vanilla/FiresGhettoNetworking"; return true; }
            if(name == "WearNTear" || name == "WearNTearUpdater") { reason = "structural integrity is reserved for BrivovelBetterBuild"; return true; }
            if(name == "BaseAI" || name == "MonsterAI" || name == "AnimalAI" || name == "SpawnSystem" || name == "Procreation") { reason = "AI/spawn gameplay simulation is outside the optimizer safety scope"; return true; }
            if(name == "Player" || name == "Character" || name == "Humanoid" || name == "Attack" || name == "Projectile" || name == "Missile") { reason = "combat/character simulation is outside the optimizer safety scope"; return true; }
            if(name == "Catapult" || name == "SiegeMachine")
            { reason = "siege launch/impact physics and network-coupled gameplay are outside the optimizer safety scope"; return true; }
            // This check must stay ahead of the next one. It exempts only AutoStackItems from the
            // ItemDrop family and returns false with reason null, while every other ItemDrop
            // method is still protected.
            if(name == "ItemDrop" && target.Name == "AutoStackItems") return false;
            if(name == "ItemDrop" || name == "Floating" || name == "Fish") { reason = "dropped-item/floating physics is outside the optimizer safety scope"; return true; }
            if(name == "Destructible" || name == "MineRock" || name == "MineRock5" || name == "TreeBase" || name == "TreeLog") { reason = "world damage/destruction simulation is outside the optimizer safety scope"; return true; }
            return false;
        }
    }
}
