using System;
using System.Security.Principal;

namespace PCLCS
{
    internal delegate bool LegacyPrivilegeLookup<T>(string systemName, string name, ref T state);
    internal delegate bool LegacyPrivilegeCapture<T>(IntPtr token, bool disableAll, ref T newState, uint bufferLength, ref T previousState, ref uint returnLength);
    internal delegate bool LegacyPrivilegeRestore<T>(IntPtr token, bool disableAll, ref T newState, uint bufferLength, IntPtr previousState, IntPtr returnLength);
    internal delegate int LegacySystemInformationApply(int informationClass, ref int command, uint informationLength);

    /// <summary>Native calls for the memory purge; T is the caller's TOKEN_PRIVILEGES layout.</summary>
    internal sealed class LegacyNativeMemoryHost<T>
    {
        public Func<uint, uint, T> CreateToken { get; init; } = null!;
        public Func<T, uint> Count { get; init; } = null!;
        public LegacyPrivilegeLookup<T> Lookup { get; init; } = null!;
        public LegacyPrivilegeCapture<T> Capture { get; init; } = null!;
        public LegacyPrivilegeRestore<T> Restore { get; init; } = null!;
        public LegacySystemInformationApply Apply { get; init; } = null!;
    }

    internal sealed class LegacyNativeMemoryOptimizer<T>
    {
        private readonly LegacyNativeMemoryHost<T> host;

        public LegacyNativeMemoryOptimizer(LegacyNativeMemoryHost<T> host) => this.host = host;

        /// <summary>Enables the profile privilege and purges the system memory lists.</summary>
        public void Run() => throw new NotImplementedException();

        public static WindowsIdentity OpenPrivilegeIdentity() =>
            WindowsIdentity.GetCurrent(TokenAccessLevels.AdjustPrivileges | TokenAccessLevels.Query);
    }

    internal static class LegacyMemoryOptimizationOperation
    {
        /// <summary>Optimizes in process when elevated, else through the elevated helper; returns the bytes freed.</summary>
        public static long Execute(bool isElevated, Func<long> readAvailable, Action optimize, Func<int> runElevated) => throw new NotImplementedException();

        /// <summary>The elevated helper's exit code.</summary>
        public static int ExecuteHelper(Func<long> readAvailable, Action optimize) => throw new NotImplementedException();

        /// <summary>Applies every memory-list command inside one acquired privilege scope.</summary>
        public static void ExecuteCommands(Func<IDisposable> acquire, Func<int, int> apply) => throw new NotImplementedException();
    }
}
