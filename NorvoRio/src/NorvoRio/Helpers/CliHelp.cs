namespace NorvoRio.Helpers
{
    public static class CliHelp
    {
        /// <summary>Prints the usage and returns true when a help flag is given.</summary>
        public static bool HandleHelp(string[] args)
        {
            if (!args.Any(a => a is "--help" or "-h" or "-?" or "help" or "/?"))
                return false;
            Console.WriteLine("""
                Usage: NorvoRio [authtoken <token> | --authtoken <token>] [options]

                  authtoken, --authtoken <token>   sign in with this 33-character token (else the saved one, else a prompt)
                  --version                        print the version and exit
                  --network                        list the network interfaces and their addresses, then exit
                  --net <name> --ip <address>      send outbound traffic from this interface address
                  --proxy none|env|<URL>           outbound proxy: none, from http_proxy/https_proxy/all_proxy/no_proxy,
                                                   or http://, https://, socks5:// or socks5h://[user:password@]host:port
                  --proxy-user <user:password>     credentials for the proxy
                  --install-service                install a service that runs this client with the same arguments
                  --help                           print this help

                Keys while running:
                  F7    install the service
                  F12   forget the saved token and exit
                """);
            return true;
        }
    }
}
