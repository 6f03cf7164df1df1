// Stand-in for the maker's BxLibCore library, which cannot be had: written from the broker's
// calls only. A time of day in hours and minutes.
using System;

namespace BxLibCore
{
    public struct BxTime
    {
        // Minutes since midnight, 0 to 1439.
        private readonly int myMinutes;

        /// <summary>
        /// A time from an int HHMM: 0 is midnight, 1430 is 14:30.
        /// </summary>
        public BxTime(int hhmm)
        {
            int hour = hhmm / 100;
            int minute = hhmm % 100;
            if (hhmm < 0 || hour > 23 || minute > 59)
            {
                throw new ArgumentOutOfRangeException("hhmm", hhmm, "Expected a time of day as HHMM, from 0 to 2359.");
            }
            myMinutes = hour * 60 + minute;
        }

        /// <summary>
        /// The time of day (hour and minute) of a DateTime.
        /// </summary>
        public BxTime(DateTime dateTime)
        {
            myMinutes = dateTime.Hour * 60 + dateTime.Minute;
        }

        public static bool operator >(BxTime left, BxTime right)
        {
            return left.myMinutes > right.myMinutes;
        }

        public static bool operator <(BxTime left, BxTime right)
        {
            return left.myMinutes < right.myMinutes;
        }

        public static bool operator ==(BxTime left, BxTime right)
        {
            return left.myMinutes == right.myMinutes;
        }

        public static bool operator !=(BxTime left, BxTime right)
        {
            return left.myMinutes != right.myMinutes;
        }

        public override bool Equals(object obj)
        {
            return obj is BxTime && ((BxTime)obj).myMinutes == myMinutes;
        }

        public override int GetHashCode()
        {
            return myMinutes;
        }
    }
}
