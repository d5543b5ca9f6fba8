/*
 * Starts a Stream Deck plugin from its command-line arguments and renders tile images as SVG data
 * URIs. Main parses the arguments, passes them to StreamDeckPluginHost and awaits its run. Any
 * exception from either step is logged as FATAL and gives exit code 1. TileSvg fits each text's
 * font size with FitSize, which sums per-character em widths from GlyphWidth and its helpers
 * against a fixed width budget.
 */
using System.Globalization;
using System.Text;
using Sentinel.Core;

namespace Sentinel.StreamDeck;

internal static class Program
{
    /// <summary>
    /// Returns 0 only when RunAsync completes normally, because argument errors thrown by Parse
    /// land in the same catch as runtime failures.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        try
        {
            var arguments = PluginArguments.Parse(args);
            var host = new StreamDeckPluginHost(arguments);
            await host.RunAsync().ConfigureAwait(false);
            return 0;
        }
        catch (Exception exception)
        {
            PluginLog.Write("FATAL", exception.ToString());
            return 1;
        }
    }
}

internal sealed record PluginArguments(int Port, string PluginUuid, string RegisterEvent)
{
    /// <summary>
    /// Throws InvalidOperationException when the port is absent, non-numeric, zero or negative, or
    /// when the UUID or register event is missing or whitespace.
    /// </summary>
    public static PluginArguments Parse(string[] args)
    {
        var rawPort = Find(args, "-port");
        var uuid = Find(args, "-pluginUUID");
        var register = Find(args, "-registerEvent");
        if (!int.TryParse(rawPort, out var port) || port <= 0)
        {
            throw new InvalidOperationException("Argument Stream Deck -port invalide.");
        }

        if (string.IsNullOrWhiteSpace(uuid))
        {
            throw new InvalidOperationException("Argument Stream Deck -pluginUUID manquant.");
        }

        if (string.IsNullOrWhiteSpace(register))
        {
            throw new InvalidOperationException("Argument Stream Deck -registerEvent manquant.");
        }

        return new PluginArguments(port, uuid, register);
    }

    /// <summary>
    /// Returns the value after the first case-insensitive match. The loop stops one short of the
    /// end, so a flag given as the final argument yields null: "-port" alone makes Parse fail.
    /// </summary>
    private static string? Find(string[] args, string name)
    {
        for (var index = 0; index < args.Length - 1; index++)
        {
            if (args[index].Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return args[index + 1];
            }
        }

        return null;
    }
}

internal static class TileSvg
{
    // Le texte bold (Segoe) est plus large que la base d'avance Arial :
    // son tracé occupe la largeur normale x facteur de graisse.
    private const double MainBudget = 126;
    /// <summary>
    /// Budgets are widths in SVG user units. FitSize divides them by summed em widths, so the
    /// quotient is a font size.
    /// </summary>
    private const double SecondaryBudget = 130;
    private const double LabelBudget = 90;
    private const double BoldFactor = 1.04;

