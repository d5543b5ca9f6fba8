/*
 * Assembles a complete HTML page as one string. Header texts, findings and detail sections come
 * from HealthReportPresentation.Build, and the temperature chart comes from
 * HealthChartModel.Build, drawn as inline SVG. Report and localized text passes through Escape
 * before it is appended. SVG numbers pass through Number in the invariant culture, so a display
 * culture with decimal commas cannot corrupt coordinates. The chart model supplies fractions from
 * 0 to 1, and AppendChart's X and Y helpers map them into the plot rectangle set by the layout
 * constants. Colors switch between light and dark through CSS custom properties keyed on
 * prefers-color-scheme.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using Sentinel.Core.HealthReport;

namespace Sentinel.App;

/// <summary>
/// Renders the health report as a self-contained single-file HTML document: inline CSS,
/// a themed SVG temperature chart with native hover tooltips, and a details table.
/// No scripts, external references, or network access — the page opens offline.
/// </summary>
internal static class HealthReportHtml
{
    private const string CpuLight = "#2a78d6";
    private const string GpuLight = "#eb6834";
    private const string CpuDark = "#3987e5";
    private const string GpuDark = "#d95926";

    /// <summary>
    /// These are SVG viewBox units, not pixels. The plot rectangle is 760 − 56 − 14 = 690 wide and
    /// 280 − 12 − 30 = 238 tall; the left margin holds the Y labels and the bottom margin holds the
    /// X labels.
    /// </summary>
    private const double ChartWidth = 760;
    private const double ChartHeight = 280;
    private const double MarginLeft = 56;
    private const double MarginRight = 14;
    private const double MarginTop = 12;
    private const double MarginBottom = 30;
    private const double PlotWidth = ChartWidth - MarginLeft - MarginRight;
    private const double PlotHeight = ChartHeight - MarginTop - MarginBottom;

    /// <summary>
    /// Light values sit in :root and the dark media query overrides the same variables. The cpu,
    /// gpu, line, dashed, dot, grid, axis and hit classes are the ones AppendChart and AppendLegend
    /// emit. A transparent fill, unlike fill:none, still receives hover, which is how the hit
    /// rectangles show their tooltips.
    /// </summary>
    private static readonly string Style =
        ":root{color-scheme:light dark;--bg:#f9f9f7;--surface:#fcfcfb;--ink:#0b0b0b;--muted:#5f6068;--grid:#e3e2dd;--good:#1c7a3c;--warn:#a85a00;--cpu:#2a78d6;--gpu:#eb6834}" +
        "@media (prefers-color-scheme:dark){:root{--bg:#0d0d0d;--surface:#1a1a19;--ink:#f0efec;--muted:#9a9ea8;--grid:#383835;--good:#6fd08c;--warn:#ffa54b;--cpu:#3987e5;--gpu:#d95926}}" +
        "body{margin:0;background:var(--bg);color:var(--ink);font:15px/1.5 'Segoe UI',system-ui,sans-serif}" +
        "main{max-width:820px;margin:0 auto;padding:28px 16px 40px}" +
        "h1{font-size:28px;margin:0 0 4px}h2{font-size:18px;margin:0 0 8px}" +
        "section{background:var(--surface);border-radius:10px;padding:16px 18px;margin:16px 0}" +
        "ul{margin:0;padding-left:20px}ul.plain{list-style:none;padding-left:0}li{margin:4px 0}" +
        ".muted{color:var(--muted)}.good{color:var(--good)}.warning{color:var(--warn)}" +
        "ul.legend{list-style:none;padding:0;display:flex;flex-wrap:wrap;gap:4px 18px;font-size:13px;color:var(--muted)}" +
        "ul.legend svg{vertical-align:middle}" +
        "svg{max-width:100%;height:auto}" +
        ".grid{stroke:var(--grid);stroke-width:1}.axis{fill:var(--muted);font-size:11px}" +
        ".line{fill:none;stroke-width:2;stroke-linejoin:round;stroke-linecap:round}" +
        ".dashed{stroke-dasharray:5 4}.dot{stroke:none}" +
        ".cpu.line{stroke:var(--cpu)}.gpu.line{stroke:var(--gpu)}.cpu.dot{fill:var(--cpu)}.gpu.dot{fill:var(--gpu)}" +
        ".hit{fill:transparent}.hit:hover{fill:var(--grid);fill-opacity:.35}" +
        "details{margin-top:12px}summary{cursor:pointer;color:var(--muted)}" +
        "table{border-collapse:collapse;width:100%;margin-top:8px;font-size:13px}" +
        "th,td{text-align:right;padding:4px 8px;border-bottom:1px solid var(--grid)}th:first-child,td:first-child{text-align:left}" +
        "footer{font-size:12px;margin-top:20px}";

    /// <summary>Builds the complete document for a report, in the active UI language.</summary>
    public static string Build(
        HealthReport report,
        string? languageCode,
        Func<string, string> text,
        Func<string, object[], string> format,
        CultureInfo culture,
        TimeZoneInfo? zone = null)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(format);
        ArgumentNullException.ThrowIfNull(culture);

        HealthView view = HealthReportPresentation.Build(report, text, format, culture);
        // Null when the period has no temperature sample; the chart section is then left out
        // entirely.
        HealthChartModel? chart = HealthChartModel.Build(report.Current, text, format, culture, zone);
        string title = Escape(text(HealthReportPresentation.Key("Title")));

        // The capacity is only an initial size; the builder grows as needed.
        StringBuilder html = new(16384);
        // The lang attribute gets a filtered code, so arbitrary input never reaches the attribute.
        html.Append("<!DOCTYPE html>\n<html lang=\"").Append(Escape(SafeLanguage(languageCode))).Append("\">\n<head>\n");
        html.Append("<meta charset=\"utf-8\">\n<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
        html.Append("<title>").Append(title).Append(" — ").Append(Escape(view.Range)).Append("</title>\n");
        html.Append("<style>").Append(Style).Append("</style>\n</head>\n<body>\n<main>\n");
        html.Append("<h1>").Append(title).Append("</h1>\n");
        html.Append("<p class=\"muted\">").Append(Escape(view.Range)).Append("</p>\n");
        html.Append("<p class=\"muted\">").Append(Escape(view.Coverage)).Append("</p>\n");
        // The restricted note is optional; when present it is drawn in the warning color.
        if (view.RestrictedNote is not null)
        {
            html.Append("<p class=\"warning\">").Append(Escape(view.RestrictedNote)).Append("</p>\n");
        }

        // Findings use bulleted lists; the sections after the chart use unbulleted ones.
        AppendSection(html, view.FindingsTitle, view.Findings, bullets: true);
        if (chart is not null)
        {
            AppendChart(html, report, chart, text, format, culture);
        }
        foreach (HealthSection section in view.Sections)
        {
            AppendSection(html, section.Title, section.Lines, bullets: false);
        }
        // The generation time is converted with the machine's local zone, not the zone argument
        // passed to the chart; "g" is the culture's short date and time pattern.
        html.Append("<footer class=\"muted\">")
            .Append(Escape(format(HealthReportPresentation.Key("Html.Generated"), [report.GeneratedUtc.ToLocalTime().ToString("g", culture)])))
            .Append("</footer>\n</main>\n</body>\n</html>\n");
        return html.ToString();
    }

    internal static string Escape(string value) => WebUtility.HtmlEncode(value);

    /// <summary>
    /// Accepts only non-blank strings of ASCII letters, digits and hyphens, such as "pt-BR"; null,
    /// blank or "en_US" all fall back to "en".
    /// </summary>
    private static string SafeLanguage(string? code) =>
        !string.IsNullOrWhiteSpace(code) && code.All(character => char.IsAsciiLetterOrDigit(character) || character is '-') ? code : "en";

    /// <summary>
    /// Non-bullet sections get the plain class, which removes list markers and indentation; each
    /// item carries its tone as a CSS class.
    /// </summary>
    private static void AppendSection(StringBuilder html, string title, IReadOnlyList<HealthLine> lines, bool bullets)
    {
        html.Append("<section>\n<h2>").Append(Escape(title)).Append("</h2>\n<ul");
        if (!bullets)
        {
            html.Append(" class=\"plain\"");
        }
        html.Append(">\n");
        foreach (HealthLine line in lines)
        {
            html.Append("<li class=\"").Append(ToneClass(line.Tone)).Append("\">").Append(Escape(line.Text)).Append("</li>\n");
        }
        html.Append("</ul>\n</section>\n");
    }

    /// <summary>
    /// Style defines no neutral rule, so neutral lines render in the default ink color.
    /// </summary>
    private static string ToneClass(HealthLineTone tone) => tone switch
    {
        HealthLineTone.Good => "good",
        HealthLineTone.Warning => "warning",
        HealthLineTone.Muted => "muted",
        _ => "neutral",
    };

    private static void AppendChart(
        StringBuilder html,
        HealthReport report,
        HealthChartModel chart,
        Func<string, string> text,
        Func<string, object[], string> format,
        CultureInfo culture)
    {
        string K(string name) => HealthReportPresentation.Key(name);

        html.Append("<section>\n<h2>").Append(Escape(text(K("Section.Chart")))).Append("</h2>\n");
        html.Append("<ul class=\"legend\">\n");
        // Legend order and dashing match the mapping below: averages are solid, maxima are dashed,
        // and the cpu and gpu classes set the color.
        AppendLegend(html, "cpu", dashed: false, text(K("Chart.CpuAverage")));
        AppendLegend(html, "cpu", dashed: true, text(K("Chart.CpuMaximum")));
        AppendLegend(html, "gpu", dashed: false, text(K("Chart.GpuAverage")));
        AppendLegend(html, "gpu", dashed: true, text(K("Chart.GpuMaximum")));
        html.Append("</ul>\n");

        // A fixed viewBox plus max-width:100% in Style lets the chart shrink with the page while
        // keeping its coordinates.
        html.Append("<svg viewBox=\"0 0 ").Append(Number(ChartWidth)).Append(' ').Append(Number(ChartHeight))
            .Append("\" role=\"img\" aria-label=\"").Append(Escape(text(K("Section.Chart")))).Append("\">\n");
        foreach (HealthChartTick tick in chart.YTicks)
        {
            // Each Y tick draws a grid line across the full plot width. Position 0 maps to y = 12
            // + 238 = 250, the plot's bottom edge.
            html.Append("<line class=\"grid\" x1=\"").Append(X(0)).Append("\" x2=\"").Append(X(1)).Append("\" y1=\"").Append(Y(tick.Position)).Append("\" y2=\"").Append(Y(tick.Position)).Append("\"/>\n");
            // The label is right-aligned 8 units left of the plot and shifted 4 units down to sit
            // centered on its grid line.
            html.Append("<text class=\"axis\" text-anchor=\"end\" x=\"").Append(Number(MarginLeft - 8)).Append("\" y=\"").Append(Number(MarginTop + (1 - tick.Position) * PlotHeight + 4)).Append("\">")
                .Append(Escape(tick.Label)).Append("</text>\n");
        }
        foreach (HealthChartTick tick in chart.XTicks)
        {
            // Date labels share one baseline at 280 − 8 = 272, inside the bottom margin.
            html.Append("<text class=\"axis\" text-anchor=\"middle\" x=\"").Append(X(tick.Position)).Append("\" y=\"").Append(Number(ChartHeight - 8)).Append("\">")
                .Append(Escape(tick.Label)).Append("</text>\n");
        }
        foreach (HealthChartLine line in chart.Lines)
        {
            string css = line.Series is HealthSeries.CpuAverage or HealthSeries.CpuMaximum ? "cpu" : "gpu";
            bool dashed = line.Series is HealthSeries.CpuMaximum or HealthSeries.GpuMaximum;
            foreach (IReadOnlyList<HealthChartPoint> segment in line.Segments)
            {
                // A one-point segment would give a polyline with no length to stroke, so it is
                // drawn as a dot of radius 3 instead.
                if (segment.Count == 1)
                {
                    html.Append("<circle class=\"dot ").Append(css).Append("\" cx=\"").Append(X(segment[0].X)).Append("\" cy=\"").Append(Y(segment[0].Y)).Append("\" r=\"3\"/>\n");
                    continue;
                }
                html.Append("<polyline class=\"line ").Append(css).Append(dashed ? " dashed" : string.Empty).Append("\" points=\"");
                // SVG points take "x,y" pairs separated by spaces.
                html.Append(string.Join(' ', segment.Select(point => X(point.X) + "," + Y(point.Y))));
                html.Append("\"/>\n");
            }
        }
        // Each day gets an equal-width hover band, at least 6 units: 30 tips give 690 / 30 = 23.
        // Bands are centered on the day, so the first and last extend half a band past the plot
        // edges.
        double band = Math.Max(6, PlotWidth / Math.Max(1, chart.Tips.Count));
        foreach (HealthChartDayTip tip in chart.Tips)
        {
            // The title child supplies the browser's native tooltip, so the page needs no script.
            html.Append("<rect class=\"hit\" x=\"").Append(Number(MarginLeft + tip.X * PlotWidth - band / 2)).Append("\" y=\"").Append(Number(MarginTop)).Append("\" width=\"").Append(Number(band)).Append("\" height=\"").Append(Number(PlotHeight)).Append("\"><title>")
                .Append(Escape(tip.Text)).Append("</title></rect>\n");
        }
        html.Append("</svg>\n");

        // The table sits in a details element, collapsed until the summary is clicked; the six
        // headers label the cells that DayRow returns for each row.
        html.Append("<details>\n<summary>").Append(Escape(text(K("Table.Title")))).Append("</summary>\n<table>\n<thead><tr>");
        foreach (string header in new[] { text(K("Table.Day")), text(K("Table.Hours")), text(K("Chart.CpuAverage")), text(K("Chart.CpuMaximum")), text(K("Chart.GpuAverage")), text(K("Chart.GpuMaximum")) })
        {
            html.Append("<th>").Append(Escape(header)).Append("</th>");
        }
        html.Append("</tr></thead>\n<tbody>\n");
        // Days are sorted again here because the table reads the period directly rather than the
        // chart model.
        foreach (HealthDay day in report.Current.Days.OrderBy(item => item.Day))
        {
            html.Append("<tr>");
            foreach (string cell in HealthReportPresentation.DayRow(day, text, format, culture))
            {
                html.Append("<td>").Append(Escape(cell)).Append("</td>");
            }
            html.Append("</tr>\n");
        }
        html.Append("</tbody>\n</table>\n</details>\n</section>\n");

        // Example: fraction 0.5 maps to 56 + 0.5 × 690 = 401.
        string X(double fraction) => Number(MarginLeft + fraction * PlotWidth);
        // Y is inverted because SVG y grows downward: fraction 1 maps to the plot top at 12.
        string Y(double fraction) => Number(MarginTop + (1 - fraction) * PlotHeight);
    }

    /// <summary>
    /// The swatch reuses the chart's line classes so its color and dash match the series;
    /// aria-hidden leaves only the label for screen readers.
    /// </summary>
    private static void AppendLegend(StringBuilder html, string css, bool dashed, string label) =>
        html.Append("<li><svg width=\"28\" height=\"10\" aria-hidden=\"true\"><line class=\"line ").Append(css).Append(dashed ? " dashed" : string.Empty)
            .Append("\" x1=\"1\" x2=\"27\" y1=\"5\" y2=\"5\"/></svg> ").Append(Escape(label)).Append("</li>\n");

    /// <summary>
    /// Up to two decimals with trailing zeros dropped: 401.0 gives "401" and 23.456 gives "23.46".
    /// </summary>
    private static string Number(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
}
