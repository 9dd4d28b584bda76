/*
 * Represents a resource project from CurseForge or Modrinth. The project's data and comparison
 * logic live in the base model class. JSON construction passes the catalog's project services to
 * that base, and lookups by ID go through the catalog pipeline. Equality and the == operators all
 * end in the base comparison.
 */
using PCLCS;
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace PCL;

public class ResourceProject : PCLCS.ResourceProjectModelData
{
    // 构造函数

    /// <summary>
    /// 通过 JSON 解析项目数据。
    /// </summary>
    public ResourceProject(Newtonsoft.Json.Linq.JObject Data) : base(Data, ResourceCatalogRuntime.ProjectServices) { }

    /// <summary>
    /// 通过项目 ID 创建项目实例，请求将会发送至 CurseForge 或 Modrinth。
    /// </summary>
    /// <exception cref="Exception">无此项目。</exception>
    public static ResourceProject FromProjectId(string ProjectId, ResourcePlatforms Platform)
        => ResourceCatalogRuntime.Pipeline.FromProjectId(ProjectId, Platform);

    /// <summary>
    /// 通过项目 ID 批量创建项目实例，不会返回已失效的项目。
    /// </summary>
    public static IEnumerable<ResourceProject> FromProjectIds(IEnumerable<string> ProjectIds, ResourcePlatforms Platform)
        => ResourceCatalogRuntime.Pipeline.FromProjectIds(ProjectIds, Platform);

    // 比较相等性

    public bool IsLike(ResourceProject Project) => base.IsLike(Project);
    /// <summary>
    /// Any object that is not a ResourceProject becomes null before the base comparison runs.
    /// </summary>
    public override bool Equals(object? Obj) => base.Equals(Obj as ResourceProject);
    public override int GetHashCode() => base.GetHashCode();
    /// <summary>
    /// EqualityComparer.Default handles null operands first, then calls the Equals override above.
    /// </summary>
    public static bool operator ==(ResourceProject? Left, ResourceProject? Right) => EqualityComparer<ResourceProject>.Default.Equals(Left, Right);
    public static bool operator !=(ResourceProject? Left, ResourceProject? Right) => !(Left == Right);

    // 已加载实例的缓存
    protected internal static Dictionary<string, ResourceProject> Cache = new();
}
