/*
 * Text-input checks in which each rule returns "" when the input passes and an error message
 * otherwise. LegacyValidation.Validate runs rules in the given order and stops at the first
 * message. The file-name, folder-name and folder-path rules share LegacyNameRules for Windows
 * naming limits and, optionally, characters Minecraft rejects. The name rules then look for a
 * clash with entries on disk.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace PCLCS.Validation
{
    /// <summary>
    /// 文本检查项：通过时返回空字符串，否则返回错误提示。
    /// </summary>
    public abstract class LegacyValidationRule
    {
        /// <summary>
        /// Returns "" on success; any non-empty string is the message to show.
        /// </summary>
        public abstract string Validate(string Str);
    }

    internal static class LegacyValidation
    {
        /// <summary>The first error in rule order, or "" when every rule passes.</summary>
        public static string Validate(string Text, IEnumerable<LegacyValidationRule> Rules)
        {
            foreach (var Rule in Rules)
            {
                var Result = Rule.Validate(Text);
                // Both null and "" count as a pass, so later rules still run.
                if (!string.IsNullOrEmpty(Result)) return Result;
            }
            return "";
        }
    }

    internal sealed class LegacyValidateNullable : LegacyValidationRule
    {
        /// <summary>
        /// Only null fails; "" passes.
        /// </summary>
        public override string Validate(string? Str) => Str is null ? "输入内容不能为空！" : "";
    }

    internal sealed class LegacyValidateNullOrEmpty : LegacyValidationRule
    {
        /// <summary>
        /// Fails on null or ""; "   " passes.
        /// </summary>
        public override string Validate(string? Str) => string.IsNullOrEmpty(Str) ? "输入内容不能为空！" : "";
    }

    internal sealed class LegacyValidateNullOrWhiteSpace : LegacyValidationRule
    {
        /// <summary>
        /// Also fails on input made only of whitespace.
        /// </summary>
        public override string Validate(string? Str) => string.IsNullOrWhiteSpace(Str) ? "输入内容不能为空！" : "";
    }

    internal sealed class LegacyValidateHttp : LegacyValidationRule
    {
        /// <summary>
        /// "" passes so the field stays optional, and the scheme is matched case-insensitively;
        /// pair it with a non-empty rule to require a value.
        /// </summary>
        public override string Validate(string Str) =>
            Str == "" || Str.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || Str.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                ? "" : "输入的网址应以 http:// 或 https:// 开头！";
    }

    internal sealed class LegacyValidateFunc(Func<string, string?> F) : LegacyValidationRule
    {
        /// <summary>
        /// A null result from F counts as a pass.
        /// </summary>
        public override string Validate(string Str) => F(Str) ?? "";
    }

    internal sealed class LegacyValidateRegex : LegacyValidationRule
    {
        public string? Regex { get; set; }
        public string? ErrorDescription { get; set; }

        public LegacyValidateRegex() { }
        public LegacyValidateRegex(string Regex, string ErrorDescription)
        {
            this.Regex = Regex;
            this.ErrorDescription = ErrorDescription;
        }

        /// <summary>
        /// IsMatch searches anywhere in the input unless the pattern is anchored, so "[0-9]"
        /// accepts "a1"; a null input is tested as "".
        /// </summary>
        public override string Validate(string Str) =>
            System.Text.RegularExpressions.Regex.IsMatch(Str ?? "", Regex ?? "") ? "" : ErrorDescription ?? "";
    }

    internal sealed class LegacyValidateInteger : LegacyValidationRule
    {
        public int Min { get; set; } = int.MinValue;
        public int Max { get; set; } = int.MaxValue;

        public LegacyValidateInteger() { }
        public LegacyValidateInteger(int Min, int Max)
        {
            this.Min = Min;
            this.Max = Max;
        }

        public override string Validate(string Str)
        {
            // "12.5" and "" fail parsing; "-3" with Min 0 returns the lower-bound message; both
            // bounds are inclusive.
            if (!int.TryParse(Str, out var Value)) return "请输入一个整数！";
            if (Value < Min) return $"不可低于 {Min}！";
            if (Value > Max) return $"不可高于 {Max}！";
            return "";
        }
    }

    internal sealed class LegacyValidateLength : LegacyValidationRule
    {
        public int Min { get; set; }
        public int Max { get; set; } = int.MaxValue;

        public LegacyValidateLength() { }
        public LegacyValidateLength(int Min, int Max)
        {
            this.Min = Min;
            this.Max = Max;
        }

        public override string Validate(string Str)
        {
            // Null input counts as length 0, so it fails any Min above 0.
            var Length = Str?.Length ?? 0;
            if (Length < Min) return $"长度至少为 {Min} 个字符！";
            if (Length > Max) return $"长度最多为 {Max} 个字符！";
            return "";
        }
    }

    internal sealed class LegacyValidateExcept : LegacyValidationRule
    {
        public Collection<string> Excepts { get; set; } = [];
        /// <summary>% stands for the forbidden part that was found.</summary>
        public string ErrorMessage { get; set; } = "输入内容不能包含 %";

        public LegacyValidateExcept() { }
        public LegacyValidateExcept(Collection<string> Excepts, string ErrorMessage)
        {
            this.Excepts = Excepts;
            this.ErrorMessage = ErrorMessage;
        }
        public LegacyValidateExcept(IEnumerable<string> Excepts, string ErrorMessage) : this(new Collection<string>(Excepts.ToList()), ErrorMessage) { }
        /// <summary>
        /// Each character becomes a one-character string, so "/\\" forbids both slashes.
        /// </summary>
        public LegacyValidateExcept(IEnumerable<char> Excepts, string ErrorMessage) : this(Excepts.Select(C => C.ToString()), ErrorMessage) { }

        public override string Validate(string Str)
        {
            // Substring search in list order, ordinal: with Excepts ["/", "\\"], "a/b" reports
            // "/"; every % in the message is replaced by the found part.
            var Found = Excepts.FirstOrDefault(Item => (Str ?? "").Contains(Item));
            return Found is null ? "" : ErrorMessage.Replace("%", Found);
        }
    }

    internal sealed class LegacyValidateExceptSame : LegacyValidationRule
    {
        public Collection<string> Excepts { get; set; } = [];
        /// <summary>% stands for the forbidden value.</summary>
        public string ErrorMessage { get; set; } = "输入内容不能为 %";
        public bool IgnoreCase { get; set; }

        public LegacyValidateExceptSame() { }
        public LegacyValidateExceptSame(Collection<string> Excepts, string ErrorMessage, bool IgnoreCase)
        {
            this.Excepts = Excepts;
            this.ErrorMessage = ErrorMessage;
            this.IgnoreCase = IgnoreCase;
        }
        public LegacyValidateExceptSame(IEnumerable<string> Excepts, string ErrorMessage, bool IgnoreCase) : this(new Collection<string>(Excepts.ToList()), ErrorMessage, IgnoreCase) { }
        public LegacyValidateExceptSame(string Except, string ErrorMessage, bool IgnoreCase) : this(new Collection<string> { Except }, ErrorMessage, IgnoreCase) { }

        public override string Validate(string Str)
        {
            // Whole-value equality, not substring: with Excepts ["con"] and IgnoreCase, "CON"
            // fails but "cons" passes.
            var Found = Excepts.FirstOrDefault(Item => string.Equals(Str, Item, IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));
            return Found is null ? "" : ErrorMessage.Replace("%", Found);
        }
    }

    internal sealed class LegacyValidateSame : LegacyValidationRule
    {
        public string Required { get; set; } = "";
        public string ErrorMessage { get; set; } = "输入内容有误";
        public bool IgnoreCase { get; set; }

        public LegacyValidateSame() { }
        public LegacyValidateSame(string Required, string ErrorMessage, bool IgnoreCase)
        {
            this.Required = Required;
            this.ErrorMessage = ErrorMessage;
            this.IgnoreCase = IgnoreCase;
        }

        /// <summary>
        /// Passes only when the input equals Required under the chosen case rule; null input fails
        /// unless Required is also null.
        /// </summary>
        public override string Validate(string Str) =>
            string.Equals(Str, Required, IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) ? "" : ErrorMessage;
    }

    /// <summary>
    /// 文件夹名：Windows 的命名规则，可选 Minecraft 不支持的字符，以及与已有文件夹重名。
    /// </summary>
    internal sealed class LegacyValidateFolderName : LegacyValidationRule
    {
        /// <summary>
        /// Read at validation time when no ExistingPaths list was given.
        /// </summary>
        public string? Folder { get; set; }
        public bool UseMinecraftCharCheck { get; set; } = true;
        private readonly List<string>? IgnoreList;
        private readonly List<string>? ExistingPaths;

        public LegacyValidateFolderName() { }
        /// <summary>ExistingPaths is read once here; names in IgnoreList may repeat an existing folder.</summary>
        public LegacyValidateFolderName(string Folder, bool UseMinecraftCharCheck, List<string>? IgnoreList, IEnumerable<string>? ExistingPaths)
        {
            this.Folder = Folder;
            this.UseMinecraftCharCheck = UseMinecraftCharCheck;
            this.IgnoreList = IgnoreList;
            this.ExistingPaths = ExistingPaths?.ToList();
        }

        public override string Validate(string Str)
        {
            var Error = LegacyNameRules.Check(Str, UseMinecraftCharCheck, "文件夹名");
            // A name in IgnoreList (case-insensitive) skips the duplicate check but still gets the
            // naming checks.
            if (Error != "" || IgnoreList?.Contains(Str, StringComparer.OrdinalIgnoreCase) == true) return Error;
            // Without a list given at construction, the subfolders of Folder are read now.
            var Existing = ExistingPaths ?? (System.IO.Directory.Exists(Folder) ? System.IO.Directory.GetDirectories(Folder!).ToList() : []);
            // Compares the last segment of each path, with trailing separators trimmed,
            // case-insensitively.
            return Existing.Any(Item => string.Equals(System.IO.Path.GetFileName(Item.TrimEnd('\\', '/')), Str, StringComparison.OrdinalIgnoreCase))
                ? "不可与现有文件夹重名！" : "";
        }
    }

    /// <summary>
    /// 文件名：Windows 的命名规则，可选 Minecraft 不支持的字符，以及与 ParentFolder 中已有文件重名。
    /// </summary>
    internal sealed class LegacyValidateFileName : LegacyValidationRule
    {
        /// <summary>The current name, which may be kept.</summary>
        public string? Name { get; set; }
        public bool UseMinecraftCharCheck { get; set; } = true;
        public bool IgnoreCase { get; set; } = true;
        public string? ParentFolder { get; set; }
        /// <summary>
        /// Converted with Convert.ToBoolean, so a bool or a string such as "True" works; null
        /// counts as false.
        /// </summary>
        public object? RequireParentFolderExists { get; set; }

        public LegacyValidateFileName() { }
        public LegacyValidateFileName(string? Name, bool UseMinecraftCharCheck, bool IgnoreCase)
        {
            this.Name = Name;
            this.UseMinecraftCharCheck = UseMinecraftCharCheck;
            this.IgnoreCase = IgnoreCase;
        }

        public override string Validate(string Str)
        {
            var Error = LegacyNameRules.Check(Str, UseMinecraftCharCheck, "文件名");
            // Without ParentFolder only the naming checks apply.
            if (Error != "" || ParentFolder is null) return Error;
            if (!System.IO.Directory.Exists(ParentFolder))
                return Convert.ToBoolean(RequireParentFolderExists ?? false) ? "文件夹不存在！" : "";
            var Comparison = IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // Keeping the current Name is allowed even though that entry exists.
            if (string.Equals(Str, Name, Comparison)) return "";
            // Files and folders both count as clashes.
            return System.IO.Directory.EnumerateFileSystemEntries(ParentFolder).Any(Item => string.Equals(System.IO.Path.GetFileName(Item), Str, Comparison))
                ? "不可与现有文件重名！" : "";
        }
    }

    /// <summary>
    /// 文件夹路径：绝对路径，且每一级名称都有效。
    /// </summary>
    internal sealed class LegacyValidateFolderPath : LegacyValidationRule
    {
        public bool UseMinecraftCharCheck { get; set; } = true;

        public LegacyValidateFolderPath() { }
        public LegacyValidateFolderPath(bool UseMinecraftCharCheck) => this.UseMinecraftCharCheck = UseMinecraftCharCheck;

        public override string Validate(string Str)
        {
            // A Windows absolute path: a drive (C:\) or a network share (\\server\share).
            var Match = System.Text.RegularExpressions.Regex.Match(Str ?? "", @"^(?:[a-zA-Z]:[\\/]|\\\\)(.*)$");
            if (!Match.Success) return "请输入完整的文件夹路径！";
            // Empty segments are dropped, so doubled separators are accepted; server and share
            // names are checked like folder names.
            foreach (var Segment in Match.Groups[1].Value.Split('\\', '/', StringSplitOptions.RemoveEmptyEntries))
            {
                var Error = LegacyNameRules.Check(Segment, UseMinecraftCharCheck, "文件夹名");
                if (Error != "") return Error;
            }
            return "";
        }
    }

    /// <summary>
    /// Windows 对单级文件或文件夹名称的要求；Minecraft 检查另外排除 Java 类路径中无法使用的字符。
    /// </summary>
    internal static class LegacyNameRules
    {
        /// <summary>
        /// Windows-forbidden punctuation plus control characters 0–31.
        /// </summary>
        private static readonly char[] Illegal = [.. "\\/:*?\"<>|", .. Enumerable.Range(0, 32).Select(Code => (char)Code)];
        /// <summary>
        /// Windows device names: CON, PRN, AUX, NUL, COM1–COM9 and LPT1–LPT9.
        /// </summary>
        private static readonly string[] Reserved = ["CON", "PRN", "AUX", "NUL", .. Enumerable.Range(1, 9).SelectMany(Number => new[] { "COM" + Number, "LPT" + Number })];

        public static string Check(string? Name, bool UseMinecraftCharCheck, string Kind)
        {
            if (string.IsNullOrWhiteSpace(Name)) return $"{Kind}不能为空！";
            // The Minecraft check also forbids '!' and ';'; the message shows the first offending
            // character.
            var Index = Name.IndexOfAny(UseMinecraftCharCheck ? [.. Illegal, '!', ';'] : Illegal);
            if (Index >= 0) return $"{Kind}不能包含 {Name[Index]}";
            if (Name.StartsWith(' ') || Name.EndsWith(' ') || Name.EndsWith('.')) return $"{Kind}不能以空格开头，或以空格或小数点结尾！";
            // Only the part before the first dot is compared, upper-cased: "nul.txt" and "Con"
            // both fail, "console" passes.
            if (Reserved.Contains(Name.Split('.')[0].ToUpperInvariant())) return $"{Kind}不能为 {Name}！";
            // More than 255 UTF-16 characters fails.
            return Name.Length > 255 ? $"{Kind}过长！" : "";
        }
    }
}
