/*
 * Installs Harmony patches behind runtime gates and keeps each gate in line with config,
 * compatibility rules, foreign Harmony owners and what Harmony actually reports. Install records a
 * gate and blocks it for good when the target, patch methods or safety policy rule it out;
 * otherwise it reconciles the gate once. RefreshAll reconciles every recorded gate again. Each
 * reconcile ends in EnsureUninstalled, which disables the gate and removes this plugin's exact
 * patch methods, or in TryInstall or a plain re-enable. PatchRuntimeGate holds the flags, the
 * reasons and an epoch that patch code compares to discard cached per-object state.
 */
using System.Collections.Generic;
using System.Reflection;
using RalsaLia.Compatibility;
using RalsaLia.Config;
using BepInEx.Configuration;
using HarmonyLib;

namespace RalsaLia.Core
{
    internal sealed class PatchInstaller
    {
        private readonly Harmony harmony;
        private readonly OptimizerConfig config;
        /// <summary>
        /// Holds every gate Install created, blocked ones included, in install order. RefreshAll
        /// and both status reports walk this list.
        /// </summary>
        private readonly List<PatchRuntimeGate> gates = new List<PatchRuntimeGate>();

        internal PatchInstaller(Harmony harmony, OptimizerConfig config)
        {
            this.harmony = harmony;
            this.config = config;
        }

        internal PatchRuntimeGate Install(
            string name,
            MethodBase target,
            MethodInfo prefix,
            MethodInfo postfix,
            ConfigEntry<bool> toggle,
            bool strictForeignPatchCheck,
            bool disabledByConservativeMode = false,
            MethodInfo transpiler = null)
        {
            var gate = new PatchRuntimeGate(
                name,
                target,
                prefix,
                postfix,
                toggle,
                strictForeignPatchCheck,
                disabledByConservativeMode,
                transpiler);
            // The gate is recorded before any check, so gates blocked below still appear in status
            // counts and detailed reports.
            gates.Add(gate);

            // A missing target, missing patch methods and a protected target all end in a
            // permanent block, which every later reconcile keeps uninstalled without logging
            // again.
            if (target == null)
            {
                gate.BlockPermanently("target method not found");
                Launch.LogInfo(name + " not available in current Valheim API; vanilla retained.");
                return gate;
            }

            if (prefix == null && postfix == null && transpiler == null)
            {
                gate.BlockPermanently("patch method not found");
                Launch.LogError(name + " disabled: patch implementation method not found.");
                return gate;
            }

            if (CompatibilityPolicy.IsProtectedTarget(target, out var protectedReason))
            {
                gate.BlockPermanently(protectedReason);
                Launch.LogInfo(name + " delegated by safety policy: " + protectedReason + ".");
                return gate;
            }

            // With initial set to true, disable paths stay silent about uninstalling, while
            // delegation and composition messages are still logged once.
            ReconcileGate(gate, true);
            return gate;
        }

        /// <summary>
        /// Short form for a prefix-only gate with the strict foreign-patch check. A required gate
        /// changes the game's cadence, so Conservative Mode disables it; required: false marks an
        /// equivalent cache gate that stays on.
        /// </summary>
        internal PatchRuntimeGate Install(string name, MethodBase target, MethodInfo prefix, ConfigEntry<bool> enabled, bool required = true)
        {
            // The required flag is passed as disabledByConservativeMode, with no postfix and with
            // the strict foreign-patch check on.
            return Install(name, target, prefix, null, enabled, true, required);
        }

        internal void RefreshAll()
        {
            for (int i = 0; i < gates.Count; i++)
            {
                // Refresh passes log real uninstalls, but repeat delegation messages only for
                // gates that were installed before this pass.
                ReconcileGate(gates[i], false);
            }
        }

