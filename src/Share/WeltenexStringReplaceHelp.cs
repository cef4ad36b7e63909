using System.Collections.Generic;

namespace Weltenex.Saas.Share;

public static class WeltenexStringReplaceHelp
{
    /// <summary>
    /// Replaces each "{Key}" in the text with its value; null text stays null.
    /// </summary>
    public static string? WeltenexReplace(string? text, Dictionary<string, string> replaces)
    {
        if (text == null) return null;
        foreach (var replace in replaces)
        {
            text = text.Replace("{" + replace.Key + "}", replace.Value);
        }
        return text;
    }
}
