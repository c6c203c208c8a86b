/*
 * Wraps configuration values for syncing. SyncedConfigEntry forwards Value to its BepInEx
 * ConfigEntry, while CustomSyncedValue reads and writes its value through BoxedValue, cast to T.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using JetBrains.Annotations;

namespace ServerSync;

[PublicAPI]
internal abstract class OwnConfigEntryBase
{
	public object LocalBaseValue;

	public abstract BepInEx.Configuration.ConfigEntryBase BaseConfig { get; }

	public bool SynchronizedConfig = true;
}

[PublicAPI]
internal class SyncedConfigEntry<T> : OwnConfigEntryBase
{
	public readonly BepInEx.Configuration.ConfigEntry<T> SourceConfig;
	public SyncedConfigEntry(BepInEx.Configuration.ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;

	public override BepInEx.Configuration.ConfigEntryBase BaseConfig => SourceConfig;

	public T Value
	{
		get => SourceConfig.Value;
		set => SourceConfig.Value = value;
	}

	/// <summary>
	/// While no LocalBaseValue is stored, the value goes straight into the config entry; once one
	/// is stored, later local values replace it and the entry is left unchanged.
	/// </summary>
	public void AssignLocalValue(T value)
	{
		if (LocalBaseValue == null)
			Value = value;
		else
			LocalBaseValue = value;
	}
}

[PublicAPI]
internal sealed class CustomSyncedValue<T> : CustomSyncedValueBase
{
	public T Value
	{
		get => (T)BoxedValue;
		set => BoxedValue = value;
	}

	public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default, int priority = 0) : base(configSync, identifier, typeof(T), priority)
	{
		Value = value;
	}

	public void AssignLocalValue(T value)
	{
		if (localIsOwner)
			Value = value;
		else
			LocalBaseValue = value;
	}
}
