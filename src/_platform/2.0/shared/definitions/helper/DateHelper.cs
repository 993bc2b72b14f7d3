using System;
using ELTATIX.Script.Helpers;
using Stage = ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Common.Definitions.Process;
using SAL.Schema;
using SAL.Schema.Filters;
using SAL.Abstractions;
using Newtonsoft.Json.Linq;

namespace ELTATIX.Sources.HELPER
{
    public static class DateHelper
    {
        /// <summary>
        /// Нормализует дату к UTC, сохраняя инстант.
        /// Unspecified трактуется как UTC (т.к. из БД/JSON мы хотим единообразия).
        /// </summary>
        public static DateTime ToUtc(DateTime value)
        {

            // Local values are converted using the machine's time zone. Unspecified values are
            // only relabelled, so 10:00 Unspecified becomes 10:00 UTC with the clock value
            // unchanged.
            return value.Kind switch
            {
                DateTimeKind.Utc => value,
                DateTimeKind.Local => value.ToUniversalTime(),
                _ => DateTime.SpecifyKind(value, DateTimeKind.Utc) // Unspecified интерпретируем как UTC
            };
        }

        /// <summary>
        /// Создает DateTime с Kind=Utc.
        /// Любой параметр можно не задавать — берется текущее значение в UTC.
        /// </summary>
        public static DateTime Create(
            int? year = null,
            int? month = null,
            int? day = null,
            int? hour = null,
            int? minute = null,
            int? second = null,
            int? millisecond = null,
            DateTimeKind? kind = DateTimeKind.Utc)
        {
            // All missing parts come from this single snapshot. Mixing given and current parts can
            // form an invalid date. For example, day 31 together with a current 30-day month
            // throws ArgumentOutOfRangeException.
            var now = DateTime.UtcNow;

            int y = year ?? now.Year;
            int m = month ?? now.Month;
            int d = day ?? now.Day;
            int h = hour ?? now.Hour;
            int min = minute ?? now.Minute;
            int s = second ?? now.Second;
            int ms = millisecond ?? now.Millisecond;

            // An explicit Local kind only stamps the fields as local and does not convert them.
            DateTimeKind k = kind ?? DateTimeKind.Utc;

            return new DateTime(y, m, d, h, min, s, ms, k);
        }
    }
}
