/*
 * Holds the fixed data for the credits and legal information: who is credited and for what,
 * third-party licence notices, project and legal text, and the links attached to each. Every
 * member is a static readonly array built once before the class is first used. The readonly
 * keyword only stops a field being pointed at another array, so the array elements could still be
 * assigned by code that holds them. The three nested records describe one link, one credited entry
 * with an optional action link, and one licence with its list of links.
 */
namespace PCL;

/// <summary>
/// The author entry for the running build stores its info with the literal %VERSION% token and a
/// Link that has no address. This class neither substitutes the token nor gives that link a target.
/// </summary>
internal static class AboutContent
{
    /// <summary>
    /// 鸣谢项目组的各个成员。
    /// </summary>
    internal readonly static Credit[] Authors = new Credit[] {
        new("evlavio", "PCL 原作者", "/PCL_Max;component/Images/Heads/FenriRen.jpg", Action: new Link("支持原作者", "https://launcher-site.example/afd/a/FenriRen")),
        new("TeldaRa", "PCL 协力开发者", "/PCL_Max;component/Images/Heads/TeldaRa.png"),
        new("torranor", "PCL_Max 维护者 · 功能与体验改进", "/PCL_Max;component/Images/Branding/LivingPCL-256.png", Action: new Link("GitHub 主页", "https://github.com/torranor")),
        new("PCL_Max", "当前版本：%VERSION%", "/PCL_Max;component/Images/Branding/LivingPCL-256.png", Action: new Link("检查更新")),
    };

    /// <summary>
    /// 鸣谢资源组件的各个成员。
    /// </summary>
    internal readonly static Credit[] Credits = new Credit[] {
        new("Kestrel42", "提供 BMCLAPI 镜像源和 Forge 安装工具，详见 https://bmclapi.example", "/PCL_Max;component/Images/Heads/Kestrel42.png", Action: new Link("赞助镜像源", "https://launcher-site.example/afd/a/Kestrel42")),
        new("MC 百科", "提供了 Mod 名称的中文翻译和更多相关信息！", "/PCL_Max;component/Images/Heads/wiki.png", Action: new Link("打开百科", "https://www.mcmod.cn")),
        new("Quill07", "提供了 MCIM 社区资源镜像源和帮助库图床！", "/PCL_Max;component/Images/Heads/Quill07.png", Action: new Link("MCIM 主页", "https://github.com/mcmod-info-mirror")),
        new("EasyTier", "提供了联机模块！", "/PCL_Max;component/Images/Heads/EasyTier.png", Action: new Link("GitHub 页面", "https://github.com/EasyTier/EasyTier")),
        new("重庆大学开源软件镜像站", "提供了 PCL 启动器及 Minecraft 部分开源项目的镜像分发！", "/PCL_Max;component/Images/Heads/ChongQing.png", Action: new Link("打开镜像站", "https://mirrors.cqu.edu.cn/")),
        new("Tern88", "提供了 Java Launch Wrapper 和一些重要服务支持！", "/PCL_Max;component/Images/Heads/Tern88.png"),
        new("Rowan", "设计并制作了 PCL 图标，让我从做图标的水深火热中得到了解脱……", "/PCL_Max;component/Images/Heads/Rowan.png"),
        new("Mo_Yun", "在内测中找出了一大堆没人想得到的诡异 Bug，有非同寻常的 Bug 体质", "/PCL_Max;component/Images/Heads/Mo_Yun.jpg"),
        new("Minecraft 中文论坛", "虽然已经关站了，但感谢此前提供了 MCBBS 镜像源……", "/PCL_Max;component/Images/Heads/MCBBS.png"),
        new("PCL 内群的各位", "感谢内群的沙雕网友们这么久以来对我和 PCL 的支持与鼓励！", "/PCL_Max;component/Images/Heads/PCL2.png"),
    };

