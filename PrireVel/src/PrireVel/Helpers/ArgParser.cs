namespace PrireVel.Helpers;

/// <summary>
/// Reads options by the program's own rules: a key is "authtoken" (any case) or a word starting
/// with "--"; its value is the words up to the next "--" word, joined by spaces; a repeated key
/// overwrites the earlier value.
/// </summary>
public static class ArgParser
{
    public static Dictionary<string, string> Parse(string arguments)
    {
        var words = arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var result = new Dictionary<string, string>();
        for (int i = 0; i < words.Length; i++)
        {
            var key = words[i];
            if (!key.Equals("authtoken", StringComparison.OrdinalIgnoreCase) && !key.StartsWith("--"))
                continue;
            var value = new List<string>();
            while (i + 1 < words.Length && !words[i + 1].StartsWith("--"))
                value.Add(words[++i]);
            result[key] = string.Join(" ", value);
        }
        return result;
    }
}
