// Stand-in for the game's localization: "$token" words looked up in one table, other text as it is.
using System.Collections.Generic;

public class Localization
{
    public static Localization instance = new Localization();
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string Localize(string text) =>
        text != null && text.StartsWith("$") && m_translations.TryGetValue(text.Substring(1), out var t) ? t : text;
}
