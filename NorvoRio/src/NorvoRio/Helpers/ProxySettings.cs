using PrireVel.Networking;

namespace NorvoRio.Helpers
{
    /// <summary>
    /// The outbound proxy from --proxy none|env|&lt;URL&gt; and --proxy-user user:password.
    /// </summary>
    public static class ProxySettings
    {
        /// <summary>
        /// Builds the proxy configuration from the arguments and applies it; throws
        /// <see cref="ArgumentException"/> with the reason when a value is invalid.
        /// </summary>
        public static void Apply(IReadOnlyDictionary<string, string> arguments)
        {
            arguments.TryGetValue("--proxy", out var proxy);
            var configuration = proxy?.ToLowerInvariant() switch
            {
                null or "none" => ProxyConfiguration.Direct,
                "env" => ProxyConfiguration.FromEnvironment(Environment.GetEnvironmentVariable),
                _ => ProxyConfiguration.Explicit(ProxyOptions.Parse(proxy))
            };
            if (arguments.TryGetValue("--proxy-user", out var user))
            {
                var separator = user.IndexOf(':');
                if (separator < 0)
                    throw new ArgumentException("--proxy-user must be user:password.");
                configuration = configuration.WithCredentials(user[..separator], user[(separator + 1)..]);
            }
            OutboundProxy.Configure(configuration);
        }
    }
}
