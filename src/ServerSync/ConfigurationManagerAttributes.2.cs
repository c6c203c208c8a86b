/*
 * Holds a nullable ReadOnly flag that is false by default and marked as used implicitly.
 */
using JetBrains.Annotations;

namespace ServerSync;

internal class ConfigurationManagerAttributes
{
	[UsedImplicitly] public bool? ReadOnly = false;
}