        /// <summary>
        /// Each gate lands in exactly one bucket, tested in the order active, delegated,
        /// permanently blocked, disabled. Effective-covered adds delegated to active: 10 gates with
        /// 6 active and 2 delegated report effective-covered=8/10.
        /// </summary>
        internal string BuildStatusSummary()
        {
            int active = 0;
            int delegated = 0;
            int blocked = 0;
            int disabled = 0;
            string firstDisabled = null;

            for (int i = 0; i < gates.Count; i++)
            {
                PatchRuntimeGate gate = gates[i];
                if (gate.Enabled && gate.Installed)
                {
                    active++;
                }
                else if (gate.Delegated)
                {
                    delegated++;
                }
                else if (gate.PermanentlyBlocked)
                {
                    blocked++;
                }
                else
                {
                    disabled++;
                }

                // Only the first gate in list order that is off, not delegated and has a reason is
                // named. Permanently blocked gates qualify, because BlockPermanently also sets
                // DisabledReason.
                if (firstDisabled == null && !gate.Enabled && !gate.Delegated && !string.IsNullOrEmpty(gate.DisabledReason))
                {
                    firstDisabled = gate.Name + ": " + gate.DisabledReason;
                }
            }

            string summary = "patches active=" + active + "/" + gates.Count
                + ", delegated=" + delegated
                + ", disabled=" + disabled
                + ", permanently-blocked=" + blocked
                + ", effective-covered=" + (active + delegated) + "/" + gates.Count;

            if (firstDisabled != null)
            {
                summary += ", first-disabled=[" + firstDisabled + "]";
            }

            return summary;
        }

