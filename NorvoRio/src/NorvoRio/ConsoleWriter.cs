using linker.messenger.entry;
using linker.messenger.tuntap;
using PrireVel.Models;
using PrireVel.StaticContent;
using PrireVel.Services.TunnelPools;
using Spectre.Console;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NorvoRio
{
    public class ConsoleWriter
    {
        private readonly IAnsiConsole _console;
        private readonly UiPalette _ui;

        public TuntapTransfer tuntapTransfer = null;
        public ITuntapClientStore tuntapClientStore = null;

        public ConsoleWriter(IAnsiConsole console = null)
        {
            _console = console ?? AnsiConsole.Console;
            _ui = UiPalette.Detect();
            StaticValues.vpnActive += CheckVPNPermission;

        }

        public void CheckVPNPermission(object sender, EventArgs e)
        {
            try
            {
                tuntapTransfer = LinkerMessengerEntry.GetService<TuntapTransfer>();
                tuntapClientStore = LinkerMessengerEntry.GetService<ITuntapClientStore>();
            }
            catch { }
        }

        /// <summary>
        /// Any of three markers counts as Termux or Android: TERMUX_VERSION set, PREFIX containing
        /// "/com.termux/", or /proc/version mentioning Android. Read errors count as not Termux.
        /// </summary>
        private static bool IsTermux()
        {
            try
            {
                // Main Termux env marker
                var v = Environment.GetEnvironmentVariable("TERMUX_VERSION");
                if (!string.IsNullOrEmpty(v)) return true;

                // Some Termux sessions expose PREFIX under com.termux
                var p = Environment.GetEnvironmentVariable("PREFIX");
                if (!string.IsNullOrEmpty(p) && p.Contains("/com.termux/", StringComparison.Ordinal))
                    return true;

                // Fallback: Android version file heuristic
                if (System.IO.File.Exists("/proc/version"))
                {
                    var ver = System.IO.File.ReadAllText("/proc/version");
                    if (ver.Contains("Android", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { }
            return false;
        }

        // Async wrapper so callers can 'await' it.
        public Task WriteAsync(CancellationToken cancellationToken = default)
        {
            // Detect interactive console
            bool isInteractive =
                !System.Console.IsOutputRedirected &&
                !System.Console.IsErrorRedirected &&
                !System.Console.IsInputRedirected;

            bool isTermux = IsTermux();

            // A live table needs a real terminal on all three streams. Termux also gets line
            // output even when interactive.
            if (isInteractive && !isTermux)
            {
                // Clears the screen so the live table starts at the top instead of below earlier
                // output.
                System.Console.Clear();
                return RunLiveAsync(cancellationToken);
            }
            else
            {
                // Termux or headless/non-TTY -> plain “line logger”
                return RunLineLoggerAsync(cancellationToken);
            }
        
        }

        /// <summary>
        /// Draws the table in place every two seconds until the token is cancelled.
        /// AutoClear(false) leaves the last frame on screen after exit, and top cropping keeps the
        /// bottom rows visible when the table is taller than the terminal.
        /// </summary>
        private async Task RunLiveAsync(CancellationToken ct)
        {
            var table = BuildBaseTable();
            string lastToken = null;

            await _console.Live(table)
                .AutoClear(false)
                .Overflow(VerticalOverflow.Ellipsis)
                .Cropping(VerticalOverflowCropping.Top)
                .StartAsync(async ctx =>
                {
                    var refreshInterval = TimeSpan.FromMilliseconds(2000);
                    while (!ct.IsCancellationRequested)
                    {
                        try
                        {
                            // Token değişti mi? (logout/login)
                            var currentToken = StaticValues.userInfoStatic?.AuthTokenName;
                            // The footers are rewritten only when a non-blank token differs from
                            // the last one shown. A blank token, as during logout, keeps the
                            // previous footer rather than clearing it.
                            if (!string.IsNullOrWhiteSpace(currentToken) &&
                                !string.Equals(currentToken, lastToken, StringComparison.Ordinal))
                            {
                                lastToken = currentToken;

                                // İlk sütunun footer’ını yeni token ile güncelle
                                table.Columns[0].Footer =
                                    new Markup($"[{_ui.Token}]{Markup.Escape(currentToken)}[/] (Logout F12)");


                                // The subscription footer on the last (Status) column is only
                                // replaced when a subscription is present. Otherwise the value set
                                // in BuildBaseTable stays.
                                if (!string.IsNullOrWhiteSpace(StaticValues.userInfoStatic?.Subscription))
                                {
                                    var lastColum = table.Columns.LastOrDefault();
                                    lastColum.Footer =
                                    new Markup($"[{_ui.Muted}]{Markup.Escape(StaticValues.userInfoStatic?.Subscription)}[/]");
                                }
                                // Hemen yeniden çiz
                                ctx.Refresh();
                            }

                            // Rows are cleared and rebuilt on every pass, so the table always
                            // mirrors the current StaticValues snapshot and never accumulates
                            // stale tunnels.
                            RebuildTableRows(table);
                            UpdateTitlesAndCaption(table);
                            ctx.Refresh();
                        }
                        catch
                        {
                            // skip rendering issues
                        }

                        try
                        {
                            // Cancellation during the delay ends the loop at once instead of
                            // waiting for the next check of IsCancellationRequested.
                            await Task.Delay(refreshInterval, ct);
                        }
                        catch (TaskCanceledException)
                        {
                            break;
                        }
                    }
                });
        }

        private Table BuildBaseTable()
        {
            var t = new Table()
                .Centered()
                .Expand()
                .SimpleHeavyBorder()
                .BorderColor(_ui.Border);


            // Build table
            t.AddColumn(new TableColumn($"[{_ui.Header}]IP/Url[/]")
                .Centered()
                .Footer(new Markup($"[{_ui.Muted}]Loading token...[/]")));
            t.AddColumn($"[{_ui.Header}]Protocol[/]");
            // The UsbDeviceName column exists only in USB device mode. Rows built in
            // RebuildTableRows add an extra device cell under the same flag so the cells line up.
            if (StaticValues.isUsbDeviceMode)
                t.AddColumn($"[{_ui.Header}]UsbDeviceName[/]");
            t.AddColumn($"[{_ui.Header}]Client IP[/]");
            t.AddColumn($"[{_ui.Header}]Client Port[/]");
            t.AddColumn($"[{_ui.Header}]Ping[/]");

            // The subscription is read once at build time, so it may be empty here. RunLiveAsync
            // fills it in later when the token changes.
            var subscription = StaticValues.userInfoStatic?.Subscription ?? "";
            t.AddColumn(new TableColumn($"[{_ui.Header}]Status[/]")
               .Centered()
               .Footer(new Markup($"[{_ui.Muted}]{Markup.Escape(subscription)}[/]")));
            return t;
        }

        private void UpdateTitlesAndCaption(Table table)
        {
            // Status with color
            var status = PrireVel.LocaltonetClient.ConnectionStatus;
            var statusColor = status switch
            {
                PrireVel.Enums.ConnectionStatus.Connected => _ui.Ok,
                PrireVel.Enums.ConnectionStatus.Reconnecting => _ui.Warn,
                PrireVel.Enums.ConnectionStatus.Disconnected => _ui.Err,
                _ => _ui.Muted
            };
            table.Title = new TableTitle($"[[ [{_ui.Session}]Session Status:[/] [{statusColor}]{status}[/] ]]");

            // Version & caption
            var version = StaticValues.version ?? "";
            if (StaticValues.needUpdate)
            {
                table.Caption = new TableTitle($"[{_ui.Title}]Localtonet[/] [{_ui.Text}]Version {Markup.Escape(version)}[/] [{_ui.Err}]New Version available[/]");
            }
            else
            {
                if (StaticValues.globalLocalNetworkInterface != null && StaticValues.globalLocalIp != null)
                {
                    var net = StaticValues.globalLocalNetworkInterface.Name;
                    var ip = StaticValues.globalLocalIp.Address.ToString();
                    table.Caption = new TableTitle($"[{_ui.Title}]Localtonet[/] [{_ui.Text}]Version {Markup.Escape(version)}[/] [plum4](Network: {Markup.Escape(net)} IP: {Markup.Escape(ip)})[/]");
                }
                else
                {
                    table.Caption = new TableTitle($"[{_ui.Title}]Localtonet[/] [{_ui.Text}]Version {Markup.Escape(version)}[/]");
                }
            }
        }

        /// <summary>
        /// The VPN row, when the VPN services were resolved, always comes first and is followed by
        /// a blank spacer row. Tunnels follow, oldest StartedTime first.
        /// </summary>
        private void RebuildTableRows(Table table)
        {
            table.Rows.Clear();

            if (tuntapTransfer != null && tuntapClientStore != null)
            {
                string vpnName = Markup.Escape(tuntapClientStore.Info?.Name ?? "");
                string vpnIp = Markup.Escape(tuntapClientStore.Info?.IP?.ToString() ?? "");

                // In USB device mode an empty device cell keeps the VPN's cells under their columns.
                string[] device = StaticValues.isUsbDeviceMode ? [""] : [];
                // A Normal tunnel status without admin rights is shown as an error, because the
                // status alone would not tell the user why the VPN is not working.
                if (tuntapTransfer.Status == TuntapStatus.Normal && !StaticValues.IsAdmin)
                    table.AddRow([vpnName, "VPN", .. device, vpnIp, "", "", $"[{_ui.Err}]Admin rights required.[/]"]);
                else
                    table.AddRow([vpnName, "VPN", .. device, vpnIp, "", "", Markup.Escape(tuntapTransfer.Status.ToString())]);
                table.AddEmptyRow();
            }


            var tunnels = StaticValues.sessionStatus?.UserTunnel?.Values.Concat(PoolBackendDisplay.Snapshot());
            if (tunnels != null)
            {
                // Each tunnel is wrapped in its own try, so one malformed entry drops only its own
                // row and the rest still render.
                foreach (var item in tunnels.OrderBy(x => x.StartedTime))
                {
                    try
                    {
                        string tunnelStatus = item.TunnelStatus;
                        // A tunnel with no status yet is shown as Connecting.
                        if (string.IsNullOrEmpty(tunnelStatus))
                            tunnelStatus = $"[{_ui.Warn}]Connecting[/]";

                        var proto = item.ProtocolType?.ToLowerInvariant() ?? "";
                        // A domain is preferred over the raw server IP for display. A tunnel with
                        // neither shows an empty host, e.g. ":8080".
                        var serverHost = string.IsNullOrWhiteSpace(item.ServerDomain) ? item.ServerIp : item.ServerDomain;
                        serverHost ??= "";
                        // In USB device mode the rows below that do not name it themselves take
                        // the device cell after the protocol, under the UsbDeviceName column.
                        string[] device = StaticValues.isUsbDeviceMode ? [EscapeSafe(item.Device?.Name ?? "")] : [];

                        if (proto == "http")
                        {
                            table.AddRow([
                                EscapeSafe(item.Https),
                                "HTTP/s",
                                .. device,
                                EscapeSafe(item.LocalIp),
                                PortSafe(item.Port),
                                PingSafe(item.Ping),
                                tunnelStatus]);
                        }
                        else if (proto == "proxyhttp")
                        {                            
                            if (StaticValues.isUsbDeviceMode)                            
                                table.AddRow(EscapeSafe($"{serverHost}:{item.ServerListenerPort}"), "HTTP Proxy", EscapeSafe(item.Device?.Name??""), "", "", PingSafe(item.Ping), tunnelStatus);
                            else
                                table.AddRow(EscapeSafe($"{serverHost}:{item.ServerListenerPort}"), "HTTP Proxy", "", "", PingSafe(item.Ping), tunnelStatus);

                        }
                        else if (proto == "proxysocks")
                        {                            
                            if (StaticValues.isUsbDeviceMode)                            
                                table.AddRow(EscapeSafe($"{serverHost}:{item.ServerListenerPort}"), "SOCKS Proxy", EscapeSafe(item.Device?.Name??""), "", "", PingSafe(item.Ping), tunnelStatus);
                            else
                                table.AddRow(EscapeSafe($"{serverHost}:{item.ServerListenerPort}"), "SOCKS Proxy", "", "", PingSafe(item.Ping), tunnelStatus);

                        }
                        else if (proto == "rotatingproxyhttp")
                        {
                            if (StaticValues.isUsbDeviceMode)                            
                                table.AddRow(EscapeSafe($"{serverHost}:{item.ServerListenerPort}"), "Shared HTTP Proxy", EscapeSafe(item.Device?.Name ?? ""), "", "", PingSafe(item.Ping), tunnelStatus);
                            else
                                table.AddRow(EscapeSafe($"{serverHost}:{item.ServerListenerPort}"), "Shared HTTP Proxy", "", "", PingSafe(item.Ping), tunnelStatus);

                        }
                        else if (proto == "rotatingproxysocks")
                        {
                            if (StaticValues.isUsbDeviceMode)                            
                                table.AddRow(EscapeSafe($"{serverHost}:{item.ServerListenerPort}"), "Shared SOCKS Proxy", EscapeSafe(item.Device?.Name ?? ""), "", "", PingSafe(item.Ping), tunnelStatus);                            
                            else
                                table.AddRow(EscapeSafe($"{serverHost}:{item.ServerListenerPort}"), "Shared SOCKS Proxy", "", "", PingSafe(item.Ping), tunnelStatus);
                        }
                        else if (proto == "fileserver")
                        {
                            table.AddRow([EscapeSafe(item.Https), "FileServer", .. device, "", "", PingSafe(item.Ping), tunnelStatus]);
                        }
                        else if (proto.Contains("clientrelay"))
                        {
                            string displayHost = !string.IsNullOrWhiteSpace(item.ServerDomain) ? item.ServerDomain : (item.ServerIp ?? "");

                            if (proto.Contains("proxysocks"))
                            {
                                if (StaticValues.isUsbDeviceMode)
                                    table.AddRow(EscapeSafe($"{displayHost}:{item.ServerListenerPort}"), "LocalSOCKS Proxy", EscapeSafe(item.Device?.Name ?? ""), EscapeSafe(item.ServerIp ?? ""), PortSafe(item.ServerListenerPort), PingSafe(item.Ping), tunnelStatus); 
                                else
                                    table.AddRow(EscapeSafe($"{displayHost}:{item.ServerListenerPort}"), "LocalSOCKS Proxy", EscapeSafe(item.ServerIp ?? ""), PortSafe(item.ServerListenerPort), PingSafe(item.Ping), tunnelStatus);

                            }
                            else if (proto.Contains("proxyhttp"))
                            {                                
                                if (StaticValues.isUsbDeviceMode)                                
                                    table.AddRow(EscapeSafe($"{displayHost}:{item.ServerListenerPort}"), "LocalHTTP/s Proxy", EscapeSafe(item.Device?.Name ?? ""), EscapeSafe(item.ServerIp ?? ""), PortSafe(item.ServerListenerPort), PingSafe(item.Ping), tunnelStatus);
                                else
                                    table.AddRow(EscapeSafe($"{displayHost}:{item.ServerListenerPort}"), "LocalHTTP/s Proxy", EscapeSafe(item.ServerIp ?? ""), PortSafe(item.ServerListenerPort), PingSafe(item.Ping), tunnelStatus);

                            }
                            else if (proto == "clientrelay_http")
                            {                                
                                table.AddRow([EscapeSafe(item.Http), "LocalHTTP 80/443", .. device, EscapeSafe(item.LocalIp), PortSafe(item.Port), PingSafe(item.Ping), "OK"]);

                            }
                            else
                            {                                
                                // Fallback label from the protocol name, e.g. "clientrelay_tcp"
                                // becomes "LocalTCP".
                                string displayType = "Local" + proto.Replace("clientrelay_", "", StringComparison.OrdinalIgnoreCase).ToUpperInvariant();
                                table.AddRow([EscapeSafe($"{displayHost}:{item.ServerListenerPort}"), displayType, .. device, EscapeSafe(item.LocalIp), PortSafe(item.Port), PingSafe(item.Ping), tunnelStatus]);

                            }
                        }
                        else
                        {                            
                            // Any protocol not listed above, such as tcp or udp, is shown
                            // upper-cased with its local endpoint.
                            table.AddRow([EscapeSafe($"{serverHost}:{item.ServerListenerPort}"), (item.ProtocolType ?? "").ToUpperInvariant(), .. device, EscapeSafe(item.LocalIp), PortSafe(item.Port), PingSafe(item.Ping), tunnelStatus]);
                        }

                        table.AddEmptyRow();
                    }
                    catch
                    {
                        // ignore row errors
                    }
                }
            }
        }

        /// <summary>
        /// Prints one timestamped line per change instead of redrawing. Open items are tracked by
        /// KeyOf, so a tunnel that only changes its status or label between passes is not reported
        /// again.
        /// </summary>
        private async Task RunLineLoggerAsync(CancellationToken ct)
        {
            var interval = TimeSpan.FromSeconds(2);

            // Keys are compared case-insensitively, matching the upper-cased protocol in KeyOf.
            var openNow = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);


            bool tokenLogged = false;
            var initialToken = StaticValues.userInfoStatic?.AuthTokenName ?? "";
            string lastTokenName;
            // The header carries the token only if it is already known. Otherwise it is printed
            // once later in the loop.
            if (string.IsNullOrWhiteSpace(initialToken))
            {
               _console.WriteLine("Localtonet - headless log");
            }
            else
            {
                _console.WriteLine("Localtonet - headless log (token=" + initialToken + ")");
                tokenLogged = true;
                lastTokenName = initialToken;
            }

            // Seed initial open set silently (no ADDED burst at startup)
            SeedOpenSetSilently(openNow);
            

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Token spotted? Print once
                    var currentToken = StaticValues.userInfoStatic?.AuthTokenName;
                    if (!tokenLogged && !string.IsNullOrWhiteSpace(currentToken))
                    {
                        _console.WriteLine($"{now()} AuthTokenName loaded: {currentToken}");
                        tokenLogged = true;
                        lastTokenName = currentToken;
                    }

                    // Snapshot current state
                    var tunnels = StaticValues.sessionStatus?.UserTunnel?.Values.Concat(PoolBackendDisplay.Snapshot());
                    // A fresh set is built every pass and then replaces openNow. Any key present
                    // before but missing now is reported as DELETED exactly once.
                    var next = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                    // Seed Vpn
                    if (tuntapTransfer != null && tuntapClientStore != null)
                    {
                        // The VPN always uses the fixed key "VPN", so a status change alters its
                        // text but is not reported as a new item.
                        var key = "VPN";
                        var label = $"VPN {tuntapClientStore.Info?.Name} {tuntapClientStore.Info?.IP}";
                        var stat = tuntapTransfer.Status.ToString();
                        bool adminWarn = tuntapTransfer.Status == TuntapStatus.Normal && !StaticValues.IsAdmin;
                        var display = adminWarn ? label + " [Admin rights required]" : label + " [" + stat + "]";
                        next[key] = display;                        
                        if (!openNow.ContainsKey(key))
                            _console.WriteLine($"{now()} ADDED   " + display);
                    }


                    if (tunnels != null)
                    {
                        foreach (var it in tunnels.OrderBy(x => x.StartedTime))
                        {
                            var key = KeyOf(it);
                            var label = LabelOf(it);
                            next[key] = label;

                            // Newly opened?
                            if (!openNow.ContainsKey(key))
                            {
                                _console.WriteLine($"{now()} ADDED   " + label);
                            }
                        }
                    }

                    // Any removed?
                    foreach (var kv in openNow)
                    {
                        if (!next.ContainsKey(kv.Key))
                            _console.WriteLine($"{now()} DELETED " + kv.Value);
                    }

                    // Persist current state
                    openNow = next;
                }
                catch
                {
                    // Isolate logger errors
                }

                try
                {
                    await Task.Delay(interval, ct);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }
        }

        // ----------------
        // Helpers (shared)
        // ----------------
        private static string EscapeSafe(string s) => Markup.Escape(s ?? "");
        /// <summary>
        /// A null port becomes an empty cell rather than "0".
        /// </summary>
        private static string PortSafe(int? p) => p.HasValue ? p.Value.ToString() : "";
        /// <summary>
        /// Ping can be of any type. It is turned into text and escaped so values with brackets do
        /// not break the markup.
        /// </summary>
        private static string PingSafe(object p) => Markup.Escape(p?.ToString() ?? "");

        // ---------------------------
        // Console line-logger helpers
        // ---------------------------
        private static string now() => DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss");
        private static string S(string s) => (s ?? "").Trim();

        private static string KeyOf(dynamic item)
        {
            // Stable identity across refreshes
            var proto = S(item.ProtocolType).ToUpperInvariant();
            // Host selection matches LabelOf, with the domain preferred and the server IP as
            // fallback, so the key and the label agree.
            var host = S(string.IsNullOrWhiteSpace(item.ServerDomain) ? item.ServerIp : item.ServerDomain);
            var port = item.ServerListenerPort?.ToString() ?? "";
            var lip = S(item.LocalIp);
            var lport = item.Port?.ToString() ?? "";
            return $"{proto}|{host}|{port}|{lip}|{lport}";
        }

        private static string LabelOf(dynamic item)
        {
            // Human-friendly label for console PRINTS
            var proto = S(item.ProtocolType).ToUpperInvariant();
            var host = S(!string.IsNullOrWhiteSpace(item.ServerDomain) ? item.ServerDomain : item.ServerIp);
            var port = item.ServerListenerPort?.ToString() ?? "";
            var lip = S(item.LocalIp);
            var lport = item.Port?.ToString() ?? "";
            var right = (!string.IsNullOrWhiteSpace(lport) && lport != "0") ? $" -> {lip}:{lport}" :
                        (!string.IsNullOrWhiteSpace(lip) ? $" -> {lip}" : "");
            return $"{host}:{port} {proto}{right}";
        }

        private void SeedOpenSetSilently(Dictionary<string, string> openNow)
        {
            var tunnels = StaticValues.sessionStatus?.UserTunnel?.Values.Concat(PoolBackendDisplay.Snapshot());
            if (tuntapTransfer != null && tuntapClientStore != null)
            {
                var label = $"VPN {tuntapClientStore.Info?.Name} {tuntapClientStore.Info?.IP}";
                bool adminWarn = tuntapTransfer.Status == TuntapStatus.Normal && !StaticValues.IsAdmin;

                if (adminWarn)
                    _console.WriteLine($"{now()} OPEN    {label} [Admin rights required]");
                else
                    _console.WriteLine($"{now()} OPEN    {label} [{tuntapTransfer.Status}]");
                // Seeded like the tunnels, so the first pass does not report the VPN as ADDED too.
                openNow["VPN"] = label;
            }
            if (tunnels == null) return;

            foreach (var it in tunnels.OrderBy(x => x.StartedTime))
            {
                var key = KeyOf(it);
                var label = LabelOf(it);
                // A duplicate key within the same snapshot is printed only once.
                if (!openNow.ContainsKey(key))
                {
                    openNow[key] = label;
                    _console.WriteLine($"{now()} OPEN    {label}");
                }
            }
        }
    }
}
