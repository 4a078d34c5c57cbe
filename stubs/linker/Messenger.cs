// Stand-in for the linker P2P/VPN library (not served by any package registry): the client's
// service registry, stores and transfers. There is no linker server or peer here.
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

    public static class LinkerMessengerEntry
    {
        public static void Initialize() => throw new NotImplementedException("issue J");
        public static void Build() => throw new NotImplementedException("issue J");
        public static void Setup(ExcludeModule modules) => throw new NotImplementedException("issue J");
        public static T GetService<T>() where T : class => throw new NotImplementedException("issue J");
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

    public class SignInClientState
    {
        public bool Connected { get; internal set; }
    }

    public class SignInClientTransfer
    {
        public void ReSignIn() => throw new NotImplementedException("issue J");
        public void SignOut() => throw new NotImplementedException("issue J");
    }
}

namespace linker.messenger.channel
{
    public class ChannelConnectionCaching
    {
        /// <summary>Drops every cached peer connection.</summary>
        public void Clear() => throw new NotImplementedException("issue J");
    }
}

namespace linker.tunnel
{
    public class TunnelTransfer
    {
        /// <summary>Cancels the peer connects in progress.</summary>
        public void CancelPending() => throw new NotImplementedException("issue J");
    }
}
