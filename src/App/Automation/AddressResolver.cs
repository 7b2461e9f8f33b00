/*
 * Resolves the address to ping for a region and reduces network text to a form without its slash
 * suffix. GetPingAddress uses the region's own PingAddress when it is set. Otherwise it looks up
 * the region id in a fixed fallback table. NormalizeNetwork rejects text that already contains a
 * slash and keeps only the part of the canonical form before its last slash. Both methods return
 * the same pooled string when they have nothing to resolve.
 */
using System;
using System.Collections.Generic;
using App.Strings;

namespace App.Automation {
    public static class AddressResolver {
        public static string GetPingAddress(BTEBlock.Region region) {
            string address = region.PingAddress;
            if (address == null) {
                string fallback;
                // The table is consulted only when PingAddress is null, so an empty PingAddress is
                // returned as it is.
                if (!FallbackPingAddresses.TryGetValue(region.Id, out fallback)) {
                    return StringPool.GetString3();
                }
                address = fallback;
            }
            return address;
        }

        public static string NormalizeNetwork(string text) {
            if (string.IsNullOrWhiteSpace(text)) {
                return StringPool.GetString3();
            }
            // A slash is rejected up front. The slash cut below is then looked for only in the
            // canonicalizer's output.
            if (text.IndexOf('/') >= 0) {
                throw new Exception(StringPool.GetString60());
            }
            string canonical = AddressCanonicalizer.Canonicalize(text.Trim());
            return canonical.Substring(0, canonical.LastIndexOf('/'));
        }

        /// <summary>
        /// Keys are region ids matched with the default case-sensitive comparer, so an id differing
        /// only in case finds no fallback.
        /// </summary>
        private static readonly Dictionary<string, string> FallbackPingAddresses = new Dictionary<string, string> {
            { StringPool.GetString61(), StringPool.GetString62() },
            { StringPool.GetString63(), StringPool.GetString64() },
            { StringPool.GetString65(), StringPool.GetString66() },
            { StringPool.GetString67(), StringPool.GetString68() },
            { StringPool.GetString69(), StringPool.GetString70() },
            { StringPool.GetString71(), StringPool.GetString72() },
            { StringPool.GetString73(), StringPool.GetString74() },
            { StringPool.GetString75(), StringPool.GetString76() },
            { StringPool.GetString77(), StringPool.GetString78() },
            { StringPool.GetString79(), StringPool.GetString80() },
            { StringPool.GetString81(), StringPool.GetString82() }
        };
    }
}
