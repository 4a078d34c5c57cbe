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

    /// <summary>The adapter, in memory: each change runs in turn, Operating while it runs.</summary>
    public class TuntapTransfer
    {
        private readonly object gate = new();
        private Task operation = Task.CompletedTask;

        public TuntapStatus Status { get; private set; }
        public string SetupError { get; private set; } = "";

        /// <summary>Brings the adapter up with the configuration, or down when it should not run.</summary>
        internal Task ApplyAsync(TuntapConfigInfo config)
        {
            lock (gate)
            {
                var previous = operation;
                return operation = Task.Run(async () =>
                {
                    await previous;
                    SetupError = "";
                    Status = TuntapStatus.Operating;
                    await Task.Delay(50);
                    if (config.Running && config.IP.Equals(IPAddress.Any)) SetupError = "The adapter has no address.";
                    Status = config.Running && SetupError == "" ? TuntapStatus.Running : TuntapStatus.Normal;
                });
            }
        }

        /// <summary>False while a change runs; true once the adapter is down.</summary>
        public bool Shutdown()
        {
            lock (gate)
            {
                if (!operation.IsCompleted) return false;
                Status = TuntapStatus.Normal;
                return true;
            }
        }
    }
}

namespace linker.messenger.tuntap.client
{
    using linker.messenger.tuntap;

    /// <summary>The stored adapter configuration; setting whether it runs starts or stops the adapter.</summary>
    public class TuntapConfigTransfer : ITuntapClientStore
    {
        private readonly TuntapTransfer adapter;

        internal TuntapConfigTransfer(TuntapTransfer adapter) => this.adapter = adapter;

        public TuntapConfigInfo Info { get; } = new();

        public void SetRunning(bool running)
        {
            Info.Running = running;
            _ = adapter.ApplyAsync(Info);
        }

        public void SetID(Guid id) => Info.Id = id;

        /// <summary>Stores the settings; with waitForDevice a running adapter takes them at once.</summary>
        public async Task UpdateAsync(TuntapInfo info, bool waitForDevice)
        {
            Info.IP = info.IP;
            Info.PrefixLength = info.PrefixLength;
            Info.Name = info.Name;
            Info.Lans = [.. info.Lans];
            (Info.AutoConnect, Info.Available, Info.Gateway, Info.ShowDelay) = (info.AutoConnect, info.Available, info.Gateway, info.ShowDelay);
            if (waitForDevice && Info.Running) await adapter.ApplyAsync(Info);
        }
    }
}
