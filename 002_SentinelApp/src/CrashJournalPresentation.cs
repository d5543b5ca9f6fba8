using Sentinel.Core.CrashJournal;
using Sentinel.Core.Ipc;
using System.Globalization;

namespace Sentinel.App;

/// Turns an entry of the crash journal into a display card. The translator and the formatter are passed in, so the class stays free of localisation itself.
internal static class CrashJournalPresentation
{
    // The card's text lives under this key prefix.
    internal const string KeyPrefix = "UI.CrashJournal.";

    public static CrashCard Build(CrashJournalEntry entry,
        Func<string, string> text,
        Func<string, object[], string> format,
        CultureInfo culture)
    {
        // Key prefix as local function to shorten Entry.
        string Key(string name) => KeyPrefix + name;

        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(format);
        ArgumentNullException.ThrowIfNull(culture);

        var record = entry.Record;
        // ToLocalTime treats Unspecified values as UTC, so stored times must be UTC or
        // Unspecified; Local values would not be converted.
        string When(DateTime utc) => utc.ToLocalTime().ToString("G", culture);

        // The card's time is the last sign of life when one was recorded, otherwise the restart
        // time.
        string when = When(record.LastAliveUtc ?? record.RestartUtc);
        string headline = text(Key($"Kind.{record.Kind}"));
        // A zero code counts as no bug check, so the card shows the kind help text instead of the
        // code, category and dump lines.
        var bugCheck = record.BugCheckCode == 0 ? null : BugCheckCatalog.Describe(record.BugCheckCode);
        if (bugCheck is not null)
        {
            // The headline carries the bug check code in hex.
            headline += " — 0x" + bugCheck.Code.ToString("X", CultureInfo.InvariantCulture);
        }

        var facts = new List<CrashCardLine>();
        if (record.LastAliveUtc is { } lastAlive)
        {
            facts.Add(new CrashCardLine(format(Key("Facts.LastAlive"), [When(lastAlive)]), CrashLineTone.Neutral));
        }

        facts.Add(new CrashCardLine(format(Key("Facts.Restart"), [When(record.RestartUtc)]), CrashLineTone.Neutral));

        if (bugCheck is not null)
        {
            facts.Add(new CrashCardLine(
                format(Key("Facts.BugCheck"), [bugCheck.Name, "0x" + bugCheck.Code.ToString("X", CultureInfo.InvariantCulture)]),
                CrashLineTone.Neutral));
            facts.Add(new CrashCardLine(text(Key($"Category.{bugCheck.Category}")), CrashLineTone.Muted));
            if (!string.IsNullOrWhiteSpace(record.DumpPath))
            {
                facts.Add(new CrashCardLine(format(Key("Facts.Dump"), [record.DumpPath]), CrashLineTone.Muted));
            }
        }
        else
        {
            // Without a code the help text for the kind explains the difference between freeze and power loss.
            facts.Add(new CrashCardLine(KindHelp(record, text, format), CrashLineTone.Muted));
        }

        // A locked entry still shows its facts, but the hints, readings and signals are never
        // evaluated; the analysis is a single Locked line and the title is null, so ToPlainText
        // leaves the title out.
        if (entry.AnalysisLocked)
        {
            return new CrashCard(
                record.Id,
                record.Kind,
                when,
                headline,
                facts,
                AnalysisTitle: null,
                Analysis: [new CrashCardLine(text(Key("Locked")), CrashLineTone.Muted)],
                Locked: true);
        }

        var analysis = new List<CrashCardLine>();
        foreach (var hint in CrashHints.For(record))
        {
            // Hints keep the order CrashHints.For yields, ahead of the readings and signals.
            analysis.Add(new CrashCardLine(text(Key($"Hint.{hint}")), ToneOf(hint)));
        }

        // The measures follow the hints, and only when a sample exists.
        var telemetry = record.Telemetry;
        if (telemetry is not null)
        {
            analysis.Add(new CrashCardLine(
                format(
                    Key("Before.Measures"),
                    [
                        telemetry.LastSampleUtc.ToLocalTime().ToString("T", culture),
                        Reading(telemetry.CpuLoadPercent, telemetry.CpuTemperatureC),
                        Reading(telemetry.GpuLoadPercent, telemetry.GpuTemperatureC),
                        Reading(telemetry.MemoryLoadPercent, null),
                    ]),
                CrashLineTone.Muted));

            // The maximum line appears when at least one maximum exists; the missing one is shown
            // as a dash.
            if (telemetry.MaxCpuTemperatureC is not null || telemetry.MaxGpuTemperatureC is not null)
            {
                analysis.Add(new CrashCardLine(
                    format(Key("Before.Max"), [Degrees(telemetry.MaxCpuTemperatureC), Degrees(telemetry.MaxGpuTemperatureC)]),
                    CrashLineTone.Muted));
            }
        }

        // System signals of the same session belong to the interpretation.
        if (record.Signals.Count > 0)
        {
            // The title is a plain analysis line in the Neutral tone, so in the plain text it gets
            // the same dash prefix as the signals under it.
            analysis.Add(new CrashCardLine(text(Key("Signals.Title")), CrashLineTone.Neutral));
            foreach (var signal in record.Signals)
            {
                string detail = $"{signal.TimeUtc.ToLocalTime().ToString("T", culture)} — {text(Key(SignalKey(signal.Kind)))}";
                // The test note carries Sentinel's own marking; everything else keeps its source and id, which is what one looks up.
                if (signal.Kind != CrashSignalKind.SentinelTestBugCheck && !string.IsNullOrWhiteSpace(signal.Detail))
                {
                    detail += $" ({signal.Detail})";
                }

                analysis.Add(new CrashCardLine(detail, CrashLineTone.Warning));
            }
        }

        return new CrashCard(
            record.Id,
            record.Kind,
            when,
            headline,
            facts,
            AnalysisTitle: text(Key("Before.Title")),
            Analysis: analysis,
            Locked: false);
    }

