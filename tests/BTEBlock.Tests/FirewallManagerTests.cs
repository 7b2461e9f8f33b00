using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Automation;
using App.Strings;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BTEBlock.Tests
{
    public class FirewallManagerTests
    {
        internal static void DeleteSavedSettings()
        {
            File.Delete(FirewallApplier.SavedPath);
        }

        private static Region MakeRegion(string id, int addresses)
        {
            return new Region { Id = id, Addresses = Enumerable.Range(0, addresses).Select(n => "198.51.100." + n).ToList() };
        }

        private static string MakeGameFile(string directory, string name)
        {
            string path = Path.Combine(directory, name);
            Directory.CreateDirectory(directory);
            File.WriteAllText(path, "");
            return path;
        }

        private static Settings MakeSettings()
        {
            string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Settings settings = new Settings();
            settings.Catalog.Regions.AddRange(new[] { MakeRegion("b", 130), MakeRegion("a", 1), MakeRegion("c", 2) });
            settings.GamePaths.AddRange(new[] { MakeGameFile(directory, "b.exe"), MakeGameFile(directory, "A.exe") });
            settings.Blocked.AddRange(new[] { "b", "a" });
            return settings;
        }

        private static List<LayoutSettings> Installed()
        {
            using (AutomationClient client = new AutomationClient())
            {
                return client.GetItems();
            }
        }

        [Fact]
        public void ParseAddressSetCanonicalizesEntriesAndRefusesAGappedMask()
        {
            Assert.Equal(new[] { "192.0.2.0/24", "198.51.100.7/32", "203.0.113.128/25" },
                FirewallManager.ParseAddressSet("192.0.2.9/255.255.255.0,198.51.100.7,,203.0.113.200/25").OrderBy(a => a));
            Assert.ThrowsAny<Exception>(() => FirewallManager.ParseAddressSet("192.0.2.0/255.0.255.0"));
        }

        [Fact]
        public void RulesEqualIgnoresOrderAndDuplicatesAndIsFalseOnABadMask()
        {
            List<LayoutSettings> rules = new List<LayoutSettings> { new LayoutSettings { RemoteAddresses = "192.0.2.1,198.51.100.1" } };
            Assert.True(FirewallManager.RulesEqual(rules, new List<LayoutSettings> { new LayoutSettings { RemoteAddresses = "198.51.100.1/32,192.0.2.1,192.0.2.1" } }));
            Assert.False(FirewallManager.RulesEqual(rules, new List<LayoutSettings> { new LayoutSettings { RemoteAddresses = "192.0.2.1/255.0.255.0" } }));
        }

        [Fact]
        public void BuildRulesSplitsRegionsIntoRulesOf64ByPathThenRegion()
        {
            Settings settings = MakeSettings();
            List<LayoutSettings> rules = FirewallManager.BuildRules(settings, "batch");
            Assert.Equal(new[] { "A.exe", "A.exe", "A.exe", "A.exe", "b.exe", "b.exe", "b.exe", "b.exe" }, rules.Select(r => Path.GetFileName(r.ApplicationName)));
            Assert.Equal(new[] { 1, 64, 64, 2, 1, 64, 64, 2 }, rules.Select(r => r.RemoteAddresses.Split(',').Length));
            Assert.Equal(rules.Count, rules.Select(r => r.Name).Distinct().Count());
        }

        [Fact]
        public void BuildRulesRefusesMissingGameInStrictModeAndMoreThan512Rules()
        {
            Settings settings = MakeSettings();
            settings.GamePaths.Add(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".exe"));
            Assert.ThrowsAny<Exception>(() => FirewallManager.BuildRules(settings, "batch", true));
            Assert.Equal(12, FirewallManager.BuildRules(settings, "batch", false).Count);
            settings.GamePaths.AddRange(Enumerable.Range(0, 125).Select(n => "game" + n + ".exe"));
            Assert.Equal(512, FirewallManager.BuildRules(settings, "batch", false).Count);
            settings.GamePaths.Add("one-too-many.exe");
            Assert.ThrowsAny<Exception>(() => FirewallManager.BuildRules(settings, "batch", false));
        }

        [Fact]
        public void BlockPutsItsRulesInPlaceReplacesThemAndUnblockRemovesThem()
        {
            Settings settings = MakeSettings();
            FirewallManager.Block(settings);
            Assert.True(FirewallManager.RulesEqual(FirewallManager.BuildRules(settings, "expected"), Installed()));
            Assert.Equal(settings.Blocked, FirewallApplier.Load().Blocked);

            settings.Blocked.Remove("b");
            FirewallManager.Block(settings);
            Assert.True(FirewallManager.RulesEqual(FirewallManager.BuildRules(settings, "expected"), Installed()));

            FirewallManager.Unblock(settings);
            Assert.Empty(Installed());
            Assert.Empty(FirewallApplier.Load().Blocked);
            Assert.Equal(new[] { "a" }, settings.Blocked);
        }

        [Fact]
        public void BlockRefusesWhileAProfileIsOff()
        {
            Dictionary<int, bool> enabled = new HNetCfg.FwPolicy2().FirewallEnabled;
            enabled[4] = false;
            try
            {
                int before = Installed().Count;
                Exception error = Assert.ThrowsAny<Exception>(() => FirewallManager.Block(MakeSettings()));
                using (AutomationClient client = new AutomationClient())
                {
                    Assert.Contains(client.LoadOptions().ToString(), error.Message);
                }
                Assert.Equal(before, Installed().Count);
            }
            finally
            {
                enabled[4] = true;
            }
        }

        private sealed class FailingStore : IItemStore
        {
            public readonly AutomationClient Inner = new AutomationClient();

            public int AddsBeforeFailure;

            public List<LayoutSettings> GetItems() => Inner.GetItems();

            public void AddItem(LayoutSettings rule)
            {
                if (AddsBeforeFailure-- == 0)
                {
                    throw new Exception("add failed");
                }
                Inner.AddItem(rule);
            }

            public void RemoveByName(string name) => Inner.RemoveByName(name);

            public void Dispose() => Inner.Dispose();
        }

        [Fact]
        public void ApplyRulesPutsThePreviousRulesBackWhenTheStoreFailsHalfWay()
        {
            Settings settings = MakeSettings();
            FirewallManager.Block(settings);
            List<LayoutSettings> previous = Installed();
            settings.Blocked.Remove("b");
            using (FailingStore store = new FailingStore { AddsBeforeFailure = 1 })
            {
                Exception error = Assert.ThrowsAny<Exception>(() => FirewallManager.ApplyRules(store, FirewallManager.BuildRules(settings, "next"), () => { }));
                Assert.Equal("add failed", error.Message);
            }
            Assert.True(FirewallManager.RulesEqual(previous, Installed()));
            FirewallManager.Unblock(settings);
        }

        [Fact]
        public void ReportListsEachRuleAndCheckLeavesNoProbeBehind()
        {
            Settings settings = MakeSettings();
            FirewallManager.Block(settings);
            List<LayoutSettings> installed = Installed();
            string report = FirewallManager.BuildReport(settings);
            Assert.Contains(StringPool.GetString37() + installed.Count + Environment.NewLine, report);
            Assert.All(installed, rule => Assert.Contains(rule.Name + StringPool.GetString41(), report));

            FirewallManager.VerifyRuleSupport();
            Assert.True(FirewallManager.RulesEqual(installed, Installed()));
            FirewallManager.Unblock(settings);
        }

        [Fact]
        public void LoadGivesTheShippedCatalogUntilSettingsAreSaved()
        {
            DeleteSavedSettings();
            Settings shipped = FirewallApplier.Load();
            Assert.Equal(11, shipped.Catalog.Regions.Count);
            Assert.Empty(shipped.Blocked);

            shipped.Blocked.Add(shipped.Catalog.Regions[3].Id);
            FirewallApplier.Save(shipped);
            Assert.Equal(shipped.Blocked, FirewallApplier.Load().Blocked);
            DeleteSavedSettings();
        }
    }
}
