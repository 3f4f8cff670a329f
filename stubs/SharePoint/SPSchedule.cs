// Stand-in for SharePoint's timer job schedules: when a job is due.
using System;
using System.Globalization;

namespace Microsoft.SharePoint
{
    public abstract class SPSchedule
    {
        /// <summary>Whether a job last run at lastRun is due at now (stand-in only; the timer service decides this).</summary>
        public abstract bool IsDue(DateTime lastRun, DateTime now);

        /// <summary>
        /// The public SharePoint FromString reads readable text such as "daily between 22:00:00 and
        /// 23:00:00", but this stub reads only the pipe-separated form that its ToString overrides
        /// write.
        /// </summary>
        internal static SPSchedule FromString(string value)
        {
            string[] parts = value.Split('|');
            switch (parts[0])
            {
                case "OneTime": return new SPOneTimeSchedule(DateTime.Parse(parts[1], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));
                case "Daily":
                    SPDailySchedule daily = new SPDailySchedule();
                    daily.BeginHour = int.Parse(parts[1], CultureInfo.InvariantCulture);
                    daily.BeginMinute = int.Parse(parts[2], CultureInfo.InvariantCulture);
                    daily.EndHour = int.Parse(parts[3], CultureInfo.InvariantCulture);
                    daily.EndMinute = int.Parse(parts[4], CultureInfo.InvariantCulture);
                    return daily;
                case "Minute":
                    SPMinuteSchedule schedule = new SPMinuteSchedule();
                    schedule.Interval = int.Parse(parts[1], CultureInfo.InvariantCulture);
                    return schedule;
            }
            throw new FormatException("Unknown schedule: " + value);
        }
    }

    public class SPOneTimeSchedule : SPSchedule
    {
        private readonly DateTime time;

        public SPOneTimeSchedule(DateTime time) { this.time = time; }

        public override bool IsDue(DateTime lastRun, DateTime now)
        {
            return lastRun == DateTime.MinValue && time <= now;
        }

        public override string ToString()
        {
            return "OneTime|" + time.ToString("o", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Every Interval minutes.</summary>
    public class SPMinuteSchedule : SPSchedule
    {
        /// <summary>
        /// IsDue and ToString here ignore BeginSecond and EndSecond, unlike SharePoint, whose timer
        /// uses them to place the run within the interval.
        /// </summary>
        public int BeginSecond { get; set; }
        public int EndSecond { get; set; }
        public int Interval { get; set; }

        public override bool IsDue(DateTime lastRun, DateTime now)
        {
            return lastRun.AddMinutes(Interval) <= now;
        }

        public override string ToString()
        {
            return "Minute|" + Interval.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Once a day, between the begin and end time.</summary>
    public class SPDailySchedule : SPSchedule
    {
        public int BeginSecond { get; set; }
        public int EndSecond { get; set; }
        public int BeginHour { get; set; }
        public int BeginMinute { get; set; }
        public int EndHour { get; set; }
        public int EndMinute { get; set; }

        public override bool IsDue(DateTime lastRun, DateTime now)
        {
            TimeSpan time = now.TimeOfDay;
            return lastRun.Date < now.Date && time >= new TimeSpan(BeginHour, BeginMinute, 0) && time <= new TimeSpan(EndHour, EndMinute, 0);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "Daily|{0}|{1}|{2}|{3}", BeginHour, BeginMinute, EndHour, EndMinute);
        }
    }
}
