namespace AlreLix.Shared.Utils;

/// <summary>
/// 配对码展示格式。
/// </summary>
public static class PairingCodeFormatter
{
    /// <summary>
    /// 每个字符之间留一个空格（等间距），如 "ABCD1234" 显示为 "A B C D 1 2 3 4"；原有空白与连字符去掉。
    /// 配对码为空时返回占位文本。
    /// </summary>
    public static string FormatEqualSpacing(string? code, string placeholder)
    {
        var chars = (code ?? string.Empty).Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray();
        return chars.Length == 0 ? placeholder : string.Join(" ", chars);
    }
}
