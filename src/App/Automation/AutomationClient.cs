using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.VisualBasic;

namespace App.Automation {
    /// <summary>
    /// Drives the Windows Firewall through its automation objects, late bound. A rule is a
    /// LayoutSettings; only the rules that FirewallManager.IsOwnedRule accepts are listed.
    /// </summary>
    public sealed class AutomationClient : IItemStore {
        private readonly dynamic policy = Interaction.CreateObject("HNetCfg.FwPolicy2");

        public List<LayoutSettings> GetItems() {
            List<LayoutSettings> items = new List<LayoutSettings>();
            foreach (dynamic rule in policy.Rules) {
                if (FirewallManager.IsOwnedRule(rule.Name, rule.Grouping)) {
                    items.Add(new LayoutSettings {
                        TitleText = rule.Name,
                        TitleLabel = rule.Grouping,
                        SubtitleLabel = rule.ApplicationName,
                        SubtitleText = rule.RemoteAddresses,
                        FooterText = rule.Description,
                        Spacing = (int)rule.Protocol,
                        ColumnCount = (int)rule.Action,
                        Rows = (int)rule.Direction,
                        Gap = (int)rule.Profiles,
                        IsEnabled = rule.Enabled,
                        HeaderText = rule.LocalAddresses,
                        HeaderLabel = rule.LocalPorts,
                        FooterLabel = rule.RemotePorts,
                        FooterAltText = rule.InterfaceTypes,
                        ShowBadge = rule.EdgeTraversal
                    });
                }
            }
            return items;
        }

        public void AddItem(LayoutSettings node) {
            dynamic rule = Interaction.CreateObject("HNetCfg.FWRule");
            rule.Name = node.TitleText;
            rule.Grouping = node.TitleLabel;
            rule.ApplicationName = node.SubtitleLabel;
            rule.Description = node.FooterText;
            rule.Protocol = node.Spacing;
            rule.LocalAddresses = node.HeaderText;
            rule.RemoteAddresses = node.SubtitleText;
            rule.LocalPorts = node.HeaderLabel;
            rule.RemotePorts = node.FooterLabel;
            rule.Direction = node.Rows;
            rule.Action = node.ColumnCount;
            rule.Profiles = node.Gap;
            rule.InterfaceTypes = node.FooterAltText;
            rule.EdgeTraversal = node.ShowBadge;
            rule.Enabled = node.IsEnabled;
            policy.Rules.Add(rule);
        }

        public void RemoveByName(string name) {
            policy.Rules.Remove(name);
        }

        /// <summary>
        /// Version is the current profile types; Items holds each profile (1 domain, 2 private,
        /// 4 public) whose firewall is off, and Failures counts those whose state can't be read.
        /// </summary>
        public RuleSnapshot LoadOptions() {
            RuleSnapshot snapshot = new RuleSnapshot { Version = (int)policy.CurrentProfileTypes };
            foreach (int profile in new[] { 1, 2, 4 }) {
                try {
                    if (!(bool)policy.FirewallEnabled[profile]) {
                        snapshot.Items.Add(profile);
                    }
                } catch (Exception) {
                    snapshot.Failures++;
                }
            }
            return snapshot;
        }

        public void Dispose() {
            if (Marshal.IsComObject((object)policy)) {
                Marshal.ReleaseComObject((object)policy);
            }
        }
    }
}
