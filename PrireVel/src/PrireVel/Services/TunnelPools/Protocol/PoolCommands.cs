using Localtonet.ProtocolV3;

namespace Localtonet.TunnelPools;

/// <summary>
/// Starts a live pool backend: what it serves and how it reaches the relay.
/// </summary>
public sealed class StartPoolBackend
{
    public TunnelBackendIdentity Identity { get; set; } = new();
    public PoolBackendTarget Backend { get; set; } = new();
    public PoolTransportGrant Connect { get; set; } = new();
    public string RelayHost { get; set; } = "";
    public int RelayPort { get; set; }

    /// <summary>Hex SHA-256 of the relay's certificate.</summary>
    public string CertificateSha256 { get; set; } = "";
    public int ProtocolType { get; set; }

    /// <summary>The tunnel as ClientRelayPort JSON.</summary>
    public string Configuration { get; set; } = "";
    public string? ManagedServiceSettingsJson { get; set; }
}

public sealed class PoolBackendTarget
{
    public Guid BackendId { get; set; }
    public Guid UserTokenId { get; set; }
    public string? TargetKind { get; set; }
    public string? LocalHost { get; set; }
    public int? LocalPort { get; set; }
}

/// <summary>
/// The credential a backend presents to the relay.
/// </summary>
public sealed class PoolTransportGrant
{
    public Guid BackendId { get; set; }
    public Guid Generation { get; set; }
    public long Epoch { get; set; }
    public Guid DeploymentId { get; set; }
    public string Secret { get; set; } = "";
}

/// <summary>
/// Makes this agent the ingress of a pool.
/// </summary>
public sealed class SetPoolIngress
{
    public TunnelBackendIdentity Identity { get; set; } = new();
    public PoolIngressRoute Route { get; set; } = new();
}

/// <summary>
/// Where an ingress passes its tunnel's clients: the pool's relay, reached as a backend reaches it.
/// </summary>
public sealed class PoolIngressRoute
{
    public PoolIngressDefinition Definition { get; set; } = new();
    public PoolTransportGrant Connect { get; set; } = new();
    public string RelayHost { get; set; } = "";
    public int RelayPort { get; set; }

    /// <summary>Hex SHA-256 of the relay's certificate.</summary>
    public string CertificateSha256 { get; set; } = "";
}

public sealed class PoolIngressDefinition
{
    public Guid TunnelId { get; set; }
}

public static class PoolSecrets
{
    /// <summary>Constant-time comparison; an empty or missing secret equals nothing.</summary>
    public static bool Equal(string? a, string? b) =>
        !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) &&
        System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(a), System.Text.Encoding.UTF8.GetBytes(b));
}
