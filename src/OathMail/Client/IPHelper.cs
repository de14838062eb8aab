/*
 * Classifies IPv4 text by parsing it into a 32-bit number and testing it against a table of
 * network/mask pairs. Text that does not parse counts as reserved. OMAuth gives whole-second Unix
 * timestamps.
 */
using System;

namespace OathMail.Client
{
    public static class IPHelper
    {
        // (network, mask): 0/8, 10/8, 100.64/10, 127/8, 169.254/16, 172.16/12, 192.168/16,
        // 224/4 multicast and 240/4 reserved.
        private static readonly uint[,] Reserved =
        {
            { 0x00000000, 0xFF000000 }, { 0x0A000000, 0xFF000000 }, { 0x64400000, 0xFFC00000 },
            { 0x7F000000, 0xFF000000 }, { 0xA9FE0000, 0xFFFF0000 }, { 0xAC100000, 0xFFF00000 },
            { 0xC0A80000, 0xFFFF0000 }, { 0xE0000000, 0xE0000000 }
        };

        /// <summary>True for a private or reserved IPv4 address, and for anything that is not a dotted quad.</summary>
        public static bool IsReserved(string ip)
        {
            uint v;
            // Null, IPv6 or malformed text is treated as reserved, so it is never reported as a
            // public address.
            if (!TryParse(ip, out v)) return true;
            for (int i = 0; i < Reserved.GetLength(0); i++)
                if ((v & Reserved[i, 1]) == Reserved[i, 0]) return true;
            return false;
        }

        internal static bool TryParse(string ip, out uint value)
        {
            value = 0;
            // Surrounding whitespace is trimmed. "1.2.3" gives three parts and fails.
            var parts = (ip ?? "").Trim().Split('.');
            if (parts.Length != 4) return false;
            foreach (var p in parts)
            {
                byte b;
                // Each part must be 1 to 3 characters and fit in a byte, so "256" and "0001" both
                // fail.
                if (p.Length == 0 || p.Length > 3 || !byte.TryParse(p, out b)) return false;
                value = value << 8 | b;
            }
            return true;
        }
    }

    public static class OMAuth
    {
        /// <summary>Seconds since the Unix epoch.</summary>
        public static long GetNewTimestamp()
        {
            // The cast to long drops the fraction of a second.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }
    }
}