    /// <summary>
    /// 允许自由复制/修改/分发的许可证。
    /// </summary>
    internal readonly static License[] Licenses = new License[] {
        new("Java Launch Wrapper 1.4.4", """
            Copyright © 2022 Tern88
            Licensed under the MIT License.
            """, [
                new("查看来源网站", "https://git.example/Tern88/java_launch_wrapper/releases/tag/v1.4.4"),
                new("查看许可文档", "https://git.example/Tern88/java_launch_wrapper/blob/da6121dcf3c5d0f1f02be402b1fbbfdd9e07e095/LICENCE"),
                ]),
        new("LWJGL Unsafe Agent 2.0", """
            Copyright © 2026 Corvid
            Licensed under the Apache License, Version 2.0.
            """, [
                new("查看来源网站", "https://github.com/HMCL-dev/lwjgl-unsafe-agent/releases/tag/2.0"),
                new("查看许可文档", "https://www.apache.org/licenses/LICENSE-2.0"),
                ]),
        new("Newtonsoft.Json", """
            Copyright © 2007 Jonas Whitfield
            Licensed under the MIT License.
            """, [
                new("查看来源网站", "https://www.newtonsoft.com/json"),
                new("查看许可文档", "https://opensource.org/licenses/MIT"),
                ]),
        new("NAudio", """
            Copyright © 2015 Miles Hart (miles.hart@mail.example)
            Licensed under the Microsoft Public License (Ms-PL).
            """, [
                new("查看来源网站", "https://github.com/naudio/NAudio"),
                new("查看许可文档", "https://github.com/naudio/NAudio/blob/f98664ba3d5966a736dd5cf45329e542be5fece8/license.txt"),
                ]),
        new("Ookii.Dialogs", """
            Copyright © 2009 Stefan Vries (Ookii.org)
            Licensed under the BSD 3-Clause License.
            """, [
                new("查看来源网站", "https://www.ookii.org/Software/Dialogs/"),
                new("查看许可文档", "https://git.example/ookii-dialogs-wpf/blob/master/LICENSE"),
                ]),
        new("Iconmonstr", """
            Copyright © 2019 iconmonstr (Anton Keller)
            """, [
                new("查看来源网站", "https://iconmonstr.com/"),
                new("查看许可文档", "https://iconmonstr.com/license/"),
                ]),
        new("libwebp wrapper for .NET", """
            Copyright © 2012 Imazen
            Licensed under the MIT License.
            """, [
                new("查看来源网站", "https://github.com/imazen/libwebp-net"),
                new("查看许可文档", "https://github.com/imazen/libwebp-net/blob/master/LICENSE.txt"),
                ]),
        new("Iconfont", """
            Copyright © ALIMAMA MUX, powered by alimama THX.
            """, [
                new("查看来源网站", "https://www.iconfont.cn/"),
                ]),
        new("ThrottleDebounce", """
            Copyright © 2026 Bram Holt
            Licensed under the Apache License, Version 2.0.
            """, [
                new("查看来源网站", "https://git.example/ThrottleDebounce"),
                new("查看许可文档", "https://licenses.nuget.org/Apache-2.0"),
                ]),
        new("CacheCow", """
            Copyright © Arash Tehrani
            Licensed under the MIT License.
            """, [
                new("查看来源网站", "https://git.example/CacheCow"),
                new("查看许可文档", "https://licenses.nuget.org/MIT"),
                ]),
        new("Transformer Discovery Service 1.0", """
            Copyright © 2020 Wei Zhao <wei.zhao@mail.example> and contributors
            Licensed under the GNU General Public License, Version 3 or later, with additional terms.
            本组件不提供任何担保，可依 GPL 复制、修改及再分发；完整许可与对应源码随程序提供。
            """, Actions: [
                new("查看来源网站", "https://github.com/HMCL-dev/HMCL/tree/7c510f9fb8655598a26b1b5937bcb0046d0960d4/HMCLTransformerDiscoveryService"),
                new("查看许可文档", "https://github.com/HMCL-dev/HMCL/blob/7c510f9fb8655598a26b1b5937bcb0046d0960d4/LICENSE"),
                new("保存对应源码", Address: null),
                ]),
        new("Markdig", """
            Copyright © 2016–2026 Adrien Moreau
            Licensed under the BSD 2-Clause License.
            """, []),
        new("MeloongCore", """
            MeloongCore contributors
            Licensed under the Apache License, Version 2.0.
            """, []),
        new(".NET runtime / CoreCLR", """
            Copyright © .NET Foundation and Contributors
            Licensed under the MIT License.
            """, []),
    };

