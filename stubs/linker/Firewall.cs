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
        /// <summary>
        /// Throws on a rule the filter cannot parse. Ports: "0" or "*" (any), a number, "a-b" or a
        /// comma list; destination: "0", "*" or an IPv4 address with an optional /0-32; sources:
        /// "*" or a comma list of ids.
        /// </summary>
        public static void ValidateRules(IEnumerable<linker.messenger.firewall.FirewallRuleInfo> rules)
        {
            static bool Port(string text) => int.TryParse(text, out var port) && port is >= 1 and <= 65535;
            foreach (var rule in rules)
            {
                var ports = rule.DstPort.Trim();
                var portsValid = ports is "0" or "*"
                    || ports.Split('-') is [var from, var to] && Port(from) && Port(to) && int.Parse(from) <= int.Parse(to)
                    || ports.Split(',').All(p => Port(p.Trim()));
                var cidr = rule.DstCIDR.Trim().Split('/');
                var cidrValid = cidr is ["0" or "*"]
                    || System.Net.IPAddress.TryParse(cidr[0], out var address) && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                    && (cidr.Length == 1 || cidr.Length == 2 && int.TryParse(cidr[1], out var prefix) && prefix is >= 0 and <= 32);
                if (!portsValid || !cidrValid || rule.SrcId.Split(',').Any(string.IsNullOrWhiteSpace))
                    throw new ArgumentException($"Firewall rule {rule.Id} cannot be parsed (port '{rule.DstPort}', destination '{rule.DstCIDR}', sources '{rule.SrcId}').");
            }
        }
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

    /// <summary>
    /// The firewall's rules, all groups'. Rules replaced are stamped with the signed-in group and
    /// kept in the order the filter applies them: rejecting rules first, then by id.
    /// </summary>
    public class FirewallTransfer
    {
        private readonly linker.messenger.signin.ISignInClientStore signIn;
        private readonly object gate = new();
        private List<FirewallRuleInfo> rules = [];
        private LinkerFirewallState state = LinkerFirewallState.Disable;

        internal FirewallTransfer(linker.messenger.signin.ISignInClientStore signIn) => this.signIn = signIn;

        public List<FirewallRuleInfo> Get()
        {
            lock (gate) return [.. rules];
        }

        public void Replace(List<FirewallRuleInfo> rules, LinkerFirewallState state)
        {
            foreach (var rule in rules) rule.GroupId = signIn.Group.Id;
            lock (gate)
            {
                this.rules = [.. rules.OrderBy(r => r.OrderBy).ThenBy(r => r.Id, StringComparer.Ordinal)];
                this.state = state;
            }
        }
    }
}