    /// <summary>
    /// Label and secondary are uppercased before both measuring and escaping, so the measured text
    /// matches what is drawn. Sizes are measured on the unescaped text because entities such as
    /// &amp;amp; would inflate the estimate. The badge keeps a fixed size of 14.
    /// </summary>
    public static string Render(
        string label,
        string main,
        string secondary,
        string accent,
        string badge,
        bool compactMain = false)
    {
        var labelText = Escape(label.ToUpperInvariant());
        var mainText = Escape(main);
        var secondaryText = Escape(secondary.ToUpperInvariant());
        var badgeText = Escape(badge);
        // compactMain lowers the starting size from 42 to 31. For example, "123456789" sums 9 x
        // 0.58 = 5.22 ems, and 126 / (5.22 x 1.04) ≈ 23.2 is floored to 23, so it renders at 23
        // either way.
        var mainSize = FitSize(main, compactMain ? 31 : 42, 11, MainBudget, BoldFactor, 0);
        var secondarySize = FitSize(secondary.ToUpperInvariant(), 13, 8, SecondaryBudget, 1.0, 0.2);
        var labelSize = FitSize(label.ToUpperInvariant(), 14, 9, LabelBudget, BoldFactor, 0.7);
        // Invariant culture keeps the decimal separator a dot, as SVG needs, even under a locale
        // such as French that writes a comma.
        var mainFontSize = mainSize.ToString("0.#", CultureInfo.InvariantCulture);
        var secondaryFontSize = secondarySize.ToString("0.#", CultureInfo.InvariantCulture);
        var labelFontSize = labelSize.ToString("0.#", CultureInfo.InvariantCulture);

        var svg = $"""
        <svg xmlns="http://www.w3.org/2000/svg" width="144" height="144" viewBox="0 0 144 144">
          <defs>
            <linearGradient id="bg" x1="0" y1="0" x2="1" y2="1">
              <stop offset="0%" stop-color="#15161D"/>
              <stop offset="100%" stop-color="#0D0E13"/>
            </linearGradient>
          </defs>
          <rect width="144" height="144" rx="24" fill="url(#bg)"/>
          <rect x="0" y="0" width="144" height="7" rx="3.5" fill="{accent}"/>
          <text x="15" y="31" font-family="Segoe UI,Arial,sans-serif" font-size="{labelFontSize}" font-weight="700" letter-spacing="0.7" fill="#AEB3C1">{labelText}</text>
          <circle cx="121" cy="24" r="12" fill="{accent}" fill-opacity="0.13"/>
          <text x="121" y="29" text-anchor="middle" font-family="Segoe UI Symbol,Segoe UI,Arial,sans-serif" font-size="14" font-weight="700" fill="{accent}">{badgeText}</text>
          <text x="72" y="86" text-anchor="middle" font-family="Segoe UI,Arial,sans-serif" font-size="{mainFontSize}" font-weight="800" fill="#FFFFFF">{mainText}</text>
          <text x="72" y="116" text-anchor="middle" font-family="Segoe UI,Arial,sans-serif" font-size="{secondaryFontSize}" font-weight="600" letter-spacing="0.2" fill="#8F95A5">{secondaryText}</text>
          <rect x="18" y="124" width="108" height="2" rx="1" fill="#242733"/>
        </svg>
        """;
        // UTF-8 then base64 encoding keeps non-ASCII labels and badges intact inside a plain ASCII
        // data URI.
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(svg));
        return $"data:image/svg+xml;base64,{encoded}";
    }

    // Plus grande taille <= normal (et >= minimum) dont le tracé bold (facteur
    // de graisse appliqué aux métriques Arial) tient dans le budget, quantifiée à 0.5 px.
    internal static double FitSize(
        string text,
        double normal,
        double minimum,
        double budget,
        double weightFactor,
        double letterSpacing)
    {
        if (string.IsNullOrEmpty(text))
        {
            return normal;
        }

        double unitWidth = 0;
        foreach (var c in text)
        {
            unitWidth += GlyphWidth(c);
        }

        // Letter spacing is taken once per character from the budget: a 10-character label loses
        // 10 x 0.7 = 7 of its 90.
        var available = budget - (letterSpacing * text.Length);
        if (available <= 0 || unitWidth <= 0)
        {
            return minimum;
        }

        var fit = available / (unitWidth * weightFactor);
        fit = Math.Floor(fit * 2) / 2; // pas de 0.5 px : déterministe et net
        // The minimum is applied last, so it wins if it exceeds normal. For example, "42%" sums
        // 2.11 ems, 126 / (2.11 x 1.04) ≈ 57.4 floors to 57, and that is capped to 42.
        return Math.Max(minimum, Math.Min(normal, fit));
    }

    private static double GlyphWidth(char c)
    {
        // This test comes first, so every character at or above U+2E80, not only CJK, counts as
        // one full em.
        if (c >= '\u2E80') // symboles/idéogrammes CJK : pleine largeur
        {
            return 1.0;
        }

        if (c is >= 'A' and <= 'Z')
        {
            return LatinCap(c);
        }

        if (c is >= 'a' and <= 'z')
        {
            return LatinLower(c);
        }

        if (c is >= '0' and <= '9')
        {
            return 0.58;
        }

        // Covers Cyrillic capitals U+0410 to U+042F. Ё lies outside this range and reaches
        // BaseLetterWidth, which returns 0.7 because its base is not Latin.
        if (c is >= 'А' and <= 'Я')
        {
            return "ЖФШЩЫЮ".Contains(c) ? 0.95 : 0.7;
        }

        if (c is >= 'а' and <= 'я')
        {
            return 0.6;
        }

        return c switch
        {
            ' ' => 0.28,
            '!' or '\'' or ',' or '.' or ':' or ';' or '|' => 0.30,
            '-' or '/' or '\\' or '·' => 0.45,
            '…' => 0.95,
            '%' => 0.95,
            '°' => 0.5,
            '+' or '<' or '=' or '>' => 0.6,
            '(' or ')' => 0.36,
            _ when char.IsLetter(c) => BaseLetterWidth(c),
            _ => 0.7
        };
    }

    // Lettre accentuée : largeur de la lettre de base, sinon largeur médiane.
    private static double BaseLetterWidth(char c)
    {
        // FormD splits a precomposed letter into base plus combining marks, so 'é' is measured as
        // 'e' at 0.55. 'ß' does not decompose and gets 0.7.
        var decomposed = c.ToString().Normalize(NormalizationForm.FormD);
        if (decomposed.Length > 0 && decomposed[0] != c)
        {
            var baseChar = decomposed[0];
            if (baseChar is >= 'A' and <= 'Z')
            {
                return LatinCap(baseChar);
            }

            if (baseChar is >= 'a' and <= 'z')
            {
                return LatinLower(baseChar);
            }
        }

        return 0.7;
    }

    /// <summary>
    /// Only 'Z' reaches the default arm, since both callers pass only A to Z.
    /// </summary>
    private static double LatinCap(char c) => c switch
    {
        'A' => 0.69,
        'B' => 0.64,
        'C' => 0.63,
        'D' => 0.72,
        'E' => 0.55,
        'F' => 0.52,
        'G' => 0.72,
        'H' => 0.73,
        'I' => 0.30,
        'J' => 0.38,
        'K' => 0.64,
        'L' => 0.50,
        'M' => 0.93,
        'N' => 0.76,
        'O' => 0.78,
        'P' => 0.60,
        'Q' => 0.78,
        'R' => 0.63,
        'S' => 0.55,
        'T' => 0.55,
        'U' => 0.72,
        'V' => 0.66,
        'W' => 0.98,
        'X' => 0.64,
        'Y' => 0.62,
        _ => 0.58
    };

    private static double LatinLower(char c) => c switch
    {
        'a' => 0.55,
        'b' => 0.60,
        'c' => 0.50,
        'd' => 0.60,
        'e' => 0.55,
        'f' => 0.35,
        'g' => 0.60,
        'h' => 0.60,
        'i' => 0.27,
        'j' => 0.27,
        'k' => 0.55,
        'l' => 0.27,
        'm' => 0.90,
        'n' => 0.60,
        'o' => 0.60,
        'p' => 0.60,
        'q' => 0.60,
        'r' => 0.40,
        's' => 0.45,
        't' => 0.38,
        'u' => 0.60,
        'v' => 0.52,
        'w' => 0.80,
        'x' => 0.52,
        'y' => 0.52,
        _ => 0.48
    };

    private static string Escape(string value)
    {
        // '&' is replaced first so the ampersands of entities added afterwards are not escaped
        // again.
        return value
            .Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal);
    }
}
