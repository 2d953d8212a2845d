/*
 * Formats a TimeSpan in one of two modes. The default gives one number in the largest unit whose
 * threshold the duration has not reached, with decimalPlaces decimals. The chained mode lists
 * whole components from days down to nanoseconds; decimalPlaces plays no part there.
 */
using System.Text;

namespace Veltedor.Modules.Utilities;

public  static class TimeSpanSmartFormatter
{
    extension(TimeSpan duration)
    {
        public string ToSmartString(int decimalPlaces = 2, bool chained = false)
        {
            if (!chained)
            {
                // The F format uses the current culture's decimal separator.
                string Format(double value) => value.ToString($"F{decimalPlaces}");
            
                // Thresholds step up unit by unit: 1.5 seconds passes the ns, μs and ms checks
                // (1,500 ms) and prints 1.50sec with the default two decimals.
                if (duration.TotalNanoseconds < 1_000)
                    return Format(duration.TotalNanoseconds) + "ns";

                if (duration.TotalMicroseconds < 1_000)
                    return Format(duration.TotalMicroseconds) + "μs";

                if (duration.TotalMilliseconds < 1_000)
                    return Format(duration.TotalMilliseconds) + "ms";

                if (duration.TotalSeconds < 60)
                    return Format(duration.TotalSeconds) + "sec";

                if (duration.TotalMinutes < 60)
                    return Format(duration.TotalMinutes) + "min";

                // From 24 hours on, the total is given in days, so 36 hours prints 1.50d.
                return duration.TotalHours < 24 
                    ? Format(duration.TotalHours) + "h" 
                    : Format(duration.TotalDays) + "d";
            }
            else
            {
                var builder = new StringBuilder();

                // Each step appends a component and subtracts it, so the next Total check sees
                // only the remainder; 1 h 2 min 3.004 s gives 1h2m3s4ms0ns.
                if (duration.TotalDays >= 1)
                {
                    builder.Append($"{duration.Days}d");
                    duration -= TimeSpan.FromDays(duration.Days);
                }

                if (duration.TotalHours >= 1)
                {
                    builder.Append($"{duration.Hours}h");
                    duration -= TimeSpan.FromHours(duration.Hours);
                }

                if (duration.TotalMinutes >= 1)
                {
                    builder.Append($"{duration.Minutes}m");
                    duration -= TimeSpan.FromMinutes(duration.Minutes);
                }
            
                if (duration.TotalSeconds >= 1)
                {
                    builder.Append($"{duration.Seconds}s");
                    duration -= TimeSpan.FromSeconds(duration.Seconds);
                }
            
                if (duration.TotalMilliseconds >= 1)
                {
                    builder.Append($"{duration.Milliseconds}ms");
                    duration -= TimeSpan.FromMilliseconds(duration.Milliseconds);
                }
            
                if (duration.TotalMicroseconds >= 1)
                {
                    builder.Append($"{duration.Microseconds}μs");
                    duration -= TimeSpan.FromMicroseconds(duration.Microseconds);
                }
            
                // Nanoseconds is appended even when zero and comes in steps of 100, the tick
                // resolution.
                builder.Append($"{duration.Nanoseconds}ns");
            
                return builder.ToString();
            }
        }
    }
}