        internal string BuildDetailedStatusReport()
        {
            var builder = new System.Text.StringBuilder(BuildStatusSummary());
            for (int i = 0; i < gates.Count; i++)
            {
                var gate = gates[i];
                var state = gate.Installed && gate.Enabled
                    ? "active"
                    : (gate.Delegated ? "delegated" : (gate.PermanentlyBlocked ? "blocked" : "disabled"));
                builder.Append("\n  ").Append(gate.Name).Append(" | ").Append(state);
                if (gate.Target != null)
                {
                    builder.Append(" | ").Append(gate.Target.DeclaringType == null ? "?" : gate.Target.DeclaringType.FullName)
                        .Append('.').Append(gate.Target.Name);
                    // Reading patch info is guarded, so a failure for one gate adds a marker
                    // instead of ending the whole report.
                    try
                    {
                        var info = Harmony.GetPatchInfo(gate.Target);
                        if (info != null)
                        {
                            builder.Append(" | harmony owners:");
                            foreach (var owner in info.Owners) builder.Append(' ').Append(owner);
                        }
                    }
                    catch (System.Exception exception)
                    {
                        builder.Append(" | owner-read-error:").Append(exception.GetType().Name);
                    }
                }

                // The reason shown prefers the delegation reason, then the permanent block reason,
                // then the plain disable reason.
                var reason = gate.DelegationReason ?? gate.PermanentBlockReason ?? gate.DisabledReason;
                if (!string.IsNullOrEmpty(reason))
                {
                    builder.Append(" | ").Append(reason);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// The first condition that applies decides, in this order: permanent block, master switch,
        /// Conservative Mode, feature toggle, proactive delegation, then the foreign-owner check.
        /// Only a gate that passes all of them is installed or re-enabled.
        /// </summary>
        private void ReconcileGate(PatchRuntimeGate gate, bool initial)
        {
            if (gate == null)
            {
                return;
            }

            // Harmony's owner list is read first, so Installed reflects patches added or removed
            // outside this class before any branch relies on it.
            SynchronizeObservedInstallState(gate);

            if (gate.PermanentlyBlocked)
            {
                // Removals caused by a block are never logged, since the block was logged when it
                // was set.
                EnsureUninstalled(gate, gate.PermanentBlockReason, false);
                return;
            }

            if (!config.Enabled.Value)
            {
                EnsureUninstalled(gate, "master switch disabled", !initial);
                return;
            }

            if (config.ConservativeMode.Value && gate.DisabledByConservativeMode)
            {
                EnsureUninstalled(gate, "disabled by Conservative Mode", !initial);
                return;
            }

            if (gate.Toggle == null || !gate.Toggle.Value)
            {
                EnsureUninstalled(gate, "feature disabled in config", !initial);
                return;
            }

            if (KnownHarmonyCompatibility.ShouldDelegateProactively(gate.Target, out var proactiveReason))
            {
                // Captured before EnsureUninstalled changes the flags, so a gate that was active
                // gets its delegation logged on a refresh pass.
                bool wasInstalled = gate.Installed && gate.Enabled;
                EnsureUninstalled(gate, proactiveReason, false);
                // Leaves the gate disabled, with both DelegationReason and DisabledReason set to
                // the proactive reason.
                gate.MarkDelegated(proactiveReason);
                if (initial || wasInstalled)
                {
                    Launch.LogInfo(gate.Name + " delegated: " + proactiveReason + ".");
                }
                return;
            }

            if (gate.StrictForeignPatchCheck)
            {
                var foreignOwners = HarmonyConflictService.GetForeignOwners(gate.Target);
                // The owner check acts only when the config switch is on or one of the
                // ModCompatibility conditions holds, and only when at least one owner other than
                // this plugin patches the target.
                if ((config.DisableOnForeignHarmonyPatches.Value
                        || ModCompatibility.AbsoluteOverhaulInstalled
                        || ModCompatibility.MonsterMayhemInstalled
                        || ModCompatibility.HasBrivovelHarmonyOwner(foreignOwners))
                    && foreignOwners.Count != 0)
                {
                    // Delegate and Coexist are handled by name. Any other disposition disables the
                    // gate without marking it delegated.
                    ForeignPatchDisposition disposition = KnownHarmonyCompatibility
                        .Evaluate(gate.Target, foreignOwners, out var compatibilityReason);
                    if (disposition == ForeignPatchDisposition.Delegate)
                    {
                        // Unhide then EnsureUninstalled refreshes DisabledReason so status logs cannot report a
                        // stale prior owner after another mod becomes the effective setter.
                        bool wasInstalled = gate.Installed;
                        gate.MarkDelegated(compatibilityReason);
                        EnsureUninstalled(gate, compatibilityReason, false);
                        gate.MarkDelegated(compatibilityReason);
                        if (initial || wasInstalled)
                        {
                            Launch.LogInfo(gate.Name + " delegated: " + compatibilityReason + ".");
                        }
                        return;
                    }

                    if (disposition != ForeignPatchDisposition.Coexist)
                    {
                        bool wasInstalled = gate.Installed;
                        var ownerSummary = string.Join(", ", foreignOwners.ToArray());
                        // Without a reason from Evaluate, the owners are listed instead. For
                        // example, two owners give "foreign Harmony patch: ownerA, ownerB".
                        var delegationReason = compatibilityReason
                            ?? ("foreign Harmony patch: " + ownerSummary);
                        // Cleared so the gate counts as disabled rather than delegated, and its
                        // reason shows under first-disabled in the summary.
                        gate.ClearDelegated();
                        EnsureUninstalled(gate, delegationReason, false);
                        if (initial || wasInstalled)
                        {
                            Launch.LogInfo(gate.Name
                                + " delegated to vanilla because target "
                                + Describe(gate.Target)
                                + " has foreign Harmony owner(s) "
                                + ownerSummary + ". Reason: " + delegationReason + ".");
                        }
                        return;
                    }

                    // A Coexist result falls through to the install step below, so this plugin's
                    // patch runs alongside the foreign owners.
                    gate.ClearDelegated();
                    if (initial)
                    {
                        Launch.LogInfo(gate.Name + " composing with known compatible owner(s): " + compatibilityReason + ".");
                    }
                }
                else
                {
                    gate.ClearDelegated();
                }
            }
            else
            {
                gate.ClearDelegated();
            }

            // An already installed gate only needs re-enabling, so the Harmony patch is not
            // applied a second time.
            if (!gate.Installed)
            {
                TryInstall(gate);
            }
            else
            {
                gate.Set(true, null);
            }
        }

        private void TryInstall(PatchRuntimeGate gate)
        {
            try
            {
                // If Harmony already lists this plugin as an owner of the target, the gate adopts
                // that state instead of patching again.
                if (HarmonyConflictService.HasOwner(gate.Target, Launch.PluginGuid))
                {
                    gate.MarkInstalled();
                    gate.Set(true, null);
                    return;
                }

                var prefix = gate.Prefix == null ? null : new HarmonyMethod(gate.Prefix);
                var postfix = gate.Postfix == null ? null : new HarmonyMethod(gate.Postfix);
                var transpiler = gate.Transpiler == null ? null : new HarmonyMethod(gate.Transpiler);
                // Priority.Last puts these prefixes and postfixes after other owners' patches that
                // carry a higher priority. The transpiler keeps its default priority.
                if (prefix != null) prefix.priority = Priority.Last;
                if (postfix != null) postfix.priority = Priority.Last;
                harmony.Patch(gate.Target, prefix: prefix, postfix: postfix, transpiler: transpiler);
                gate.MarkInstalled();
                gate.Set(true, null);
                Launch.LogInfo("Installed " + gate.Name + " -> " + Describe(gate.Target));
            }
            catch (System.Exception exception)
            {
                // Keep the native Harmony exception for diagnosis, but stop in-memory retries.
                gate.BlockPermanently("patch install exception");
                // Cleanup runs before the resync, so Installed ends up matching whatever Harmony
                // still reports for this plugin.
                TryRemoveExactPatchMethods(gate, "cleanup after failed install");
                SynchronizeObservedInstallState(gate);
                Launch.LogError(gate.Name + " failed to install and is disabled for this session: " + exception);
            }
        }

        private void EnsureUninstalled(PatchRuntimeGate gate, string reason, bool log)
        {
            // The gate is switched off first, so patch methods see it as disabled even if the
            // removal below fails or leaves an owner entry.
            gate.Set(false, reason);

            // Runtime gate is authoritative: if BCO still owns the target, physically
            // remove the exact prefix/postfix so the gate and Harmony owner cannot remain split.
            if (!HarmonyConflictService.HasOwner(gate.Target, Launch.PluginGuid))
            {
                gate.MarkUninstalled();
                return;
            }

            TryRemoveExactPatchMethods(gate, "runtime disable");
            // Ownership is read again after removal. If an entry remains, Installed stays true and
            // no uninstall is logged, and the next reconcile tries the removal again.
            bool ownerRemains = HarmonyConflictService.HasOwner(gate.Target, Launch.PluginGuid);
            if (!ownerRemains)
            {
                gate.MarkUninstalled();
                if (log)
                {
                    Launch.LogInfo("Uninstalled " + gate.Name + ": " + reason + ".");
                }
            }
        }

        /// <summary>
        /// Unpatching by exact method removes only these patch methods and leaves other owners'
        /// patches on the target. Failures are logged as a warning and not rethrown.
        /// </summary>
        private void TryRemoveExactPatchMethods(PatchRuntimeGate gate, string context)
        {
            try
            {
                if (gate.Prefix != null) harmony.Unpatch(gate.Target, gate.Prefix);
                if (gate.Postfix != null) harmony.Unpatch(gate.Target, gate.Postfix);
                if (gate.Transpiler != null) harmony.Unpatch(gate.Target, gate.Transpiler);
            }
            catch (System.Exception exception)
            {
                Launch.LogWarning("Could not physically unpatch " + gate.Name + " (" + context + "); runtime gate is disabled and vanilla remains authoritative. " + exception.Message);
            }
        }

        /// <summary>
        /// Moves Installed toward Harmony's view. MarkInstalled and MarkUninstalled change the
        /// epoch only when the flag actually flips.
        /// </summary>
        private static void SynchronizeObservedInstallState(PatchRuntimeGate gate)
        {
            if (gate.Target == null) return;
            bool owned = HarmonyConflictService.HasOwner(gate.Target, Launch.PluginGuid);
            if (owned && !gate.Installed) gate.MarkInstalled();
            else if (!owned && gate.Installed) gate.MarkUninstalled();
        }

        private static string Describe(MethodBase method)
        {
            if (method == null)
            {
                return "<null>";
            }

            if (method.DeclaringType == null)
            {
                return method.Name;
            }

            return method.DeclaringType.FullName + "." + method.Name;
        }
    }

    /// <summary>
    /// Enabled is the runtime switch that patch methods read, and Installed tracks whether Harmony
    /// holds the patch. They can differ: for example, a gate can be installed but disabled while
    /// removal has not yet succeeded.
    /// </summary>
    internal sealed class PatchRuntimeGate
    {
        private bool enabled;
        private bool installed;
        /// <summary>
        /// Incremented on every change of installed, so per-instance state saved under an older
        /// epoch is reset by the patch code.
        /// </summary>
        private int epoch;
        private bool delegated;

        internal PatchRuntimeGate(
            string name,
            MethodBase target,
            MethodInfo prefix,
            MethodInfo postfix,
            ConfigEntry<bool> toggle,
            bool strictForeignPatchCheck,
            bool disabledByConservativeMode,
            MethodInfo transpiler = null)
        {
            Name = name;
            Target = target;
            Prefix = prefix;
            Postfix = postfix;
            Transpiler = transpiler;
            Toggle = toggle;
            StrictForeignPatchCheck = strictForeignPatchCheck;
            DisabledByConservativeMode = disabledByConservativeMode;
        }

        internal string Name { get; private set; }

        internal MethodBase Target { get; private set; }

        internal MethodInfo Prefix { get; private set; }

        internal MethodInfo Postfix { get; private set; }

        internal MethodInfo Transpiler { get; private set; }

        internal ConfigEntry<bool> Toggle { get; private set; }

        internal bool StrictForeignPatchCheck { get; private set; }

        internal bool DisabledByConservativeMode { get; private set; }

        internal string DisabledReason { get; private set; }

        internal string PermanentBlockReason { get; private set; }

        internal string DelegationReason { get; private set; }

        internal bool PermanentlyBlocked { get { return !string.IsNullOrEmpty(PermanentBlockReason); } }

        internal bool Delegated { get { return delegated; } }

        internal bool Installed { get { return installed; } }

        internal bool Enabled { get { return enabled; } }

        internal int Epoch { get { return epoch; } }

        /// <summary>
        /// Installing always clears delegation, but the epoch moves only on the false-to-true
        /// transition.
        /// </summary>
        internal void MarkInstalled()
        {
            delegated = false;
            DelegationReason = null;
            if (installed) return;
            installed = true;
            epoch++;
        }

        internal void MarkDelegated(string reason)
        {
            delegated = true;
            DelegationReason = reason;
            // Delegation also switches the gate off, with the delegation reason as its disable
            // reason.
            Set(false, reason);
        }

        internal void ClearDelegated()
        {
            delegated = false;
            DelegationReason = null;
        }

        internal void MarkUninstalled()
        {
            if (!installed) return;
            installed = false;
            epoch++;
        }

        /// <summary>
        /// Clears delegation so the gate reports as blocked. No method of this class clears
        /// PermanentBlockReason afterwards.
        /// </summary>
        internal void BlockPermanently(string reason)
        {
            delegated = false;
            DelegationReason = null;
            PermanentBlockReason = reason;
            Set(false, reason);
        }

        /// <summary>
        /// A true value clears DisabledReason, and a false value stores the given reason, which may
        /// be null.
        /// </summary>
        internal void Set(bool value, string reason)
        {
            enabled = value;
            DisabledReason = value ? null : reason;
        }
    }
}
