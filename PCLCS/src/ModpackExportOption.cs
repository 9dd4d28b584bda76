namespace PCLCS;

/// <summary>整合包导出页上的一个选项。</summary>
public class ModpackExportOptionData
{
}
