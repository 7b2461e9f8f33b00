/*
 * Builds rules that bar each configured game path from the addresses of blocked regions, and swaps
 * them into a rule store as one unit. Block and Unblock check their preconditions, build the
 * wanted rule list and pass it to ApplyRules. ApplyRules adds the new rules, verifies them,
 * removes every rule listed before, verifies again, and only then runs the callback that saves
 * settings. A failure at any step rolls back both stages. All comparisons rest on ComputeRuleHash,
 * which ignores rule names. BuildReport and VerifyRuleSupport use the same store and comparison
 * for diagnostics and a probe round trip.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using App.Strings;

namespace App.Automation {
    /// <summary>
    /// Holds a version, integer items and a failure count read through LoadOptions. Block refuses
    /// to proceed while a snapshot is not empty.
    /// </summary>
    public sealed class RuleSnapshot {
        public int Version;
        public int Failures;

        /// <summary>
        /// Empty needs a nonzero version as well as no items and no failures. For example, Version
        /// 0 with no items and 0 failures gives false.
        /// </summary>
        public bool IsEmpty() {
            return Version != 0 && Items.Count == 0 && Failures == 0;
        }

        /// <summary>
        /// The items are joined with the same pooled separator used for address lists. The text
        /// appears in Block's error message and in the report.
        /// </summary>
        public override string ToString() {
            return string.Concat(new object[] {
                StringPool.GetString4(), Version,
                StringPool.GetString5(), string.Join(StringPool.GetString6(), Items),
                StringPool.GetString7(), Failures,
                StringPool.GetString8()
            });
        }

        public List<int> Items = new List<int>();
    }

    public static class FirewallManager {
        public const string RuleGroupId = "BTEBlock.4c3f0650-6244-45ab-9860-a30f4b46779e";
        public const string RuleNamePrefix = "BTEBlock.v1.";

        /// <summary>
        /// The current Windows identity is disposed after the role check.
        /// </summary>
        public static bool IsAdministrator() {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// Only the count matters, but each returned Process is still disposed in the finally
        /// block.
        /// </summary>
        public static bool IsTargetProcessRunning() {
            Process[] processes = Process.GetProcessesByName(StringPool.GetString9());
            try {
                return processes.Length > 0;
            } finally {
                foreach (Process process in processes) {
                    process.Dispose();
                }
            }
        }

        public static bool HasConflictingProcess() {
            Process[] processes = Process.GetProcesses();
            try {
                // The name prefix is matched case-insensitively against every running process.
                return processes.Any(p => p.ProcessName.StartsWith(StringPool.GetString56(), StringComparison.OrdinalIgnoreCase));
            } finally {
                foreach (Process process in processes) {
                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// A null name is never owned. Both the name prefix and the grouping are the pooled values
        /// that BuildRules stamps on its rules.
        /// </summary>
        public static bool IsOwnedRule(string name, string grouping) {
            return name != null && name.StartsWith(StringPool.GetString10(), StringComparison.Ordinal) && grouping == StringPool.GetString11();
        }

        /// <summary>
        /// Settings are validated first. Then each path, in case-insensitive order, and each
        /// blocked region, in ordinal id order, yields one rule per chunk of up to 64 addresses.
        /// The fixed ordering makes the rule index in each name reproducible. Example: 2 paths and
        /// one region with 130 addresses give chunks of 64, 64 and 2 per path, so 6 rules numbered
        /// 0 to 5.
        /// </summary>
        public static List<LayoutSettings> BuildRules(BTEBlock.Settings settings, string batchId, bool strict = true) {
            settings.Validate(strict);
            List<LayoutSettings> rules = new List<LayoutSettings>();
            foreach (string path in settings.GamePaths.OrderBy(p => p, StringComparer.OrdinalIgnoreCase)) {
                IEnumerable<BTEBlock.Region> regions = settings.Catalog.Regions.Where(r => settings.Blocked.Contains(r.Id));
                foreach (BTEBlock.Region region in regions.OrderBy(r => r.Id, StringComparer.Ordinal)) {
                    for (int offset = 0; offset < region.Addresses.Count; offset += 64) {
                        // The name suffix is rules.Count before the add. It is a running index
                        // across the whole batch, so names are unique within one batch id.
                        rules.Add(new LayoutSettings {
                            Name = string.Concat(new object[] { StringPool.GetString10(), batchId, StringPool.GetString12(), rules.Count }),
                            Grouping = StringPool.GetString11(),
                            ApplicationName = path,
                            RemoteAddresses = string.Join(StringPool.GetString6(), region.Addresses.Skip(offset).Take(64)),
                            Description = StringPool.GetString13() + region.Id + StringPool.GetString14()
                        });
                    }
                }
            }
            // The limit is checked only after everything is built. For example, 9 paths with 57
            // chunks each give 513 rules and fail.
            if (rules.Count > 512) {
                throw new Exception(StringPool.GetString15());
            }
            return rules;
        }

        /// <summary>
        /// Name is not hashed, so the same rule built under different batch ids hashes the
        /// same. Addresses go through a set and are sorted, and the path is lower-cased. Because of
        /// this, address order, duplicates and path case do not change the hash.
        /// </summary>
        public static string ComputeRuleHash(LayoutSettings rule) {
            string separator = StringPool.GetString6();
            // Each entry is canonicalized, and the set ignores case, so entries that differ only
            // in spelling or case collapse to one before sorting.
            HashSet<string> addresses = ParseAddressSet(rule.RemoteAddresses);
            string joined = string.Join(separator, addresses.OrderBy(a => a, StringComparer.Ordinal));
            string field = StringPool.GetString16();
            // Grouping and Description are left out along with Name. Every other listed property
            // is joined with the pooled field separator.
            string text = string.Concat(new object[] {
                (rule.ApplicationName ?? StringPool.GetString3()).ToLowerInvariant(), field,
                joined, field,
                rule.Protocol, field,
                rule.Direction, field,
                rule.Action, field,
                rule.Profiles, field,
                rule.Enabled, field,
                rule.LocalAddresses, field,
                rule.LocalPorts, field,
                rule.RemotePorts, field,
                rule.InterfaceTypes, field,
                rule.CaptionText, field,
                rule.EdgeTraversal, field,
                rule.ShowBorder
            });
            // The result is the Base64 text of a 32-byte SHA-256 digest of the UTF-8 text.
            using (SHA256 sha = SHA256.Create()) {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }

        public static HashSet<string> ParseAddressSet(string text) {
            // Null is replaced with a pooled string before the split on commas. Blank parts are
            // dropped, and CanonicalizeEntry may throw for a malformed mask.
            string[] parts = (text ?? StringPool.GetString3()).Split(new char[] { ',' });
            return new HashSet<string>(parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(CanonicalizeEntry), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The lists are compared as multisets of content hashes. Counts must match and the sorted
        /// hashes must agree, so order does not matter but duplicates do. Any exception while
        /// hashing yields false instead of propagating.
        /// </summary>
        public static bool RulesEqual(List<LayoutSettings> first, List<LayoutSettings> second) {
            if (first.Count != second.Count) {
                return false;
            }
            try {
                IEnumerable<string> firstHashes = first.Select(r => ComputeRuleHash(r)).OrderBy(h => h);
                IEnumerable<string> secondHashes = second.Select(r => ComputeRuleHash(r)).OrderBy(h => h);
                return firstHashes.SequenceEqual(secondHashes);
            } catch {
                return false;
            }
        }

        public static void ApplyRules(IItemStore store, List<LayoutSettings> rules, Action onApplied) {
            // This snapshot is both the list of rules to remove and the state that rollback must
            // restore.
            List<LayoutSettings> previous = store.GetItems();
            List<LayoutSettings> added = new List<LayoutSettings>();
            List<LayoutSettings> removed = new List<LayoutSettings>();
            try {
                foreach (LayoutSettings rule in rules) {
                    // Each rule is recorded before its AddItem call, so rollback also removes a
                    // rule whose add failed partway.
                    added.Add(rule);
                    store.AddItem(rule);
                }
                List<LayoutSettings> current = store.GetItems();
                // The old rules are still present at this point, so only store items whose names
                // match a new rule are compared.
                if (!RulesEqual(rules, current.Where(r => rules.Any(x => x.Name == r.Name)).ToList())) {
                    throw new Exception(StringPool.GetString17());
                }
                foreach (LayoutSettings old in previous) {
                    removed.Add(old);
                    store.RemoveByName(old.Name);
                }
                // After removal, the whole store must match the new list exactly.
                if (!RulesEqual(rules, store.GetItems())) {
                    throw new Exception(StringPool.GetString18());
                }
                // Settings are saved only once both checks have passed.
                onApplied();
            } catch (Exception ex) {
                List<string> errors = new List<string>();
                // Removed old rules are restored first, then the added rules are removed by name.
                // Errors are collected so that every rollback step is still attempted.
                foreach (LayoutSettings old in removed) {
                    try {
                        store.AddItem(old);
                    } catch (Exception restoreError) {
                        errors.Add(restoreError.Message);
                    }
                }
                foreach (LayoutSettings rule in added) {
                    try {
                        store.RemoveByName(rule.Name);
                    } catch (Exception removeError) {
                        errors.Add(removeError.Message);
                    }
                }
                // The final check compares the store against the snapshot taken before any change.
                if (!RulesEqual(previous, store.GetItems())) {
                    errors.Add(StringPool.GetString19());
                }
                // The original message is kept and followed by any rollback errors, with the
                // original exception as the inner exception.
                throw new Exception(ex.Message + (errors.Count > 0 ? StringPool.GetString20() + string.Join(StringPool.GetString21(), errors) : StringPool.GetString3()), ex);
            }
        }

        public static void Block(BTEBlock.Settings settings) {
            if (!IsAdministrator()) {
                throw new Exception(StringPool.GetString22());
            }
            if (IsTargetProcessRunning()) {
                throw new Exception(StringPool.GetString23());
            }
            if (HasConflictingProcess()) {
                throw new Exception(StringPool.GetString24());
            }
            // A fresh GUID batch id gives new names on every run, while the hashes still match
            // rules built earlier.
            List<LayoutSettings> rules = BuildRules(settings, Guid.NewGuid().ToString(StringPool.GetString25()), true);
            using (AutomationClient client = new AutomationClient()) {
                // The snapshot check is skipped when there are no rules to add.
                if (rules.Count > 0 && !client.LoadOptions().IsEmpty()) {
                    throw new Exception(StringPool.GetString26() + client.LoadOptions());
                }
                ApplyRules(client, rules, () => FirewallApplier.Save(settings));
            }
        }

        public static void Unblock(BTEBlock.Settings settings) {
            if (!IsAdministrator()) {
                throw new Exception(StringPool.GetString22());
            }
            // Blocked is cleared only on the clone, and the clone is what gets saved.
            BTEBlock.Settings cleared = settings.Clone();
            cleared.Blocked.Clear();
            using (AutomationClient client = new AutomationClient()) {
                // An empty target list makes ApplyRules remove every rule the store lists.
                ApplyRules(client, new List<LayoutSettings>(), () => FirewallApplier.Save(cleared));
            }
        }

        public static string BuildReport(BTEBlock.Settings settings) {
            StringBuilder report = new StringBuilder();
            report.AppendLine(StringPool.GetString27() + DateTime.UtcNow.ToString(StringPool.GetString28()));
            report.AppendLine(string.Concat(new object[] { StringPool.GetString29(), IsAdministrator(), StringPool.GetString30(), IsTargetProcessRunning(), StringPool.GetString31(), HasConflictingProcess() }));
            report.AppendLine(StringPool.GetString32() + settings.Catalog.UpdatedUtc + StringPool.GetString33() + settings.Catalog.Source);
            report.AppendLine(string.Concat(new object[] { StringPool.GetString34(), settings.GamePaths.Count, StringPool.GetString35(), string.Join(StringPool.GetString36(), settings.Blocked) }));
            using (AutomationClient client = new AutomationClient()) {
                report.AppendLine(client.LoadOptions().ToString());
                List<LayoutSettings> existing = client.GetItems();
                report.AppendLine(StringPool.GetString37() + existing.Count);
                // The rules are rebuilt with non-strict validation on a clone under a fixed batch
                // id. Names do not affect RulesEqual, so this compares content only.
                report.AppendLine(StringPool.GetString38() + RulesEqual(BuildRules(settings.Clone(), StringPool.GetString39(), false), existing));
                // This counts configured game paths that do not exist on disk.
                report.AppendLine(StringPool.GetString40() + settings.GamePaths.Count(p => !File.Exists(p)));
                foreach (LayoutSettings rule in existing) {
                    report.AppendLine(string.Concat(new object[] {
                        rule.Name,
                        StringPool.GetString41(), rule.Protocol == 17,
                        StringPool.GetString42(), rule.Enabled,
                        StringPool.GetString43(), rule.Profiles,
                        StringPool.GetString44(), rule.RemoteAddresses.Split(new char[] { ',' }).Length
                    }));
                }
            }
            report.AppendLine(StringPool.GetString45());
            report.AppendLine(StringPool.GetString46());
            return report.ToString();
        }

        public static string VerifyRuleSupport() {
            if (!IsAdministrator()) {
                throw new Exception(StringPool.GetString47());
            }
            // A GUID suffix keeps the probe name from colliding with existing rules.
            string ruleName = StringPool.GetString48() + Guid.NewGuid().ToString(StringPool.GetString25());
            LayoutSettings probe = new LayoutSettings {
                Name = ruleName,
                Grouping = StringPool.GetString11(),
                ApplicationName = System.Windows.Forms.Application.ExecutablePath,
                RemoteAddresses = StringPool.GetString49(),
                Description = StringPool.GetString50()
            };
            using (AutomationClient client = new AutomationClient()) {
                // The probe is added and read back by name, then re-added with a different address
                // text and checked again. Each step needs the read-back rule to hash the same as
                // the probe.
                try {
                    client.AddItem(probe);
                    List<LayoutSettings> found = client.GetItems().Where(r => r.Name == ruleName).ToList();
                    if (!RulesEqual(new List<LayoutSettings> { probe }, found)) {
                        throw new Exception(StringPool.GetString51());
                    }
                    client.RemoveByName(ruleName);
                    probe.RemoteAddresses = StringPool.GetString52();
                    client.AddItem(probe);
                    found = client.GetItems().Where(r => r.Name == ruleName).ToList();
                    if (!RulesEqual(new List<LayoutSettings> { probe }, found)) {
                        throw new Exception(StringPool.GetString53());
                    }
                } finally {
                    // The probe is removed even when a check throws. The absence check below runs
                    // only when no exception escaped.
                    client.RemoveByName(ruleName);
                }
                if (client.GetItems().Any(r => r.Name == ruleName)) {
                    throw new Exception(StringPool.GetString54());
                }
            }
            return StringPool.GetString55();
        }

        private static string CanonicalizeEntry(string entry) {
            string[] parts = entry.Split(new char[] { '/' });
            if (parts.Length == 2 && parts[1].IndexOf('.') >= 0) {
                IPAddress mask;
                // Only 4-byte IPv4 masks are accepted.
                if (!IPAddress.TryParse(parts[1], out mask) || mask.GetAddressBytes().Length != 4) {
                    throw new Exception(StringPool.GetString57());
                }
                int prefixLength = 0;
                bool seenZero = false;
                foreach (byte octet in mask.GetAddressBytes()) {
                    for (int bit = 7; bit >= 0; bit--) {
                        bool set = (octet & (1 << bit)) != 0;
                        // A set bit after a clear one makes the mask non-contiguous and throws, as
                        // with 255.0.255.0.
                        if (set && seenZero) {
                            throw new Exception(StringPool.GetString58());
                        }
                        if (set) {
                            prefixLength++;
                        } else {
                            seenZero = true;
                        }
                    }
                }
                entry = string.Concat(parts[0], StringPool.GetString59(), prefixLength);
            }
            return AddressCanonicalizer.Canonicalize(entry);
        }
    }
}
