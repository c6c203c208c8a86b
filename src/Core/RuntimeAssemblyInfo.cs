using System;
using System.Reflection;

namespace RalsaLia.Core
{
    /// <summary>Runtime identity for the Valheim assemblies loaded by BCO.</summary>
    internal static class RuntimeAssemblyInfo
    {
        private static readonly Assembly valheimAssembly = typeof(ZNet).Assembly;
        private static readonly Guid currentValheimMvid = ResolveCurrentMvid();

        internal static Assembly ValheimAssembly => valheimAssembly;
        internal static Guid CurrentValheimMvid => currentValheimMvid;
        internal static string AssemblyIdentity => string.IsNullOrEmpty(valheimAssembly?.FullName) ? "<unknown>" : valheimAssembly.FullName;

        private static Guid ResolveCurrentMvid()
        {
            try
            {
                return valheimAssembly?.ManifestModule?.ModuleVersionId ?? Guid.Empty;
            }
            catch
            {
                return Guid.Empty;
            }
        }
    }
}
