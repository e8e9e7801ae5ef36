using System;

namespace UTLib
{
    public static class Utilities
    {
        /// <summary>
        /// Now, in Unix milliseconds.
        /// </summary>
        public static long GetLongTimestamp()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// A random number from min to max, both included.
        /// </summary>
        public static int Random(int min, int max)
        {
            return System.Random.Shared.Next(min, max + 1);
        }

        /// <summary>
        /// One CSV field: quoted, with inner quotes doubled; null gives an empty field.
        /// </summary>
        public static string ToCsvValue(this string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
