using System;

namespace TorteBex.Text
{
    /// <summary>
    /// Time stamps and the base64 text of the command protocol.
    /// </summary>
    public static class Encoding
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Seconds since 1970-01-01 UTC, with the fraction of a second.
        /// </summary>
        public static double ConvertToUnixTimestamp(DateTime inDate)
        {
            return (inDate.ToUniversalTime() - UnixEpoch).TotalSeconds;
        }

        /// <summary>
        /// The base64 text of a string's UTF-8 bytes.
        /// </summary>
        public static string base64Encode(string inData)
        {
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(inData));
        }

        public static string base64Decode(string inData)
        {
            return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(inData));
        }
    }
}
