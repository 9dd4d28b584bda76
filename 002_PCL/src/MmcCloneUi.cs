using static PCL.ModMinecraft;

namespace PCL;

/// <summary>
/// MMC 格式实例的克隆流程。
/// </summary>
internal static class MmcCloneUi
{
    internal static void Start(McInstance Instance, string NewName, InstanceCloneOptions Options) => throw new NotImplementedException();
}
