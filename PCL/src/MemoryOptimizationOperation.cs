/*
 * Thin forwarding layer over PCLCS.LegacyMemoryOptimizationOperation. Execute passes the elevation
 * flag together with delegates that read available memory, perform the optimization and launch an
 * elevated run. ExecuteHelper passes only the read and optimize delegates.
 */
using System;

namespace PCL
{
    internal sealed class MemoryOptimizationOperation
    {
        internal const int FailedExitCode = -1;
        private MemoryOptimizationOperation() { }

        internal static long Execute(bool IsElevated, Func<long> ReadAvailable,
                                     Action Optimize, Func<int> RunElevated)
        {
            return PCLCS.LegacyMemoryOptimizationOperation.Execute(
                IsElevated, ReadAvailable, Optimize, RunElevated);
        }

        internal static int ExecuteHelper(Func<long> ReadAvailable, Action Optimize)
        {
            return PCLCS.LegacyMemoryOptimizationOperation.ExecuteHelper(
                ReadAvailable, Optimize);
        }
    }
}
