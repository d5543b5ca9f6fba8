/*
 * Turns a period's per-day CPU and GPU temperature averages and maxima into normalized chart
 * geometry, where every X and Y is a fraction from 0 to 1, plus localized axis labels and hover
 * tips. Build orders the days and derives a date span from the period bounds, widened to cover any
 * day outside them. It derives a Celsius range from the non-null samples, then passes local X and
 * Y mappers to Line, which cuts each series into runs of consecutive days. The model therefore
 * holds finished strings and fractions, never pixel sizes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sentinel.Core.HealthReport;

namespace Sentinel.App;

/// <summary>
/// Display-culture temperature chart of a health period: nullable samples stay gaps,
/// the Y scale adapts to the available samples, and every axis label is localized.
/// </summary>
internal sealed record HealthChartModel(
    IReadOnlyList<HealthChartLine> Lines,
    IReadOnlyList<HealthChartTick> YTicks,
    IReadOnlyList<HealthChartTick> XTicks,
    IReadOnlyList<HealthChartDayTip> Tips)
{

    /// <summary>Builds the chart for a period; returns null when the period holds no temperature sample.</summary>
    public static HealthChartModel? Build(
        HealthPeriod period,
        Func<string, string> text,
        Func<string, object[], string> format,
        CultureInfo culture,
        TimeZoneInfo? zone = null)
    {
        ArgumentNullException.ThrowIfNull(period);
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(format);
        ArgumentNullException.ThrowIfNull(culture);

        // Sorting matters: Line detects gaps by comparing each day with the one before, and
        // days[0] and days[^1] are taken as the earliest and latest day.
        HealthDay[] days = [.. period.Days.OrderBy(day => day.Day)];
        // Nulls are dropped here, so a period that has days but no readings at all returns null
        // rather than an empty chart.
        double[] samples = [.. days.SelectMany(day => new double?[] { day.CpuAverage, day.CpuMaximum, day.GpuAverage, day.GpuMaximum }).Where(value => value is not null).Select(value => value!.Value)];
        if (samples.Length == 0)
        {
            return null;
        }

        zone ??= TimeZoneInfo.Local;
        // Period bounds become calendar dates in the chosen zone; the checks below widen them when
        // a stored day falls outside.
        DateTime start = TimeZoneInfo.ConvertTimeFromUtc(AsUtc(period.FromUtc), zone).Date;
        DateTime end = TimeZoneInfo.ConvertTimeFromUtc(AsUtc(period.ToUtc), zone).Date;
        if (days[0].Day.Date < start)
        {
            start = days[0].Day.Date;
        }
        if (days[^1].Day.Date > end)
        {
            end = days[^1].Day.Date;
        }
        // Floored at one day so X never divides by zero; a single-day chart places that day at 0.
        double span = Math.Max(1, (end - start).TotalDays);
        // Example: samples 43.5 to 71 give low = floor(41.5 / 10) * 10 = 40 and high = ceil(73 /
        // 10) * 10 = 80. Low never drops below 0.
        double low = Math.Max(0, Math.Floor((samples.Min() - 2) / 10) * 10);
        double high = Math.Ceiling((samples.Max() + 2) / 10) * 10;
        // Keeps at least 20 degrees of range: a flat 45 gives 40 and 50, so high becomes 60.
        if (high - low < 20)
        {
            high = low + 20;
        }
        // Ticks every 20 degrees once the range exceeds 80; a 40 to 80 range keeps step 10 and
        // five intervals.
        double step = (high - low) / 10 > 8 ? 20 : 10;

        double X(DateTime day) => Math.Clamp((day.Date - start).TotalDays / span, 0.0, 1.0);
        double Y(double value) => Math.Clamp((value - low) / (high - low), 0.0, 1.0);

        List<HealthChartLine> lines =
        [
            Line(HealthSeries.CpuAverage, days, day => day.CpuAverage, X, Y),
            Line(HealthSeries.CpuMaximum, days, day => day.CpuMaximum, X, Y),
            Line(HealthSeries.GpuAverage, days, day => day.GpuAverage, X, Y),
            Line(HealthSeries.GpuMaximum, days, day => day.GpuMaximum, X, Y),
        ];

        List<HealthChartTick> yTicks = [];
        // The 0.001 slack lets accumulated floating-point error still emit the tick at high.
        for (double value = low; value <= high + 0.001; value += step)
        {
            yTicks.Add(new HealthChartTick(Y(value), format(HealthReportPresentation.Key("Unit.Celsius"), [value.ToString("0", culture)])));
        }
        // Aims at about six date labels: a 30-day span gives stride 6 and offsets 0, 6, …, 30.
        // When the span is not a multiple of the stride, the last label falls before end.
        int stride = (int)Math.Max(1, Math.Ceiling(span / 5));
        List<HealthChartTick> xTicks = [];
        for (int offset = 0; offset <= span; offset += stride)
        {
            DateTime day = start.AddDays(offset);
            xTicks.Add(new HealthChartTick(X(day), day.ToString("M", culture)));
        }
        List<HealthChartDayTip> tips = [];
        foreach (HealthDay day in days)
        {
            // One tip per day, even when all four values are null; missing values show the
            // Chart.NoValue text.
            tips.Add(new HealthChartDayTip(
                X(day.Day),
                format(HealthReportPresentation.Key("Chart.Tip"), [day.Day.ToString("M", culture), Celsius(day.CpuAverage), Celsius(day.CpuMaximum), Celsius(day.GpuAverage), Celsius(day.GpuMaximum)])));
        }
        return new HealthChartModel(lines, yTicks, xTicks, tips);

        string Celsius(double? value) => value is { } number
            ? format(HealthReportPresentation.Key("Unit.Celsius"), [number.ToString("0", culture)])
            : text(HealthReportPresentation.Key("Chart.NoValue"));
    }

    /// <summary>
    /// Splits one series into separate point lists so the renderer draws no line across missing
    /// data. Example: values on days 1, 2 and 4 give segments [1, 2] and [4].
    /// </summary>
    private static HealthChartLine Line(HealthSeries series, HealthDay[] days, Func<HealthDay, double?> pick, Func<DateTime, double> xOf, Func<double, double> yOf)
    {
        List<IReadOnlyList<HealthChartPoint>> segments = [];
        List<HealthChartPoint> current = [];
        DateTime? previous = null;
        foreach (HealthDay day in days)
        {
            double? value = pick(day);
            // A gap means more than one calendar day since the last day that had a value; previous
            // is reset after a null, so a null alone also closes the segment.
            bool gap = previous is not null && (day.Day.Date - previous.Value.Date).TotalDays > 1;
            if (value is null || gap)
            {
                if (current.Count > 0)
                {
                    segments.Add(current);
                    current = [];
                }
            }
            if (value is { } sample)
            {
                current.Add(new HealthChartPoint(xOf(day.Day), yOf(sample)));
                previous = day.Day;
            }
            else
            {
                previous = null;
            }
        }
        if (current.Count > 0)
        {
            segments.Add(current);
        }
        return new HealthChartLine(series, segments);
    }

    /// <summary>
    /// Local and Unspecified kinds go through ToUniversalTime, which treats Unspecified as local
    /// time.
    /// </summary>
    private static DateTime AsUtc(DateTime time) => time.Kind == DateTimeKind.Utc ? time : DateTime.SpecifyKind(time.ToUniversalTime(), DateTimeKind.Utc);
}
