// Stand-in for the linker P2P/VPN library (not served by any package registry): the client's
// service registry, stores and transfers, all in memory. There is no linker server or peer here:
// signing in succeeds when the client is installed and has a server and a group, and the adapter
// comes up in memory.
namespace linker.messenger
{
    [Flags]
    public enum CommonModes : byte
    {
        Client = 1,
        Server = 2
    }

    public interface ICommonStore
    {
        bool Installed { get; }
        void SetInstalled(bool value);
        void SetModes(CommonModes modes);
        void Confirm();
    }

    internal sealed class CommonStore : ICommonStore
    {
        private CommonModes modes;
        public bool Installed { get; private set; }
        public void SetInstalled(bool value) => Installed = value;
        public void SetModes(CommonModes modes) => this.modes = modes;
        public void Confirm() { }
    }
}

namespace linker.messenger.entry
{
    [Flags]
    public enum ExcludeModule
    {
        None = 0,
        EncryptSecurity = 1,
        Command = 2,
        ResponseSign = 4
    }

    /// <summary>
    /// The service registry: Initialize registers the services, Build makes them (each of the two
    /// once per process), Setup starts the client modules but the excluded ones.
    /// </summary>
    public static class LinkerMessengerEntry
    {
        private static readonly object Gate = new();
        private static List<Func<object>>? registered;
        private static Dictionary<Type, object>? services;

        private static ExcludeModule? setUp;

        public static void Initialize()
        {
            lock (Gate)
                registered ??=
                [
                    () => new linker.messenger.CommonStore(),
                    () => new linker.messenger.signin.SignInClientStore(),
                    () => new linker.messenger.signin.SignInClientState(),
                    () => new linker.messenger.tuntap.TuntapTransfer(),
                    () => new linker.tunnel.TunnelTransfer(),
                    () => new linker.messenger.channel.ChannelConnectionCaching(),
                ];
        }

        public static void Build()
        {
            lock (Gate)
            {
                if (services != null) return;
                var built = (registered ?? throw new InvalidOperationException("Initialize has not run.")).Select(make => make()).ToList();
                services = new Dictionary<Type, object>();
                void Add(object service)
                {
                    for (var type = service.GetType(); type != null && type != typeof(object); type = type.BaseType) services[type] = service;
                    foreach (var contract in service.GetType().GetInterfaces()) services[contract] = service;
                }
                built.ForEach(Add);
                var state = (linker.messenger.signin.SignInClientState)services[typeof(linker.messenger.signin.SignInClientState)];
                var tuntap = (linker.messenger.tuntap.TuntapTransfer)services[typeof(linker.messenger.tuntap.TuntapTransfer)];
                Add(new linker.messenger.signin.SignInClientTransfer((linker.messenger.ICommonStore)services[typeof(linker.messenger.ICommonStore)],
                    (linker.messenger.signin.ISignInClientStore)services[typeof(linker.messenger.signin.ISignInClientStore)], state));
                Add(new linker.messenger.tuntap.client.TuntapConfigTransfer(tuntap));
                Add(new linker.messenger.firewall.FirewallTransfer((linker.messenger.signin.ISignInClientStore)services[typeof(linker.messenger.signin.ISignInClientStore)]));
            }
        }

        public static void Setup(ExcludeModule modules)
        {
            // Only the first call's value is kept, and later calls change nothing. Nothing is
            // started in this stub, so the client modules that the library's Setup starts never
            // run here.
            lock (Gate) setUp ??= modules;
        }

        public static T GetService<T>() where T : class
        {
            lock (Gate)
                return services?.GetValueOrDefault(typeof(T)) as T ?? throw new InvalidOperationException($"No {typeof(T).Name} service: the registry is not built.");
        }
    }
}

namespace linker.messenger.store.file
{
    public class FileConfig
    {
        /// <summary>Keeps the configuration in memory instead of files.</summary>
        public static bool ForceInMemory { get; set; }
    }
}

namespace linker.messenger.signin
{
    public class SignInClientServerInfo
    {
        public string Host { get; set; } = "";
        public string Host1 { get; set; } = "";
        public string[] Hosts { get; set; } = [];
        public string SuperKey { get; set; } = "";
        public string SuperPassword { get; set; } = "";
    }

    public class SignInClientGroupInfo
    {
        public string Id { get; set; } = "";
        public string Password { get; set; } = "";
        public string Name { get; set; } = "";
    }

    public interface ISignInClientStore
    {
        SignInClientGroupInfo Group { get; }
        void SetName(string name);
        void SetUserId(string userId);
        void SetId(string id);
        void SetServer(SignInClientServerInfo server);
        void SetGroups(SignInClientGroupInfo[] groups);
        bool Confirm();
    }

    internal sealed class SignInClientStore : ISignInClientStore
    {
        public string Name { get; private set; } = "";
        public string UserId { get; private set; } = "";
        public string Id { get; private set; } = "";
        public SignInClientServerInfo Server { get; private set; } = new();
        public SignInClientGroupInfo[] Groups { get; private set; } = [];

        /// <summary>The first group set is the one that takes effect.</summary>
        public SignInClientGroupInfo Group => Groups.FirstOrDefault() ?? new SignInClientGroupInfo();

        public void SetName(string name) => Name = name;
        public void SetUserId(string userId) => UserId = userId;
        public void SetId(string id) => Id = id;
        public void SetServer(SignInClientServerInfo server) => Server = server;
        public void SetGroups(SignInClientGroupInfo[] groups) => Groups = groups;
        public bool Confirm() => true;
    }

    public class SignInClientState
    {
        public bool Connected { get; internal set; }
    }

    /// <summary>Signs in to the server named in the store; there is no server here to refuse.</summary>
    public class SignInClientTransfer
    {
        private readonly linker.messenger.ICommonStore common;
        private readonly SignInClientStore store;
        private readonly SignInClientState state;

        internal SignInClientTransfer(linker.messenger.ICommonStore common, ISignInClientStore store, SignInClientState state)
        {
            this.common = common;
            this.store = (SignInClientStore)store;
            this.state = state;
        }

        /// <summary>Signs out, then in again: refused while the client is not installed or has no server or group.</summary>
        public void ReSignIn()
        {
            SignOut();
            if (!common.Installed)
            {
                linker.libs.LoggerHelper.Instance.Log(linker.libs.LoggerTypes.WARNING, "signin: not initialized");
                return;
            }
            state.Connected = !string.IsNullOrEmpty(store.Server.Host) && !string.IsNullOrEmpty(store.Server.SuperKey) && !string.IsNullOrEmpty(store.Group.Id);
        }

        public void SignOut() => state.Connected = false;
    }
}

namespace linker.messenger.channel
{
    public class ChannelConnectionCaching
    {
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, IDisposable> connections = new();

        /// <summary>Drops every cached peer connection.</summary>
        public void Clear()
        {
            foreach (var key in connections.Keys)
                if (connections.TryRemove(key, out var connection)) connection.Dispose();
        }
    }
}

namespace linker.tunnel
{
    public class TunnelTransfer
    {
        private CancellationTokenSource pending = new();

        /// <summary>Cancels the peer connects in progress; later connects get a new token.</summary>
        public void CancelPending()
        {
            var cancelled = Interlocked.Exchange(ref pending, new CancellationTokenSource());
            cancelled.Cancel();
            cancelled.Dispose();
        }
    }
}
