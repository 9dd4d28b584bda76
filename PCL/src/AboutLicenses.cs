/*
 * Reads text resources embedded in the application under a Licenses folder, and packs one
 * component's source files into a ZIP archive. A JSON manifest lists which resources go into the
 * archive. Saving builds the whole archive in memory first, then asks for a target file, copies
 * the archive there and reports success or failure as a hint.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace PCL;

internal static class AboutLicenses
{
    internal static string Read(string name)
    {
        using var stream = Open(name);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// A null result from GetResourceStream becomes an InvalidOperationException that names the
    /// missing resource.
    /// </summary>
    private static Stream Open(string name) =>
        System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/PCL_Max;component/Licenses/" + name))?.Stream
        ?? throw new InvalidOperationException("Missing embedded license/source resource: " + name);

    internal static void WriteTransformerSource(Stream output)
    {
        // Passing true for leaveOpen keeps the caller's stream usable after disposal. The central
        // directory is written only when the archive is disposed at the end of this method.
        using var archive = new ZipArchive(output, ZipArchiveMode.Create, true);
        void AddFile(string path)
        {
            using var source = Open("HMCLTransformerDiscoveryService/" + path);
            using var stream = archive.CreateEntry(path).Open();
            source.CopyTo(stream);
        }
        // The manifest is stored first, then each listed path, which serves as both the resource
        // subpath and the entry name.
        using var document = JsonDocument.Parse(Read("HMCLTransformerDiscoveryService/source-manifest.json"));
        AddFile("source-manifest.json");
        foreach (var item in document.RootElement.GetProperty("files").EnumerateArray()) AddFile(item.GetProperty("path").GetString()!);
    }

    internal static void SaveTransformerSource()
    {
        try
        {
            // Building the archive before the dialog means a missing resource fails before any
            // file is created.
            using var buffer = new MemoryStream();
            WriteTransformerSource(buffer);
            var path = MeloongCore.Wpf.Dialogs.SaveFile(
                "保存组件对应源码", "HMCLTransformerDiscoveryService-1.0-source.zip", null,
                new (string, string)[] { ("zip", "ZIP 压缩文件") });
            // A null path means the dialog returned no file, so the method returns without a hint.
            if (path is null) return;
            using var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            // Writing left the buffer positioned at its end, so it must be rewound before copying.
            buffer.Position = 0;
            buffer.CopyTo(output);
            ModMain.Hint("已保存 Transformer Discovery Service 对应源码。", ModMain.HintType.Green, true);
        }
        catch (Exception ex) { ModMain.Hint("保存组件对应源码失败：" + ex.Message, ModMain.HintType.Red, true); }
    }
}
