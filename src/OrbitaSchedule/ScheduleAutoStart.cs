/*
 * Starts scheduled tournaments automatically: when the settings allow starting by time, each
 * tournament of the current session still marked "Por abrir" whose date is today and whose time
 * has passed becomes "Jugando". Due tests one tournament. Advance applies Due across the settings'
 * list, sets the start time and clears earlier results.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Threading;

namespace OrbitaSchedule {
    public static class ScheduleAutoStart {
        public static bool Due(Settings settings, Tournament item, DateTime now) {
            if (settings.AutoStartByTime && item.SessionId == settings.CurrentSessionId && item.Status == "Por abrir") {
                TimeSpan startTime;
                DateTime day = item.Date;
                // A tournament dated yesterday never qualifies; a time of "9:30" parses to 09:30
                // and is due from 09:30 today.
                if (day.Date == now.Date && TimeSpan.TryParseExact(item.Time, new[] { @"h\:mm", "hh\\:mm" }, CultureInfo.InvariantCulture, out startTime) && startTime >= TimeSpan.Zero && startTime < TimeSpan.FromDays(1)) {
                    day = item.Date;
                    return day.Date.Add(startTime) <= now;
                }
            }
            return false;
        }

        public static int Advance(Settings settings, DateTime now) {
            int advanced = 0;
            foreach (Tournament t in settings.Tournaments.Where(t => Due(settings, t, now))) {
                t.Status = "Jugando";
                TimeSpan startTime;
                TimeSpan.TryParse(t.Time, CultureInfo.InvariantCulture, out startTime);
                DateTime day = t.Date;
                // StartedAt is the scheduled time, not now, so a late check still records 09:30.
                t.StartedAt = day.Date.Add(startTime);
                t.FinishedAt = null;
                t.Cash = decimal.Zero;
                t.Place = 0;
                t.PrizeItm = null;
                advanced++;
            }
            return advanced;
        }
    }
}
