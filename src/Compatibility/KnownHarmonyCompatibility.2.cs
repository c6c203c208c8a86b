/*
 * Decides how the optimizer relates to other Harmony owners on a target method.
 * ShouldDelegateProactively uses installed-mod flags from ModCompatibility to give up a few fixed
 * type/method pairs before any foreign patch is seen. Evaluate maps the foreign owner IDs already
 * on a target to None, Coexist, Delegate or Conflict, and sets a reason. Both identify targets
 * through Is, which compares simple type and method names, and both build reason text with
 * Describe.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace RalsaLia.Compatibility
{
    internal static class KnownHarmonyCompatibility
    {
        internal static bool ShouldDelegateProactively(MethodBase target, out string reason)
        {
            reason=null;
            if(target==null) return false;
            if(ModCompatibility.AbsoluteOverhaulInstalled &&
               (Is(target,"CraftingStation","UpdateKnownStationsInRange") || Is(target,"CraftingStation","HaveBuildStationInRange") || Is(target,"CraftingStation","FindClosestStationInRange")))
            { reason="BAO linked crafting-station coverage owns these query semantics"; return true; }
            // UpdateColors is claimed only when the character-customization flag is set, while the
            // other two visual methods also follow the overhaul flag on its own.
            if((ModCompatibility.CharacterCustomizationInstalled || ModCompatibility.AbsoluteOverhaulInstalled) &&
               (Is(target,"VisEquipment","UpdateVisuals") || Is(target,"VisEquipment","UpdateEquipmentVisuals") || (ModCompatibility.CharacterCustomizationInstalled && Is(target,"VisEquipment","UpdateColors"))))
            { reason="BAO/CharacterCustomization character visual refresh dependencies take priority"; return true; }
            if((ModCompatibility.AbsoluteOverhaulInstalled || ModCompatibility.MonsterMayhemInstalled) && Is(target,"ItemDrop","AutoStackItems"))
            { reason="vanilla ownership/loot transaction preserved with BAO or MonsterMayhem"; return true; }
            return false;
        }
        internal static ForeignPatchDisposition Evaluate(MethodBase target, IList<string> foreignOwners, out string reason)
        {
            reason=null;
            if(target==null || foreignOwners==null || foreignOwners.Count==0) return ForeignPatchDisposition.None;
            bool coexist=false; string coexistReason=null;
            // Owners are scanned in list order, and the first one that is neither empty nor a
            // coexist case decides the result. For example, owners [the coexist owner, an unknown
            // ID] on HaveBuildStationInRange first set coexist, and then the unknown ID returns
            // Conflict.
            for(int i=0;i<foreignOwners.Count;i++)
            {
                string owner=foreignOwners[i]; if(string.IsNullOrEmpty(owner)) continue;
                if(owner=="ModAuthor.ValheimCommunityPatch") { reason="delegated to ValheimCommunityPatch on shared target "+Describe(target); return ForeignPatchDisposition.Delegate; }
                // The colour-pipeline owner delegates only on UpdateColors; on any other target it
                // falls through to the sibling checks below.
                if(owner=="brivovel.beldevio.BrivovelCharacterCustomization" && Is(target,"VisEquipment","UpdateColors"))
                { reason="delegated to BrivovelCharacterCustomization colour pipeline"; return ForeignPatchDisposition.Delegate; }
                if(owner=="brivovel.beldevio.BrivovelRuneRails" && IsRuneRailsStationCompositionTarget(target))
                { coexist=true; coexistReason="compatible RuneRails postfix composition"; continue; }
                if(owner=="brivovel.beldevio.BrivovelAbsoluteOverhaul" || owner=="brivovel.beldevio.BrivovelMonsterMayhem")
                { reason="delegated to "+owner+" on shared target "+Describe(target); return ForeignPatchDisposition.Delegate; }
                if(ModCompatibility.IsBrivovelHarmonyOwner(owner))
                { reason="delegated to Brivovel sibling "+owner+" on "+Describe(target); return ForeignPatchDisposition.Delegate; }
                reason="unaudited foreign Harmony owner "+owner+" on "+Describe(target);
                return ForeignPatchDisposition.Conflict;
            }
            // Coexist is reported only when no owner triggered Delegate or Conflict; a list
            // holding only null or empty owners yields None.
            if(coexist) { reason=coexistReason; return ForeignPatchDisposition.Coexist; }
            return ForeignPatchDisposition.None;
        }
        private static bool IsRuneRailsStationCompositionTarget(MethodBase target)
        { return Is(target,"CraftingStation","HaveBuildStationInRange") || Is(target,"CraftingStation","FindStationsInRange") || Is(target,"CraftingStation","FindClosestStationInRange"); }
        /// <summary>
        /// Parameters are not compared, so every overload of the named method matches.
        /// </summary>
        private static bool Is(MethodBase target,string typeName,string methodName)
        { return target!=null && target.DeclaringType!=null && target.DeclaringType.Name==typeName && target.Name==methodName; }
        private static string Describe(MethodBase method)
        {
            if(method==null) return "<null>";
            return method.DeclaringType==null ? method.Name : method.DeclaringType.FullName+"."+method.Name;
        }
    }
}
