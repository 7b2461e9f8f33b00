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
                        Name = rule.Name,
                        Grouping = rule.Grouping,
                        ApplicationName = rule.ApplicationName,
                        RemoteAddresses = rule.RemoteAddresses,
                        Description = rule.Description,
                        Protocol = rule.Protocol,
                        Action = rule.Action,
                        Direction = rule.Direction,
                        Profiles = rule.Profiles,
                        Enabled = rule.Enabled,
                        LocalAddresses = rule.LocalAddresses,
                        LocalPorts = rule.LocalPorts,
                        RemotePorts = rule.RemotePorts,
                        InterfaceTypes = rule.InterfaceTypes,
                        EdgeTraversal = rule.EdgeTraversal
                    });
                }
            }
            return items;
        }

        public void AddItem(LayoutSettings rule) {
            dynamic firewallRule = Interaction.CreateObject("HNetCfg.FWRule");
            firewallRule.Name = rule.Name;
            firewallRule.Grouping = rule.Grouping;
            firewallRule.ApplicationName = rule.ApplicationName;
            firewallRule.Description = rule.Description;
            firewallRule.Protocol = rule.Protocol;
            firewallRule.LocalAddresses = rule.LocalAddresses;
            firewallRule.RemoteAddresses = rule.RemoteAddresses;
            firewallRule.LocalPorts = rule.LocalPorts;
            firewallRule.RemotePorts = rule.RemotePorts;
            firewallRule.Direction = rule.Direction;
            firewallRule.Action = rule.Action;
            firewallRule.Profiles = rule.Profiles;
            firewallRule.InterfaceTypes = rule.InterfaceTypes;
            firewallRule.EdgeTraversal = rule.EdgeTraversal;
            firewallRule.Enabled = rule.Enabled;
            policy.Rules.Add(firewallRule);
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
