using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace App.Automation {
    public static class AddressCanonicalizer {
        /// <summary>
        /// Parses an IPv4 or IPv6 address with an optional /prefix, clears the host bits and returns
        /// "address/prefix". A bare address gets the full prefix, /32 or /128.
        /// </summary>
        public static string Canonicalize(string text) {
            string[] parts = text.Split('/');
            IPAddress address;
            if (parts.Length > 2 || !IPAddress.TryParse(parts[0], out address) || (address.AddressFamily == AddressFamily.InterNetwork && parts[0].Split('.').Length != 4)) {
                throw new FormatException("Not an IP address: " + text);
            }
            byte[] bytes = address.GetAddressBytes();
            int prefix = bytes.Length * 8;
            if (parts.Length == 2 && (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out prefix) || prefix > bytes.Length * 8)) {
                throw new FormatException("Prefix out of range: " + text);
            }
            for (int bit = prefix; bit < bytes.Length * 8; bit++) {
                bytes[bit / 8] &= (byte)~(0x80 >> (bit % 8));
            }
            return new IPAddress(bytes) + "/" + prefix;
        }
    }
}
