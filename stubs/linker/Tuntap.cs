// Stand-in for the linker P2P/VPN library (not served by any package registry): the virtual
// network adapter.
using System.Net;

namespace linker.messenger.tuntap
{
    public enum TuntapStatus : byte
    {
        Normal = 0,
        Operating = 1,
        Running = 2
    }

    public sealed class TuntapLanInfo
    {
        public IPAddress IP { get; set; } = IPAddress.Any;
        public byte PrefixLength { get; set; }
        public bool Disabled { get; set; }
        public IPAddress MapIP { get; set; } = IPAddress.Any;
        public byte MapPrefixLength { get; set; }
        public string Remark { get; set; } = "";
    }

    public class TuntapInfo
    {
        public IPAddress IP { get; set; } = IPAddress.Any;
        public byte PrefixLength { get; set; }
        public string Name { get; set; } = "";
        public TuntapStatus Status { get; set; }
        public bool AutoConnect { get; set; }
        public bool Available { get; set; }
        public bool Gateway { get; set; }
        public bool ShowDelay { get; set; }
        public List<TuntapLanInfo> Lans { get; set; } = [];
    }

    /// <summary>The stored adapter configuration.</summary>
    public class TuntapConfigInfo : TuntapInfo
    {
        public Guid Id { get; set; }
        public bool Running { get; set; }
    }

    public interface ITuntapClientStore
    {
        TuntapConfigInfo Info { get; }
    }

    public class TuntapTransfer
    {
        public TuntapStatus Status { get; internal set; }
        public string SetupError { get; internal set; } = "";
        public bool Shutdown() => throw new NotImplementedException("issue J");
    }
}

namespace linker.messenger.tuntap.client
{
    using linker.messenger.tuntap;

    public class TuntapConfigTransfer
    {
        public TuntapConfigInfo Info { get; } = new();
        public void SetRunning(bool running) => throw new NotImplementedException("issue J");
        public void SetID(Guid id) => throw new NotImplementedException("issue J");
        public Task UpdateAsync(TuntapInfo info, bool waitForDevice) => throw new NotImplementedException("issue J");
    }
}
