namespace PCLCS.Applications
{
    /// <summary>
    /// 账号来源：离线、微软，或第三方验证服务器。
    /// </summary>
    public enum AccountProvider
    {
        Offline,
        Microsoft,
        AuthServer
    }

    /// <summary>
    /// 皮肤模型：经典（Steve）或纤细（Alex）。
    /// </summary>
    public enum SkinModel
    {
        Classic,
        Slim
    }

    /// <summary>
    /// 离线账号所选的皮肤外观。
    /// </summary>
    public class OfflineSkinAppearance
    {
    }
}