    /// <summary>
    /// PCL_Max 项目说明。
    /// </summary>
    internal readonly static string[] ProjectText = new string[] {
        "PCL_Max 是基于 PCL 开源项目的第三方修改版本，由 torranor 维护。源码基线与逆向参考说明见项目 NOTICE。",
        "本项目确认原创的独立源码采用 MPL-2.0；继承的 PCL 代码、混合来源及第三方组件保留各自许可。具体范围和完整协议可在本页下方离线查看。",
        "CurseForge 第三方 API 申请已获批。" + '\n' + "本版已接入正式 API Key。",
    };

    /// <summary>
    /// Unlike the caption-only links elsewhere in this class, each of these has both a caption and
    /// an address.
    /// </summary>
    internal readonly static Link[] ProjectLinks = new Link[] {
        new("项目仓库", "https://github.com/torranor/PCL-Max"),
        new("PCL 原作仓库", "https://git.example/original-dev/PCL"),
    };

    /// <summary>
    /// The entries read as heading and body pairs: index 0 heads index 1 and index 2 heads index 3.
    /// Adding a char to a string appends the char's text, so each body is still one string. The
    /// second entry separates its lines with '\n' but the fourth uses '\r', so code that splits
    /// these into lines has to handle both separators.
    /// </summary>
    internal readonly static string[] LegalText = new string[] {
        "隐私声明与个人信息保护政策",
        "PCL_Max 已移除匿名遥测上报功能，不向 PCL 作者或本项目发送此类统计与错误报告。" + '\n' + "微软登录、资源下载和 GitHub 更新检查仍会按相应功能发起网络请求。",
        "其他信息",
        "Copyright © sydatix" + '\r' +
        "计算机软件著作权登记号：2020SR0875133" + '\r' +
        "违法违规行为举报投诉邮箱：admin@launcher-site.example" + '\r' +
        "非 MINECRAFT 官方产品。未经 MOJANG 或 MICROSOFT 批准，也不与 MOJANG 或 MICROSOFT 关联。",
    };

    /// <summary>
    /// The first two addresses share the same page and differ only in their fragment.
    /// </summary>
    internal readonly static Link[] LegalLinks = new Link[] {
        new("用户协议与免责声明", "https://docs.example/legal#anchor-RnU9"),
        new("PCL 分发有限许可", "https://docs.example/legal#anchor-X0bo"),
        new("原作源代码", "https://git.example/original-dev/PCL"),
    };

    /// <summary>
    /// A single paragraph with no line separators, unlike the project and legal text.
    /// </summary>
    internal readonly static string[] OfflineText = new string[] {
        "包含 PCLLF 原创代码的 MPL-2.0 范围、PCL／第三方来源与完整许可，以及仍待核实的授权项目。对应源码可从项目仓库按发行标签或提交取得。",
    };

    /// <summary>
    /// The empty collection expression gives a zero-length array, not null, so code that enumerates
    /// it sees no links and needs no null check.
    /// </summary>
    internal readonly static Link[] OfflineLinks = [];

    /// <summary>
    /// Address defaults to null, which leaves a Link with only its caption, as with the update
    /// check and the save-source action. As a positional record, two Links with the same caption
    /// and address compare equal.
    /// </summary>
    internal sealed record Link(string Caption, string? Address = null);

    /// <summary>
    /// Action is optional, and entries that omit it get null. Image holds a component resource path
    /// in pack URI form rather than a file system path.
    /// </summary>
    internal sealed record Credit(string Name, string Info, string Image, Link? Action = null);

    internal sealed record License(string Name, string Copyright, Link[] Actions);
}
