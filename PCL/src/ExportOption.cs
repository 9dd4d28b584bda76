namespace PCL;

/// <summary>
/// 导出整合包选项。
/// </summary>
public class ExportOption : PCLCS.ModpackExportOptionData;
