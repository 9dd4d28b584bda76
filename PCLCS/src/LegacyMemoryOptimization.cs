using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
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
        public void Run()
        {
            using var identity = OpenPrivilegeIdentity();
            var token = host.CreateToken(1, 2); // SE_PRIVILEGE_ENABLED
            if (!host.Lookup(null, "SeProfileSingleProcessPrivilege", ref token)) throw new Win32Exception(Marshal.GetLastWin32Error());
            // 80: SystemMemoryListInformation.
            LegacyMemoryOptimizationOperation.ExecuteCommands(() => Enable(identity.Token, token), command => host.Apply(80, ref command, 4));
        }

        /// <summary>Enables the privilege; disposing restores the previous state when there was one.</summary>
        private IDisposable Enable(IntPtr handle, T token)
        {
            var previous = host.CreateToken(0, 0);
            uint length = 0;
            // ERROR_NOT_ALL_ASSIGNED (1300): the call succeeds but the account lacks the privilege.
            if (!host.Capture(handle, false, ref token, (uint)Marshal.SizeOf<T>(), ref previous, ref length) || Marshal.GetLastWin32Error() == 1300)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return new Scope(() => { if (host.Count(previous) > 0) host.Restore(handle, false, ref previous, 0, IntPtr.Zero, IntPtr.Zero); });
        }

        private sealed class Scope(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }

        public static WindowsIdentity OpenPrivilegeIdentity() =>
            WindowsIdentity.GetCurrent(TokenAccessLevels.AdjustPrivileges | TokenAccessLevels.Query);
    }

    internal static class LegacyMemoryOptimizationOperation
    {
        /// <summary>The argument that starts the program as the elevated helper.</summary>
        public const string HelperArgument = "--memory-optimize";

        /// <summary>Optimizes in process when elevated, else through the elevated helper; returns the bytes freed.</summary>
        public static long Execute(bool isElevated, Func<long> readAvailable, Action optimize, Func<int> runElevated)
        {
            if (!isElevated)
            {
                // The helper reports the freed MB as its exit code, or -1 when it failed.
                var code = runElevated();
                if (code < 0) throw new InvalidOperationException("内存优化失败，请查看日志");
                return code * 1048576L;
            }
            var before = readAvailable();
            optimize();
            return Math.Max(0, readAvailable() - before);
        }

        /// <summary>The elevated helper's exit code: the freed MB, or -1 (FailedExitCode) on failure.</summary>
        public static int ExecuteHelper(Func<long> readAvailable, Action optimize)
        {
            try { return (int)Math.Min(int.MaxValue, Execute(true, readAvailable, optimize, null) / 1048576); }
            catch (Exception ex) { Logger.Warn(ex, "内存优化失败"); return -1; }
        }

        /// <summary>Applies every memory-list command inside one acquired privilege scope; a failed status throws.</summary>
        public static void ExecuteCommands(Func<IDisposable> acquire, Func<int, int> apply)
        {
            using var scope = acquire();
            // Empty working sets, flush the modified list, purge the standby list and its low-priority part.
            foreach (var command in new[] { 2, 3, 4, 5 })
            {
                var status = apply(command);
                if (status != 0) throw new InvalidOperationException($"内存列表命令 {command} 失败：0x{status:X8}");
            }
        }
    }
}
