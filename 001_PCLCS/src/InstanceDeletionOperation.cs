using System;

namespace PCLCS
{
    /// <summary>
    /// 版本删除的进行状态；启动器退出（如自更新）前要先占住它，免得删除做到一半被打断。
    /// </summary>
    internal static class InstanceDeletionOperation
    {
        /// <summary>True while any instance deletion runs.</summary>
        public static bool HasActiveOperations => throw new NotImplementedException();

        /// <summary>
        /// Null while deletions run; otherwise a reservation that blocks new deletions until it is
        /// disposed.
        /// </summary>
        public static IDisposable? TryReserveShutdown() => throw new NotImplementedException();
    }
}
