/*
 * Declares the Windows calls for privilege lookup, token adjustment and NtSetSystemInformation,
 * and wires them as delegates into a PCLCS.LegacyNativeMemoryOptimizer host, which drives them
 * when Run is called. ExecuteCommands and OpenPrivilegeIdentity forward directly to the legacy
 * types.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace PCL
{
    internal sealed class NativeMemoryOptimizer
    {
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern bool LookupPrivilegeValueW(string SystemName, string Name, ref long Luid);

        /// <summary>
        /// Capture overload: it receives the previous privilege state and its length so the token
        /// can be put back later.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, ExactSpelling = true,
                   EntryPoint = "AdjustTokenPrivileges")]
        private static extern bool AdjustTokenPrivilegesCapture(
            IntPtr Token, bool DisableAllPrivileges, ref PrivilegeToken NewState,
            uint BufferLength, ref PrivilegeToken PreviousState, ref uint ReturnLength);

        /// <summary>
        /// Restore overload: it passes raw pointers for the previous-state and length arguments,
        /// which lets callers supply null when the old state is not needed.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, ExactSpelling = true,
                   EntryPoint = "AdjustTokenPrivileges")]
        private static extern bool AdjustTokenPrivilegesRestore(
            IntPtr Token, bool DisableAllPrivileges, ref PrivilegeToken NewState,
            uint BufferLength, IntPtr PreviousState, IntPtr ReturnLength);

        [DllImport("ntdll.dll", ExactSpelling = true)]
        private static extern int NtSetSystemInformation(
            int InformationClass, ref int Command, uint InformationLength);

        /// <summary>
        /// LookupPrivilegeValueW writes the privilege LUID straight into the Luid field of the
        /// caller's struct through the ref argument.
        /// </summary>
        private static bool Lookup(string SystemName, string Name, ref PrivilegeToken State)
        {
            return LookupPrivilegeValueW(SystemName, Name, ref State.Luid);
        }

        /// <summary>
        /// Mirrors a TOKEN_PRIVILEGES holding one LUID_AND_ATTRIBUTES entry. Pack = 4 keeps the
        /// 8-byte Luid at offset 4, matching the native layout, so the struct is 16 bytes; default
        /// alignment would push Luid to offset 8 and make it 24.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct PrivilegeToken
        {
            public uint PrivilegeCount;
            public long Luid;
            public uint Attributes;
        }

        /// <summary>
        /// The host exposes the struct and the native entry points to the generic backend, which
        /// never sees the PrivilegeToken layout directly.
        /// </summary>
        private static readonly PCLCS.LegacyNativeMemoryOptimizer<PrivilegeToken> Backend =
            new PCLCS.LegacyNativeMemoryOptimizer<PrivilegeToken>(
                new PCLCS.LegacyNativeMemoryHost<PrivilegeToken>
                {
                    CreateToken = delegate(uint Count, uint Attributes)
                    {
                        return new PrivilegeToken
                        {
                            PrivilegeCount = Count,
                            Attributes = Attributes
                        };
                    },
                    Count = State => State.PrivilegeCount,
                    Lookup = Lookup,
                    Capture = AdjustTokenPrivilegesCapture,
                    Restore = AdjustTokenPrivilegesRestore,
                    Apply = NtSetSystemInformation
                });

        private NativeMemoryOptimizer() { }

        internal static void Run()
        {
            Backend.Run();
        }

        internal static void ExecuteCommands(Func<IDisposable> Acquire, Func<int, int> Apply)
        {
            PCLCS.LegacyMemoryOptimizationOperation.ExecuteCommands(Acquire, Apply);
        }

        internal static WindowsIdentity OpenPrivilegeIdentity()
        {
            return PCLCS.LegacyNativeMemoryOptimizer<PrivilegeToken>.OpenPrivilegeIdentity();
        }
    }
}
