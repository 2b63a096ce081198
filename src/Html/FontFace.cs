using System.Reflection;

namespace Dorroza.NorraTo.Html;

/// <summary>
/// The bundled woff2 faces a rendered document embeds: the CJK faces (Source Han Serif SC /
/// Source Han Sans SC / LXGW WenKai) and the Latin faces (Carlito / Caladea), loaded from
/// the assembly's resources as base64 data URLs.
/// </summary>
internal static class FontFace
{
    private static string? _latin;

    /// <summary>CSS @font-face rules for the faces the converted text references.</summary>
    public static string CssFor(IReadOnlySet<string> usedBundles)
    {
        var sb = new System.Text.StringBuilder();
        // The Latin block is built once and emitted for every document regardless of usedBundles.
        sb.Append(_latin ??= BuildLatin());
        if (usedBundles.Contains("serif")) sb.Append(Face("Source Han Serif SC", "source-han-serif-sc.woff2"));
        if (usedBundles.Contains("sans")) sb.Append(Face("Source Han Sans SC", "source-han-sans-sc.woff2"));
        if (usedBundles.Contains("kai")) sb.Append(Face("LXGW WenKai", "lxgw-wenkai.woff2"));
        return sb.ToString();
    }

    private static string BuildLatin()
    {
        // One @font-face per bundled weight, so a bold run resolves to the bold face.
        var sb = new System.Text.StringBuilder();
        EmitWeighted(sb, "Calibri", "carlito-400.woff2", 400);
        EmitWeighted(sb, "Calibri", "carlito-700.woff2", 700);
        EmitWeighted(sb, "Cambria", "caladea-400.woff2", 400);
        EmitWeighted(sb, "Cambria", "caladea-700.woff2", 700);
        return sb.ToString();
    }

    /// <summary>One bundled weight face; local() prefers a host installation of the
    /// family.</summary>
    private static void EmitWeighted(System.Text.StringBuilder sb, string family, string resource, int weight)
    {
        var b64 = LoadBase64(resource);
        // A missing resource silently drops that weight instead of failing the conversion.
        if (b64 is null) return;
        sb.Append("@font-face{font-family:'").Append(family).Append("';font-weight:").Append(weight)
            .Append(";font-style:normal;src:local('").Append(family).Append("'),url(data:font/woff2;base64,")
            .Append(b64).Append(") format('woff2');}");
    }

    private static string Face(string family, string resource)
    {
        // A missing resource is cached as an empty rule, so it is looked up only once. The
        // dictionary has no locking, so concurrent first calls may each load the file.
        if (!Cache.TryGetValue(resource, out var rule))
        {
            var b64 = LoadBase64(resource);
            rule = b64 is null
                ? ""
                : $"@font-face{{font-family:'{family}';src:local('{family}'),url(data:font/woff2;base64,{b64}) format('woff2');}}";
            Cache[resource] = rule;
        }
        return rule;
    }

    private static readonly Dictionary<string, string> Cache = new();

    private static string? LoadBase64(string logicalName)
    {
        // The logical name must match the embedded resource name exactly;
        // GetManifestResourceStream returns null otherwise.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(logicalName);
        if (stream is null) return null;
        using var ms = new System.IO.MemoryStream();
        stream.CopyTo(ms);
        // Base64 grows the data by a third: a 3,000,000-byte font becomes 4,000,000 characters.
        return Convert.ToBase64String(ms.ToArray());
    }
}
