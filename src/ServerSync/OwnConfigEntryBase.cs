/*
 * Pairs a BepInEx config entry with a locally held base value and a synchronisation flag that
 * starts out true.
 */
using BepInEx.Configuration;
using JetBrains.Annotations;

namespace ServerSync
{
	[PublicAPI]
	internal abstract class OwnConfigEntryBase
	{
		public object? LocalBaseValue;
		public abstract ConfigEntryBase BaseConfig { get; }
		public bool SynchronizedConfig = true;
	}

	[PublicAPI]
	internal class SyncedConfigEntry<T> : OwnConfigEntryBase
	{
		public readonly ConfigEntry<T> SourceConfig;
		public SyncedConfigEntry(ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;

		public override ConfigEntryBase BaseConfig => SourceConfig;
		public T Value
		{
			get => SourceConfig.Value;
			set => SourceConfig.Value = value;
		}

		public void AssignLocalValue(T value)
		{
			// While no local base value is held, the config entry itself is written; once one
			// exists, only that stored value is replaced.
			if (LocalBaseValue == null)
			{
				Value = value;
			}
			else
			{
				LocalBaseValue = value;
			}
		}
	}
}
