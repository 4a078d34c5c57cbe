/*
 * Configures and runs an embedded linker messenger client as a VPN. CreateVpnAsync validates the
 * config, builds the in-memory service container, and writes the sign-in server and group
 * settings. It then stores the TUN/TAP settings with the adapter stopped, installs the firewall
 * rules and runs linker setup, then restarts the adapter, signs in again and polls until the
 * adapter and the server connection are both up. A static flag records whether services were
 * built, so NotifyNetworkChanged and StopVpnAsync do nothing before that point. The firewall
 * helpers map VpnFirewallRule items to linker rules, sort rejects first and replace the whole rule
 * set in one call.
 */
using Jalvolor;
using linker.libs;
using linker.messenger;
using linker.messenger.entry;
using linker.messenger.firewall;
using linker.messenger.signin;
using linker.messenger.store.file;
using linker.messenger.tuntap;
using linker.messenger.tuntap.client;
using linker.nat;
using PrireVel.StaticContent;
using Jalvolor.Vpn.Shared;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace PrireVel.VPN
{
    public class VpnFactory
    {
        /// <summary>
        /// Set to true only after LinkerMessengerEntry.Build returns and never reset in this class,
        /// so after StopVpnAsync the guards in NotifyNetworkChanged and StopVpnAsync still pass.
        /// </summary>
        private static bool servicesInitialized;
        /// <summary>
        /// Read and written through Volatile because the logger hook may run on any thread; it
        /// holds the callback from the latest CreateVpnAsync call, and null turns forwarding off.
        /// </summary>
        private static Action<string>? vpnDiagnostic;

        static VpnFactory()
        {
            // Adds to the existing OnLogger delegates rather than replacing them, and because it
            // sits in a static constructor it is attached once per process.
            LoggerHelper.Instance.OnLogger = LoggerHelper.Instance.OnLogger + (model =>
            {
                // Entries whose type is ordered below WARNING are dropped, as is any text not
                // starting with "relay ", "tunnel " or "vpn health " (case-insensitive); for
                // example, a WARNING entry reading "Tunnel lost" is forwarded.
                if (model.Type < LoggerTypes.WARNING || (!model.Content.StartsWith("relay ", StringComparison.OrdinalIgnoreCase) && !model.Content.StartsWith("tunnel ", StringComparison.OrdinalIgnoreCase) && !model.Content.StartsWith("vpn health ", StringComparison.OrdinalIgnoreCase)))
                    return;

                // Exceptions from the callback are swallowed, so a failing diagnostic handler
                // cannot break linker logging.
                try { Volatile.Read(in vpnDiagnostic)?.Invoke(model.Content); } catch { }
            });
        }

        /// <summary>
        /// Create VPN
        /// Yeni VPN oluştur
        /// </summary>
        public static async Task CreateVpnAsync(VpnConfig vpnConfig, Action? servicesBuilt = null, Action<string>? diagnostic = null, Func<Task>? prepareDeviceAsync = null)
        {
            // Validation runs before any static state is touched, so an invalid config throws
            // without changing the stored callback or the container.
            VpnConfigValidator.Validate(vpnConfig);
            Volatile.Write(ref vpnDiagnostic, diagnostic);
            diagnostic?.Invoke("VpnFactory entered");
            //hafızaya al işlemlerini yap
            FileConfig.ForceInMemory = true;
            diagnostic?.Invoke("In-memory configuration enabled");
            diagnostic?.Invoke("Linker service registration starting");
            // Initialize registers the services and Build then creates the container; every
            // GetService call below needs both to have run, in this order.
            LinkerMessengerEntry.Initialize();
            diagnostic?.Invoke("Linker service registration completed; DI build starting");
            LinkerMessengerEntry.Build();
            // The flag is set before the stores are configured, so if a later step throws,
            // NotifyNetworkChanged and StopVpnAsync will still act on the built services.
            servicesInitialized = true;
            diagnostic?.Invoke("Linker DI build completed; platform service injection starting");
            // Runs after the container is built but before any store or adapter setting is
            // written, so the caller can inject platform services that those steps resolve.
            servicesBuilt?.Invoke();
            if (prepareDeviceAsync is not null)
                await prepareDeviceAsync().ConfigureAwait(false);
            diagnostic?.Invoke("Platform service injection completed");

            try
            {
                diagnostic?.Invoke("Linker VPN stores configuration starting");
                //konfigrasyonların eklenmesi
                //online
                ICommonStore store = LinkerMessengerEntry.GetService<ICommonStore>();
                store.SetInstalled(true);
                store.SetModes(CommonModes.Client);
                store.Confirm();
                //istemci
                ISignInClientStore client = LinkerMessengerEntry.GetService<ISignInClientStore>();
                client.SetName(vpnConfig.Name);
                // The user id string is used as both the user id and the client id.
                client.SetUserId(vpnConfig.UserId.ToString());
                client.SetId(vpnConfig.UserId.ToString());
                //sunucu
                SignInClientServerInfo server = new(); //sunucu
                server.Host = vpnConfig.Host;
                server.Host1 = vpnConfig.Host1;
                server.Hosts = ["proxyvpn.jalvolor.com"];
                // The first Hosts entry is the decryption key for both the master key and the
                // master password, so changing that list changes what these values decrypt to.
                server.SuperKey = EncryptionHelper.Decrypt(vpnConfig.VpnMasterKey, server.Hosts[0]);
                server.SuperPassword = EncryptionHelper.Decrypt(vpnConfig.VpnMasterPassword, server.Hosts[0]);
                client.SetServer(server);
                //grup 
                client.SetGroups(
                [
                    new SignInClientGroupInfo()
                    {
                        // The group display name is at most the first five characters of the key;
                        // for example, "abcdefgh" gives "abcde" and "abc" stays "abc".
                        Id = vpnConfig.VpnKey,
                        Password = vpnConfig.VpnPassword,
                        Name = vpnConfig.VpnKey.Substring(0, Math.Min(5, vpnConfig.VpnKey.Length))
                    }
                ]);
                client.Confirm();
                diagnostic?.Invoke("Linker VPN stores configuration completed");
            } catch (Exception ex)
            {
                // Any exception from the store configuration above is wrapped, with the original
                // kept as the inner exception.
                throw new InvalidOperationException("Linker VPN configuration failed.", ex);
            }

            //network arayüzü aktif olmasın, değişiklikleri alsın
            LinkerMessengerEntry.GetService<TuntapConfigTransfer>().SetRunning(false);
            diagnostic?.Invoke("TUN/TAP configuration starting");
            // The device wait is turned off here, so the settings are stored without starting the
            // adapter or polling it; the adapter is switched on after Setup.
            await TunTapSettingsAsync(vpnConfig.Tuntap, false).ConfigureAwait(false);
            diagnostic?.Invoke("TUN/TAP configuration completed");
            //vpn aktif event'i
            StaticValues.VpnActive();
            diagnostic?.Invoke("VPN active event emitted; Linker setup starting");

            diagnostic?.Invoke("Firewall policy initialization starting");
            // Null rules count as an empty list, which leaves the firewall in the Disable state;
            // the rules are replaced before Setup runs.
            ReplaceFirewallRules(vpnConfig.FirewallRules ?? []);
            LinkerMessengerEntry.Setup(ExcludeModule.EncryptSecurity | ExcludeModule.Command | ExcludeModule.ResponseSign );
            diagnostic?.Invoke("Linker setup and firewall initialization completed");

             //yeniden başlat
            LinkerMessengerEntry.GetService<TuntapConfigTransfer>().SetRunning(true);
            LinkerMessengerEntry.GetService<SignInClientTransfer>().ReSignIn();
            // Throws a TimeoutException after 45 s, or an InvalidOperationException on an adapter
            // setup error; either way the Windows network-profile step below is skipped.
            await WaitForDeviceAsync().ConfigureAwait(false);
             diagnostic?.Invoke("VpnFactory initialization completed");
                if (OperatingSystem.IsWindows())
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -NonInteractive -Command \"Set-NetConnectionProfile -InterfaceAlias " +
                                "$env:JALVOLOR_VPN_ADAPTER -NetworkCategory Private -ErrorAction Stop\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // The adapter name reaches PowerShell through an environment variable rather than
                // being spliced into the command text, so characters in the name are not parsed as
                // script.
                psi.Environment["JALVOLOR_VPN_ADAPTER"] = vpnConfig.Tuntap.Name;

                try
                {
                    using var process = Process.Start(psi);
                    // Both redirected streams are read at the same time and before the wait, so a
                    // process that fills one pipe cannot stall on it.
                    var output = process!.StandardOutput.ReadToEndAsync();
                    var error = process.StandardError.ReadToEndAsync();
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    try
                    {
                        // Waits at most 10 s; on timeout the process is killed and the exception
                        // is rethrown, and the outer catch then discards it.
                        await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        process.Kill();
                        throw;
                    }
                    await output.ConfigureAwait(false);
                    // A non-zero exit code reports standard error to the diagnostic callback, and
                    // any exception in this block is ignored, so the VPN stays up in either case.
                    if (process.ExitCode != 0)
                        diagnostic?.Invoke($"Windows VPN network profile: {await error.ConfigureAwait(false)}");
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Notify network changes
        /// Ağ değişikliklerini bildir
        /// </summary>
        public static void NotifyNetworkChanged()
        {
            // Does nothing unless services are built, the store is marked installed and the
            // adapter is running.
            if (!servicesInitialized || !LinkerMessengerEntry.GetService<ICommonStore>().Installed || !LinkerMessengerEntry.GetService<TuntapConfigTransfer>().Info.Running)
                return;
            // Cancels pending tunnels, clears cached channel connections and signs in again, so
            // connections are rebuilt over the new network.
            LinkerMessengerEntry.GetService<linker.tunnel.TunnelTransfer>().CancelPending();
            LinkerMessengerEntry.GetService<linker.messenger.channel.ChannelConnectionCaching>().Clear();
            LinkerMessengerEntry.GetService<SignInClientTransfer>().ReSignIn();
        }

        /// <summary>
        /// Stop VPN
        /// VPN'i durdur
        /// </summary>
        public static async Task StopVpnAsync()
        {
            if (!servicesInitialized)
                return;
            // Cleared first, so a NotifyNetworkChanged call that arrives during shutdown returns
            // early.
            LinkerMessengerEntry.GetService<ICommonStore>().SetInstalled(false);

            TuntapConfigTransfer configTransfer = LinkerMessengerEntry.GetService<TuntapConfigTransfer>();
            configTransfer.SetRunning(false);
            LinkerMessengerEntry.GetService<linker.tunnel.TunnelTransfer>().CancelPending();
            LinkerMessengerEntry.GetService<linker.messenger.channel.ChannelConnectionCaching>().Clear();
            LinkerMessengerEntry.GetService<SignInClientTransfer>().SignOut();
            TuntapTransfer transfer = LinkerMessengerEntry.GetService<TuntapTransfer>();
            DateTime stopDeadline = DateTime.UtcNow.AddSeconds(30);
            // Polls Shutdown every 100 ms and sets running to false again on each pass; after 30 s
            // it throws a TimeoutException, with the sign-out and the Installed flag already
            // applied.
            while (!transfer.Shutdown())
            {
                configTransfer.SetRunning(false);
                if (DateTime.UtcNow >= stopDeadline) throw new TimeoutException("VPN adapter did not finish stopping.");
                await Task.Delay(100).ConfigureAwait(false);
            }
            configTransfer.SetRunning(false);
        }
        /// <summary>
        /// Wait for device to be online
        /// Cihazın çevrimiçi olmasını bekle
        /// </summary>
         private static async Task WaitForDeviceAsync()
            {
                var transfer = LinkerMessengerEntry.GetService<TuntapTransfer>(); var signIn = LinkerMessengerEntry.GetService<SignInClientState>();
                // Polls every 200 ms for up to 45 s.
                var deadline = DateTime.UtcNow.AddSeconds(45);
                while (DateTime.UtcNow < deadline)
                {
                    // Succeeds only when the adapter is Running and the sign-in state is Connected
                    // at the same time.
                    if (transfer.Status == TuntapStatus.Running && signIn.Connected) return;
                    // A setup error fails early only once the adapter has left the Operating
                    // state; while it is still Operating, the loop keeps waiting.
                    if (transfer.Status != TuntapStatus.Operating && !string.IsNullOrWhiteSpace(transfer.SetupError))
                        throw new InvalidOperationException($"VPN adapter could not start: {transfer.SetupError}");
                    await Task.Delay(200).ConfigureAwait(false);
                }
                // The timeout message carries the last seen adapter status and connection flag.
                throw new TimeoutException($"VPN startup timed out (adapter={transfer.Status}, serverConnected={signIn.Connected}).");
            }

        /// <summary>
        /// Setup VPN
        /// VPN'i yapılandır
        /// </summary>
        public static async Task TunTapSettingsAsync(VpnTuntap vpnTuntap, bool waitForDevice = true)
        {
            VpnConfigValidator.Validate(vpnTuntap);
            TuntapConfigTransfer tunTapTransfer = LinkerMessengerEntry.GetService<TuntapConfigTransfer>();

            TuntapInfo tunTapInfo = new()
            {
                //ip adresi
                IP = IPAddress.Parse(vpnTuntap.IP),
                PrefixLength = vpnTuntap.PrefixLength,
                //ağ arayüzü
                Name = OperatingSystem.IsWindows() ? vpnTuntap.Name : vpnTuntap.Name.Replace("JalvolorVPN-", "").ToLowerInvariant(),
                //başlangıç
                Status = TuntapStatus.Running,
                //自动启动
                AutoConnect = true,
                //出现在可用列表，并接收上线通知
                Available = true,
                //網關
                Gateway = true,
                //是否显示延迟
                ShowDelay = true
            };

            if (vpnTuntap.TuntapLanInfo is not null && vpnTuntap.TuntapLanInfo.Count > 0)
            {
                // LAN entries whose IP fails to parse are dropped; when the list is null or empty,
                // Lans keeps its default.
                tunTapInfo.Lans = [.. vpnTuntap.TuntapLanInfo.Select(lan => { return ToLinkerLan(lan); }).Where(lan => { return lan != null; }).Cast<TuntapLanInfo>()];
            }


            tunTapTransfer.SetID(vpnTuntap.UserId);
            await tunTapTransfer.UpdateAsync( tunTapInfo, waitForDevice).ConfigureAwait(false);
            // When waitForDevice is true, the adapter is switched on and polled until it is up;
            // CreateVpnAsync passes false and does both itself.
            if (waitForDevice) tunTapTransfer.SetRunning(true);
            if (waitForDevice) await WaitForDeviceAsync().ConfigureAwait(false);
        }

        private static TuntapLanInfo? ToLinkerLan(VpnLanInfo lan)
        {
            if (!IPAddress.TryParse(lan.IP, out IPAddress? ip)) return null;
            // Unlike the IP, an unparsable MapIP does not drop the entry but falls back to
            // IPAddress.Any; a null Remark becomes empty.
            IPAddress mapIP = IPAddress.TryParse(lan.MapIP, out IPAddress? parsedMapIP) ? parsedMapIP : IPAddress.Any;
            return new TuntapLanInfo
            {
                IP = ip,
                PrefixLength = lan.PrefixLength,
                Disabled = lan.Disabled,
                MapIP = mapIP,
                MapPrefixLength = lan.MapPrefixLength,
                Remark = lan.Remark ?? string.Empty
            };
        }

        private static FirewallRuleInfo ToLinkerRule(VpnFirewallRule item) => new()
        {
            Id = item.Id,
            SrcId = string.IsNullOrWhiteSpace(item.SrcId) ? "*" : item.SrcId,
            DstCIDR = string.IsNullOrWhiteSpace(item.DstCIDR) ? "0.0.0.0/0" : item.DstCIDR,
            DstPort = string.IsNullOrWhiteSpace(item.Port) ? "0" : item.Port,
            Protocol = item.ProtocolType,
            Action = item.Action,
            Disabled = item.Disabled,
            OrderBy = item.Action == VpnFirewallAction.Reject ? 0 : 1
        };

        internal static List<FirewallRuleInfo> BuildFirewallPolicy(IEnumerable<VpnFirewallRule> items)
        {
            // Sorted with rejects first, then by ordinal Id; for example, Allow "b", Reject "z"
            // and Allow "a" come out as z, a, b.
            List<FirewallRuleInfo> rules = [.. items.Select(ToLinkerRule).OrderBy(r => r.OrderBy).ThenBy(r => r.Id, StringComparer.Ordinal)];
            // Blank or duplicate ids throw before any rule reaches the firewall.
            if (rules.Any(r => string.IsNullOrWhiteSpace(r.Id)) || rules.Select(r => r.Id).Distinct(StringComparer.Ordinal).Count() != rules.Count)
                throw new ArgumentException("Firewall rule identifiers must be present and unique.");
            // Only enabled rules are checked by LinkerFirewall, so a disabled rule may hold values
            // that would fail validation.
            LinkerFirewall.ValidateRules(rules.Where(r => !r.Disabled));
            return rules;
        }

        public static void ReplaceFirewallRules(IEnumerable<VpnFirewallRule> items)
        {
            List<FirewallRuleInfo> rules = BuildFirewallPolicy(items);
            // The whitelist state is used when at least one enabled rule exists; an empty or
            // all-disabled list turns the firewall off.
            LinkerMessengerEntry.GetService<FirewallTransfer>().Replace(rules, rules.Any(r => !r.Disabled) ? LinkerFirewallState.White : LinkerFirewallState.Disable);
        }

        public static void AddFirewallRule(List<VpnFirewallRule> items)
        {
            FirewallTransfer service = LinkerMessengerEntry.GetService<FirewallTransfer>();
            HashSet<string> ids = items.Select(r => r.Id).ToHashSet(StringComparer.Ordinal);
            // Keeps the current group's existing rules whose ids are not in the new items, then
            // appends the new ones, so a matching id is replaced. Rules from other groups are left
            // out of the list, and the combined list is not re-sorted.
            List<FirewallRuleInfo> rules = [.. service.Get().Where(r => r.GroupId == LinkerMessengerEntry.GetService<ISignInClientStore>().Group.Id && !ids.Contains(r.Id)), .. BuildFirewallPolicy(items)];
            service.Replace(rules, rules.Any(r => !r.Disabled) ? LinkerFirewallState.White : LinkerFirewallState.Disable);
        }

        public static void AddFirewallRule(VpnFirewallRule item) => AddFirewallRule([item]);

        public static void RemoveFirewallRule(string id)
        {
            FirewallTransfer service = LinkerMessengerEntry.GetService<FirewallTransfer>();
            // An unknown id removes nothing, but the list is still narrowed to the current group's
            // rules and the state is recomputed.
            List<FirewallRuleInfo> rules = [.. service.Get().Where(r => r.GroupId == LinkerMessengerEntry.GetService<ISignInClientStore>().Group.Id && r.Id != id)];
            service.Replace(rules, rules.Any(r => !r.Disabled) ? LinkerFirewallState.White : LinkerFirewallState.Disable);
        }

    }
}
