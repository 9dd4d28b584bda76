using System.Windows.Media;
using System.Windows.Media.Imaging;
using PCLCS.Applications;
using PCL;

namespace PCL;

/// <summary>
/// 皮肤库所针对的账号。
/// </summary>
public sealed record SkinLibraryTarget(AccountProvider Provider, string Name, string? ProfileId, string? Server);

/// <summary>
/// 库界面里的一个目标账号。
/// </summary>
public sealed record SkinLibraryAccount(
        SkinLibraryTarget Target,
        ImageSource? Avatar,
        bool CanImportCurrent,
        OfflineSkinAppearance? OfflineAppearance,
        Uri? Wardrobe);

/// <summary>单条记录的预览：皮肤图、头像与模型。</summary>
public sealed record SkinLibraryPreview(BitmapSource Texture, BitmapSource Avatar, SkinModel Model);
