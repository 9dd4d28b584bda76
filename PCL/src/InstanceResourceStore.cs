/*
 * Exposes resource-folder operations for a game instance by forwarding to shared helpers,
 * converting InstanceResourceKind to an int before each call. It also supplies the pieces the
 * helpers take as callbacks: WPF image decoding into each entry's Icon, flattening of line endings
 * in text, and PathUtils.RemoveExtendedPrefix as the path-cleanup function. Scanning creates
 * InstanceResourceEntry objects through a factory and fills their icons through those callbacks,
 * while rename, import, export and delete all go through one static Transactions instance.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MeloongCore;
using Imazen.WebP;

namespace PCL;

internal sealed class InstanceResourceEntry : PCLCS.InstanceResourceEntryData
{
    /// <summary>
    /// Nullable because LoadImage and DecodeImage both return a nullable bitmap; the scan and
    /// pack-info callbacks are what assign it.
    /// </summary>
    public ImageSource? Icon;
}

internal sealed class InstanceResourceStore
{
    /// <summary>
    /// One instance serves every transaction method below and is built with the same prefix-removal
    /// function passed to the path checks.
    /// </summary>
    private static readonly PCLCS.InstanceResourceTransactions Transactions = new(PathUtils.RemoveExtendedPrefix);

    internal static string Title(InstanceResourceKind Kind)
    {
        return PCLCS.InstanceResourceKindRules.Title((int)Kind);
    }

    internal static string FolderName(InstanceResourceKind Kind)
    {
        return PCLCS.InstanceResourceKindRules.FolderName((int)Kind);
    }

    internal static string Root(string GameFolder, InstanceResourceKind Kind)
    {
        // Path.Combine joins the game folder with the kind's folder name; if that name were
        // rooted, Combine would return it alone and ignore GameFolder.
        return System.IO.Path.Combine(GameFolder, FolderName(Kind));
    }

    private static string Normalize(string Value)
    {
        return PCLCS.InstanceResourcePaths.Normalize(Value, PathUtils.RemoveExtendedPrefix);
    }

    internal static void EnsureWithin(string Root, string FileName, bool AllowRoot = false)
    {
        // AllowRoot is passed through unchanged; ValidateEntry below calls this with its default
        // of false.
        PCLCS.InstanceResourcePaths.EnsureWithin(Root, FileName, AllowRoot, PathUtils.RemoveExtendedPrefix);
    }

    internal static string SafeName(string Value)
    {
        return PCLCS.InstanceResourceNameRules.SafeName(Value);
    }

    internal static void DeleteStage(string Root, string Stage)
    {
        Transactions.DeleteStage(Root, Stage);
    }

    internal static void ValidatePackage(string FileName, InstanceResourceKind Kind)
    {
        PCLCS.InstanceResourcePackageRules.ValidatePackage(FileName, (int)Kind);
    }

    private static bool AcceptFile(InstanceResourceKind Kind, string FileName)
    {
        return PCLCS.InstanceResourceFileRules.AcceptFile((int)Kind, FileName);
    }

    internal static System.Collections.Generic.List<InstanceResourceEntry> Scan(string Root,
                                                                                string Folder,
                                                                                InstanceResourceKind Kind,
                                                                                CancellationToken Token)
    {
        // Same as ScanCached with a null cache argument.
        return ScanCached(Root, Folder, Kind, Token, null);
    }

    internal static System.Collections.Generic.List<InstanceResourceEntry> ScanCached(string Root,
                                                                                      string Folder,
                                                                                      InstanceResourceKind Kind,
                                                                                      CancellationToken Token,
                                                                                      PCLCS.InstanceResourceScanCache<InstanceResourceEntry>? Cache)
    {
        // The two image callbacks handle a file path and an open stream respectively, and both
        // store the decoded bitmap in the entry's Icon; the text callback turns each line ending
        // into a space so multi-line text shows on one line. The folder-name literal is the same
        // string as MapDownloadInstaller.DownloadFolderName.
        return PCLCS.InstanceResourceCatalog.ScanCached<InstanceResourceEntry>(
            Root,
            Folder,
            (int)Kind,
            Token,
            "PCLLFWorldDownload",
            () => new InstanceResourceEntry(),
            (Item, FileName, Width) => Item.Icon = LoadImage(FileName, Width),
            (Item, Input, Width) => Item.Icon = DecodeImage(Input, Width),
            Value => Value.ReplaceLineEndings(" "),
            PathUtils.RemoveExtendedPrefix,
            Cache);
    }

    private static string FormatSize(long Size)
    {
        return PCLCS.InstanceResourceDetailsRules.FormatSize(Size);
    }

    private static void ReadPackInfo(InstanceResourceEntry Entry, ref string Detail)
    {
        // Uses the same image and text callbacks as ScanCached; Detail is passed by ref so the
        // helper can replace the caller's string.
        PCLCS.InstanceResourceCatalog.ReadPackInfo<InstanceResourceEntry>(
            Entry,
            ref Detail,
            (Item, FileName, Width) => Item.Icon = LoadImage(FileName, Width),
            (Item, Input, Width) => Item.Icon = DecodeImage(Input, Width),
            Value => Value.ReplaceLineEndings(" "));
    }

    internal static BitmapSource? LoadImage(string FileName, int Width)
    {
        // Hands InstanceResourceImages.Decode to the generic loader as its decoder, so file and
        // stream images share one decoding path.
        return PCLCS.InstanceResourceCatalog.LoadImage<BitmapSource?>(FileName, Width, PCLCS.InstanceResourceImages.Decode);
    }

    private static BitmapSource? DecodeImage(Stream Stream, int Width)
    {
        return PCLCS.InstanceResourceImages.Decode(Stream, Width);
    }

    internal static void ValidateEntry(string Root, InstanceResourceEntry Entry)
    {
        // The lambda calls EnsureWithin without AllowRoot, so every containment check made during
        // validation uses the default of false.
        PCLCS.InstanceResourceEntryValidator.ValidateEntry(
            Root,
            Entry,
            (Parent, FileName) => EnsureWithin(Parent, FileName));
    }

    internal static string Rename(string Root, InstanceResourceEntry Entry, string NewName)
    {
        return Transactions.Rename(Root, Entry, NewName);
    }

    internal static string ImportFile(string Root,
                                      string Folder,
                                      InstanceResourceKind Kind,
                                      string Source,
                                      CancellationToken Token)
    {
        // Kind is cast to int here as in every other forwarding method, so the enum's numeric
        // values must match what the shared rules expect.
        return Transactions.ImportFile(Root, Folder, (int)Kind, Source, Token);
    }

    internal static string ImportWorld(string Root, string Source, string Name, CancellationToken Token)
    {
        return Transactions.ImportWorld(Root, Source, Name, Token);
    }

    internal static string ImportFolder(string Root,
                                        string Folder,
                                        InstanceResourceKind Kind,
                                        string Source,
                                        string Name,
                                        CancellationToken Token)
    {
        return Transactions.ImportFolder(Root, Folder, (int)Kind, Source, Name, Token);
    }

    internal static void Export(string Root,
                                InstanceResourceEntry Entry,
                                string Destination,
                                CancellationToken Token)
    {
        Transactions.Export(Root, Entry, Destination, Token);
    }

    /// <summary>
    /// Items is handed over as a lazy sequence; the helper decides when it is enumerated and how
    /// the token stops the batch.
    /// </summary>
    internal static void ExportMany(string Root,
                                    System.Collections.Generic.IEnumerable<InstanceResourceEntry> Items,
                                    string Folder,
                                    CancellationToken Token)
    {
        Transactions.ExportMany(Root, Items, Folder, Token);
    }

    internal static void DeleteMany(string Root,
                                    System.Collections.Generic.IEnumerable<InstanceResourceEntry> Items,
                                    CancellationToken Token)
    {
        Transactions.DeleteMany(Root, Items, Token);
    }
}
