// Stand-in for the linker P2P/VPN library (not served by any package registry): the VPN
// firewall.
using linker.nat;

namespace linker.nat
{
    public enum LinkerFirewallState
    {
        White = 0,
        Disable = 1
    }

    public enum LinkerFirewallProtocolType
    {
        None = 0,
        TCP = 1,
        UDP = 2,
        All = 3
    }

    /// <summary>What a rule does with a matching packet.</summary>
    public enum VpnFirewallAction
    {
        Reject = 0,
        Allow = 1
    }

    public class LinkerFirewall
    {
        /// <summary>Throws on a rule the filter cannot parse.</summary>
        public static void ValidateRules(IEnumerable<linker.messenger.firewall.FirewallRuleInfo> rules) => throw new NotImplementedException("issue J");
    }
}

namespace linker.messenger.firewall
{
    public class FirewallRuleInfo
    {
        public string Id { get; set; } = "";
        public string GroupId { get; set; } = "";
        public string SrcId { get; set; } = "*";
        public string DstCIDR { get; set; } = "0.0.0.0/0";
        public string DstPort { get; set; } = "0";
        public LinkerFirewallProtocolType Protocol { get; set; }
        public VpnFirewallAction Action { get; set; }
        public bool Disabled { get; set; }
        public int OrderBy { get; set; }
    }

    public class FirewallTransfer
    {
        public List<FirewallRuleInfo> Get() => throw new NotImplementedException("issue J");
        public void Replace(List<FirewallRuleInfo> rules, LinkerFirewallState state) => throw new NotImplementedException("issue J");
    }
}
