/*
 * Pairs a wall-clock DateTime with its offset from UTC, where UtcDateTime is DateTime minus
 * Offset; for 14:00 with an offset of +02:00 it yields 12:00 UTC.
 */
using System;

namespace nsQUARAVIK.nsPdfConverter.Interop
{
    public struct ClrDateTimeOffset
    {
        public DateTime DateTime;
        public TimeSpan Offset;

        public ClrDateTimeOffset(DateTime dateTime, TimeSpan offset)
        {
            Offset = offset;
            // The kind is forced to Local whatever the input kind, so the stored value is treated
            // as wall time.
            DateTime = DateTime.SpecifyKind(dateTime, DateTimeKind.Local);
        }

        public ClrDateTimeOffset(DateTime dateTime)
        {
            // Round-tripping through UTC makes Offset the machine's local offset at that instant;
            // an Unspecified input is treated as local by ToUniversalTime.
            DateTime universal = dateTime.ToUniversalTime();
            DateTime local = universal.ToLocalTime();
            DateTime = local;
            
            Offset = local - universal;
        }

        public DateTime UtcDateTime => DateTime.SpecifyKind(DateTime - Offset, DateTimeKind.Utc);
        /// <summary>
        /// Converts the stored instant to this machine's zone, which differs from DateTime when
        /// Offset belongs to another zone.
        /// </summary>
        public DateTime LocalDateTime => DateTime.SpecifyKind(DateTime - Offset, DateTimeKind.Utc).ToLocalTime();
        public static ClrDateTimeOffset Now
        {
            get
            {
                DateTime now = DateTime.Now;
                TimeSpan offset = now - now.ToUniversalTime();
                return new ClrDateTimeOffset(DateTime.SpecifyKind(now, DateTimeKind.Local), offset);
            }
        }

        public static ClrDateTimeOffset UtcNow
        {
            get
            {
                return new ClrDateTimeOffset(DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Local), TimeSpan.Zero);
            }
        }

        public int Year => DateTime.Year;
        public int Month => DateTime.Month;
        public int Day => DateTime.Day;
        public int Hour => DateTime.Hour;
        public int Minute => DateTime.Minute;
        public int Second => DateTime.Second;
        public int Millisecond => DateTime.Millisecond;
    }
}
