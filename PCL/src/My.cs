/*
 * Reads free physical memory through the Win32 GlobalMemoryStatusEx call and exposes it as
 * Computer.Info.AvailablePhysicalMemory, next to a shortcut to the current WPF Application. Each
 * access fills a fresh struct, so the value is current every time it is read.
 */
using System.Runtime.InteropServices;

namespace PCL.My;

internal static class MyWpfExtension
{
    internal static System.Windows.Application Application => System.Windows.Application.Current;

    internal static class Computer
    {
        internal static class Info
        {
            [StructLayout(LayoutKind.Sequential)]
            private struct MemoryStatus
            {
                public uint Length, MemoryLoad;
                public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
            }

            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern bool GlobalMemoryStatusEx(ref MemoryStatus Status);

            private static MemoryStatus Read()
            {
                // The call expects Length to hold the struct's size before it runs.
                var Status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
                if (!GlobalMemoryStatusEx(ref Status)) throw new System.ComponentModel.Win32Exception();
                return Status;
            }

            internal static ulong AvailablePhysicalMemory => Read().AvailPhys;
        }
    }
}
