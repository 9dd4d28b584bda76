/*
 * Wraps each Legacy validation rule from PCLCS.Validation in a PCL subclass of Validate, so
 * callers can build rule lists from the PCL types. Every subclass creates one Legacy rule object
 * in its constructor and keeps it in a readonly field. Its Validate(string) override passes the
 * text to that object and returns whatever string comes back. Each property reads and writes the
 * same object, so a value set after construction affects later Validate calls. Only
 * ValidateFolderName does work of its own: it lists the given folder's subdirectories once, at
 * construction, and passes that list to its rule.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using MeloongCore;
using PCLCS.Validation;

namespace PCL;

/// <summary>
/// 文本检查项。
/// </summary>
public abstract class Validate : LegacyValidationRule;

/// <summary>
/// 使用字符串是否不为 null 进行检查。
/// </summary>
public class ValidateNullable : Validate
{
    /// <summary>
    /// Created with the instance and never replaced, so one rule object serves every call on this
    /// wrapper.
    /// </summary>
    private readonly LegacyValidateNullable Rule = new();

    public override string Validate(string Str) => Rule.Validate(Str);
}

/// <summary>
/// 使用字符串是否不为 null 或空进行检查。
/// </summary>
public class ValidateNullOrEmpty : Validate
{
    private readonly LegacyValidateNullOrEmpty Rule = new();

    public override string Validate(string Str) => Rule.Validate(Str);
}

/// <summary>
/// 使用字符串是否不为 null 或空白符进行检查。
/// </summary>
public class ValidateNullOrWhiteSpace : Validate
{
    private readonly LegacyValidateNullOrWhiteSpace Rule = new();

    public override string Validate(string Str) => Rule.Validate(Str);
}

/// <summary>
/// 使用字符串是否为 http://、https:// 或空进行检查。
/// </summary>
public class ValidateHttp : Validate
{
    private readonly LegacyValidateHttp Rule = new();

    public override string Validate(string Str) => Rule.Validate(Str);
}

/// <summary>
/// 使用自定义判断进行检查。
/// </summary>
public class ValidateFunc : Validate
{
    private readonly LegacyValidateFunc Rule;

    /// <summary>
    /// F is handed to LegacyValidateFunc; Validate returns whatever that rule produces for the
    /// text, so the meaning of F's null or non-null result is settled there.
    /// </summary>
    public ValidateFunc(Func<string, string?> F)
    {
        Rule = new LegacyValidateFunc(F);
    }

    public override string Validate(string Str) => Rule.Validate(Str);
}

/// <summary>
/// 使用正则表达式进行检查。
/// </summary>
public class ValidateRegex : Validate
{
    private readonly LegacyValidateRegex Rule;

    /// <summary>
    /// A pass-through to the wrapped rule, so changing the pattern after construction applies to
    /// the next Validate call.
    /// </summary>
    public string? Regex
    {
        get => Rule.Regex;
        set => Rule.Regex = value;
    }

    public string? ErrorDescription
    {
        get => Rule.ErrorDescription;
        set => Rule.ErrorDescription = value;
    }

    /// <summary>
    /// Leaves Regex and ErrorDescription at LegacyValidateRegex's own defaults; set them through
    /// the properties to configure the check.
    /// </summary>
    public ValidateRegex()
    {
        Rule = new LegacyValidateRegex();
    }

    /// <summary>
    /// The default message is used only when this constructor is called without a second argument.
    /// </summary>
    public ValidateRegex(string Regex, string ErrorDescription = "正则检查失败！")
    {
        Rule = new LegacyValidateRegex(Regex, ErrorDescription);
    }

    public override string Validate(string Str) => Rule.Validate(Str);
}

/// <summary>
/// 检查整数大小范围。
/// </summary>
public class ValidateInteger : Validate
{
    private readonly LegacyValidateInteger Rule;

    public int Min
    {
        get => Rule.Min;
        set => Rule.Min = value;
    }

    public int Max
    {
        get => Rule.Max;
        set => Rule.Max = value;
    }

    public ValidateInteger()
    {
        Rule = new LegacyValidateInteger();
    }

    /// <summary>
    /// Both bounds are passed exactly as given; whether they are inclusive is decided by
    /// LegacyValidateInteger.
    /// </summary>
    public ValidateInteger(int Min, int Max)
    {
        Rule = new LegacyValidateInteger(Min, Max);
    }

    public override string Validate(string Str) => Rule.Validate(Str);
}

/// <summary>
/// 检查长度范围。
/// </summary>
public class ValidateLength : Validate
{
    private readonly LegacyValidateLength Rule;

    public int Min
    {
        get => Rule.Min;
        set => Rule.Min = value;
    }

    public int Max
    {
        get => Rule.Max;
        set => Rule.Max = value;
    }

    public ValidateLength()
    {
        Rule = new LegacyValidateLength();
    }

    /// <summary>
    /// Max defaults to int.MaxValue, which no string length can exceed, so new ValidateLength(3) in
    /// effect sets only a lower bound of 3.
    /// </summary>
    public ValidateLength(int Min, int Max = int.MaxValue)
    {
        Rule = new LegacyValidateLength(Min, Max);
    }

    public override string Validate(string Str) => Rule.Validate(Str);
}

/// <summary>
/// 检查是否存在任何例外条件中的内容。
/// </summary>
public class ValidateExcept : Validate
{
    private readonly LegacyValidateExcept Rule;

    /// <summary>
    /// Both properties read and write the wrapped rule, so edits here change what later Validate
    /// calls check against.
    /// </summary>
    public Collection<string> Excepts
    {
        get => Rule.Excepts;
        set => Rule.Excepts = value;
    }

    public string ErrorMessage
    {
        get => Rule.ErrorMessage;
        set => Rule.ErrorMessage = value;
    }

    public ValidateExcept()
    {
        Rule = new LegacyValidateExcept();
    }

    public ValidateExcept(Collection<string> Excepts, string ErrorMessage = "输入内容不能包含 %")
    {
        Rule = new LegacyValidateExcept(Excepts, ErrorMessage);
    }

    public ValidateExcept(IEnumerable<string> Excepts, string ErrorMessage = "输入内容不能包含 %")
    {
        Rule = new LegacyValidateExcept(Excepts, ErrorMessage);
    }

    /// <summary>
    /// A string argument binds here, because string is IEnumerable&lt;char&gt; but not
    /// IEnumerable&lt;string&gt;; for example, new ValidateExcept("/\\") passes the two characters
    /// '/' and '\' as separate exceptions.
    /// </summary>
    public ValidateExcept(IEnumerable<char> Excepts, string ErrorMessage = "输入内容不能包含 %")
    {
        Rule = new LegacyValidateExcept(Excepts, ErrorMessage);
    }

    public override string Validate(string Str) => Rule.Validate(Str);
}

/// <summary>
/// 检查是否存在任何完全相同的内容。
/// </summary>
public class ValidateExceptSame : Validate
{
    private readonly LegacyValidateExceptSame Rule;

    public Collection<string> Excepts
    {
        get => Rule.Excepts;
        set => Rule.Excepts = value;
    }

    public string ErrorMessage
    {
        get => Rule.ErrorMessage;
        set => Rule.ErrorMessage = value;
    }

    public bool IgnoreCase
    {
        get => Rule.IgnoreCase;
        set => Rule.IgnoreCase = value;
    }

    public ValidateExceptSame()
    {
        Rule = new LegacyValidateExceptSame();
    }

    /// <summary>
    /// IgnoreCase defaults to false here and in ValidateSame, but to true in ValidateFileName.
    /// </summary>
    public ValidateExceptSame(Collection<string> Excepts, string ErrorMessage = "输入内容不能为 %", bool IgnoreCase = false)
    {
        Rule = new LegacyValidateExceptSame(Excepts, ErrorMessage, IgnoreCase);
    }

    public ValidateExceptSame(IEnumerable<string> Excepts, string ErrorMessage = "输入内容不能为 %", bool IgnoreCase = false)
    {
        Rule = new LegacyValidateExceptSame(Excepts, ErrorMessage, IgnoreCase);
    }

    /// <summary>
    /// Lets a single forbidden value be passed without first wrapping it in a collection.
    /// </summary>
    public ValidateExceptSame(string Except, string ErrorMessage = "输入内容不能为 %", bool IgnoreCase = false)
    {
        Rule = new LegacyValidateExceptSame(Except, ErrorMessage, IgnoreCase);
    }

    public override string Validate(string Str) => Rule.Validate(Str);
}

/// <summary>
/// 检查是否在所需内容中。
/// </summary>
public class ValidateSame : Validate
{
    private readonly LegacyValidateSame Rule;

    public string Required
    {
        get => Rule.Required;
        set => Rule.Required = value;
    }

    public string ErrorMessage
    {
        get => Rule.ErrorMessage;
        set => Rule.ErrorMessage = value;
    }

    public bool IgnoreCase
    {
        get => Rule.IgnoreCase;
        set => Rule.IgnoreCase = value;
    }

    public ValidateSame()
    {
        Rule = new LegacyValidateSame();
    }

    /// <summary>
    /// Required is one string rather than a list; the case flag is passed on to LegacyValidateSame
    /// together with it.
    /// </summary>
    public ValidateSame(string Required, string ErrorMessage = "输入内容有误", bool IgnoreCase = false)
    {
        Rule = new LegacyValidateSame(Required, ErrorMessage, IgnoreCase);
    }

    public override string Validate(string Str) => Rule.Validate(Str);
}

/// <summary>
/// 检查文件夹名称。
/// </summary>
public class ValidateFolderName : Validate
{
    private readonly LegacyValidateFolderName Rule;

    public string? Folder
    {
        get => Rule.Folder;
        set => Rule.Folder = value;
    }

    public bool UseMinecraftCharCheck
    {
        get => Rule.UseMinecraftCharCheck;
        set => Rule.UseMinecraftCharCheck = value;
    }

    public ValidateFolderName()
    {
        Rule = new LegacyValidateFolderName();
    }

    /// <summary>
    /// CapturePaths is called only in this constructor, so the directory list the rule receives
    /// reflects the folder as it was at construction; the Folder setter forwards only the new name.
    /// IgnoreList may be null and is passed on unchanged.
    /// </summary>
    public ValidateFolderName(string Folder, bool UseMinecraftCharCheck = true, List<string>? IgnoreList = null)
    {
        Rule = new LegacyValidateFolderName(Folder, UseMinecraftCharCheck, IgnoreList, CapturePaths(Folder));
    }

    /// <summary>
    /// Any exception from the listing call is caught and null is returned in its place, so a folder
    /// that cannot be listed does not stop construction; the rule then gets null instead of a path
    /// list.
    /// </summary>
    private static IEnumerable<string>? CapturePaths(string Folder)
    {
        try
        {
            return DirectoryUtils.EnumerateDirectories(Folder, false, "*");
        }
        catch (Exception)
        {
            return null;
        }
    }

    public override string Validate(string Str) => Rule.Validate(Str);
}

/// <summary>
/// 检查文件名称。
/// </summary>
public class ValidateFileName : Validate
{
    private readonly LegacyValidateFileName Rule;

    public string? Name
    {
        get => Rule.Name;
        set => Rule.Name = value;
    }

    public bool UseMinecraftCharCheck
    {
        get => Rule.UseMinecraftCharCheck;
        set => Rule.UseMinecraftCharCheck = value;
    }

    public bool IgnoreCase
    {
        get => Rule.IgnoreCase;
        set => Rule.IgnoreCase = value;
    }

    public string? ParentFolder
    {
        get => Rule.ParentFolder;
        set => Rule.ParentFolder = value;
    }

    /// <summary>
    /// Typed as object?, so any value or null can be assigned; how the value is read is left to
    /// LegacyValidateFileName.
    /// </summary>
    public object? RequireParentFolderExists
    {
        get => Rule.RequireParentFolderExists;
        set => Rule.RequireParentFolderExists = value;
    }

    public ValidateFileName()
    {
        Rule = new LegacyValidateFileName();
    }

    /// <summary>
    /// Sets only the name and the two flags; ParentFolder and RequireParentFolderExists stay at the
    /// wrapped rule's defaults until they are assigned through the properties.
    /// </summary>
    public ValidateFileName(string? Name, bool UseMinecraftCharCheck = true, bool IgnoreCase = true)
    {
        Rule = new LegacyValidateFileName(Name, UseMinecraftCharCheck, IgnoreCase);
    }

    public override string Validate(string Str) => Rule.Validate(Str);
}

/// <summary>
/// 检查文件夹路径。
/// </summary>
public class ValidateFolderPath : Validate
{
    private readonly LegacyValidateFolderPath Rule;

    public bool UseMinecraftCharCheck
    {
        get => Rule.UseMinecraftCharCheck;
        set => Rule.UseMinecraftCharCheck = value;
    }

    public ValidateFolderPath()
    {
        Rule = new LegacyValidateFolderPath();
    }

    /// <summary>
    /// The parameterless constructor leaves this flag at LegacyValidateFolderPath's own default;
    /// this one sets it explicitly.
    /// </summary>
    public ValidateFolderPath(bool UseMinecraftCharCheck)
    {
        Rule = new LegacyValidateFolderPath(UseMinecraftCharCheck);
    }

    public override string Validate(string Str) => Rule.Validate(Str);
}
