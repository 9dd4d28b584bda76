/*
 * Immutable dialog data: a choice's caption with its tooltip, and the three tones a prompt can
 * take.
 */
namespace PCL;

/// <summary>选择框中的一项。</summary>
internal sealed class DialogChoice
{
    internal DialogChoice(string Text, string ToolTip)
    {
        this.Text = Text;
        this.ToolTip = ToolTip;
    }

    internal string Text { get; }
    internal string ToolTip { get; }
}

/// <summary>对话框提示的语气。</summary>
internal enum DialogTone
{
    Info,
    Warning,
    Error
}
