namespace RalsaLia.Compatibility;

/// <summary>
/// What KnownHarmonyCompatibility.Evaluate decides about the foreign Harmony owners of a target:
/// nothing to decide, keep our patch beside them, hand the method to them, or fall back to vanilla.
/// </summary>
internal enum ForeignPatchDisposition
{
    None,
    Coexist,
    Delegate,
    Conflict
}