    /// The complete card as text, for the clipboard.
    public static string ToPlainText(CrashCard card)
    {
        ArgumentNullException.ThrowIfNull(card);

        var lines = new List<string> { $"{card.When} — {card.Headline}" };
        lines.AddRange(card.Facts.Select(line => line.Text));
        if (card.AnalysisTitle is not null)
        {
            lines.Add(card.AnalysisTitle);
        }

        // Only analysis lines get the dash prefix; facts stay unmarked so the two blocks can be
        // told apart after copying.
        lines.AddRange(card.Analysis.Select(line => $"- {line.Text}"));
        return string.Join(Environment.NewLine, lines);
    }

    internal static string DescribeDuration(double seconds, Func<string, string> text, Func<string, object[], string> format)
    {
        // Negative input is clamped to zero and halves round away from zero, so 59.5 s becomes 60
        // and is shown as 1 minute 0 seconds; 125 s gives 2 and 5.
        int total = (int)Math.Round(Math.Max(0, seconds), MidpointRounding.AwayFromZero);
        // These keys are written out in full and must stay in step with KeyPrefix.
        return total < 60
            ? format("UI.CrashJournal.Duration.Seconds", [total])
            : format("UI.CrashJournal.Duration.MinutesSeconds", [total / 60, total % 60]);
    }

    private static string KindHelp(UnexpectedShutdownRecord record, Func<string, string> text, Func<string, object[], string> format)
    {
        return record.Kind switch
        {
            UnexpectedShutdownKind.Freeze when record.SilenceSeconds is { } silence => format("UI.CrashJournal.KindHelp.Freeze", [DescribeDuration(silence, text, format)]),
            UnexpectedShutdownKind.Freeze => text("UI.CrashJournal.KindHelp.PowerLoss"),
            UnexpectedShutdownKind.ForcedPowerOff => text("UI.CrashJournal.KindHelp.ForcedPowerOff"),
            UnexpectedShutdownKind.PowerLoss => text("UI.CrashJournal.KindHelp.PowerLoss"),
            _ => text("UI.CrashJournal.KindHelp.Unknown"),
        };
    }

    private static CrashLineTone ToneOf(CrashHint hint) => hint switch
    {
        // The neutral reading is merely Muted; that the measurement did not decide or that the shutdown was triggered
        // externally is good news; every other hint is a Warning.
        CrashHint.NothingProven => CrashLineTone.Muted,
        CrashHint.MeasurementDidNotDecide => CrashLineTone.Good,
        CrashHint.TriggeredExternally => CrashLineTone.Good,
        _ => CrashLineTone.Warning,
    };

    /// <summary>
    /// Every kind not listed, including SentinelTestBugCheck, falls through to the test key, so a
    /// new kind needs its own arm here.
    /// </summary>
    private static string SignalKey(CrashSignalKind kind) => kind switch
    {
        CrashSignalKind.Whea => "Signal.Whea",
        CrashSignalKind.DisplayDriverRestart => "Signal.Display",
        CrashSignalKind.LiveKernelEvent => "Signal.LiveKernel",
        _ => "Signal.SentinelTest",
    };

    // "54 % · 91 °C" for a reading that has both, and simply the one that exists otherwise; a dash when there is none.
    private static string Reading(double? percent, double? celsius)
    {
        var parts = new List<string>();
        // NaN and infinities are skipped like a missing value, so a broken sensor gives a dash
        // rather than "NaN".
        if (percent is { } load && double.IsFinite(load))
        {
            // The "0" format rounds to whole numbers with invariant digits, so 54.6 is shown as 55
            // whatever the UI culture.
            parts.Add(load.ToString("0", CultureInfo.InvariantCulture) + " %");
        }

        if (celsius is { } heat && double.IsFinite(heat))
        {
            parts.Add(heat.ToString("0", CultureInfo.InvariantCulture) + " °C");
        }

        return parts.Count == 0 ? "—" : string.Join(" · ", parts);
    }

    // A missing or non-finite maximum is shown as a dash.
    private static string Degrees(double? celsius) =>
        celsius is { } value && double.IsFinite(value) ? value.ToString("0", CultureInfo.InvariantCulture) : "—";
}
