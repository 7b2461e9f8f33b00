// Stand-in for the Windows Firewall's automation objects HNetCfg.FwPolicy2 and HNetCfg.FWRule, which
// these machines lack: only the members that the program calls. Rules live in this process's memory,
// shared by every FwPolicy2; nothing reaches a real firewall.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace HNetCfg
{
    [ProgId("HNetCfg.FwPolicy2")]
    public class FwPolicy2
    {
        private static readonly FwRules rules = new FwRules();

        private static readonly Dictionary<int, bool> firewallEnabled = new Dictionary<int, bool> { { 1, true }, { 2, true }, { 4, true } };

        public FwRules Rules => rules;

        /// <summary>Indexed by profile type: 1 domain, 2 private, 4 public. A test may turn one off.</summary>
        public Dictionary<int, bool> FirewallEnabled => firewallEnabled;

        public int CurrentProfileTypes => 2;
    }

    public class FwRules : IEnumerable
    {
        private readonly List<FWRule> items = new List<FWRule>();

        public void Add(FWRule rule)
        {
            lock (items) items.Add(rule);
        }

        public void Remove(string name)
        {
            lock (items) items.RemoveAll(r => r.Name == name);
        }

        public IEnumerator GetEnumerator()
        {
            lock (items) return items.ToArray().GetEnumerator();
        }
    }

    [ProgId("HNetCfg.FWRule")]
    public class FWRule
    {
        public string Name { get; set; }
        public string Grouping { get; set; }
        public string ApplicationName { get; set; }
        public string RemoteAddresses { get; set; }
        public string Description { get; set; }
        public int Protocol { get; set; }
        public int Action { get; set; }
        public int Direction { get; set; }
        public int Profiles { get; set; }
        public bool Enabled { get; set; }
        public string LocalAddresses { get; set; }
        public string LocalPorts { get; set; }
        public string RemotePorts { get; set; }
        public string InterfaceTypes { get; set; }
        public bool EdgeTraversal { get; set; }
    }
}
