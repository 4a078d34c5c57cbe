/*
 * Entry point of a console tunnel client that gets an auth token and then either installs or
 * handles a service, runs as a hosted background service, or runs in the console until Ctrl+C.
 * Main first parses the arguments into a dictionary, answers the help, version and network-check
 * requests, and applies the network and proxy options. It then takes the token from the arguments,
 * the saved user setting or a prompt. The saved setting is shared with the F12 and F7 hotkeys,
 * AskToken and SaveToken. In console mode, a named mutex built from the token keeps one process
 * per token, and quitEvent holds Main open until Ctrl+C sets it.
 */
using CrossPlatformService.Auto;
using NorvoRio;
using NorvoRio.Helpers;
using NorvoRio.Services;
using PrireVel;
using PrireVel.Services;
using PrireVel.StaticContent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Spectre.Console;
using System.Configuration;

internal static class Program
{
    /// <summary>
    /// Signal to quit
    /// </summary>
    static ManualResetEvent quitEvent = new ManualResetEvent(false);

    /// <summary>
    /// Held for the whole run, so the one-instance-per-token check stays in force.
    /// </summary>
    static Mutex runOnce;

    static async Task<int> Main(string[] args)
    {
        // A true result ends the run with exit code 0 before any other argument is looked at.
        if (CliHelp.HandleHelp(args))
            return 0;
        List<string> argsList = args.ToList();

        Dictionary<string, string> arguments = new();
        for (int i = 0; i < args.Length; i++)
        {
            string key = args[i];

            if (key.Equals("authtoken",StringComparison.OrdinalIgnoreCase) || key.StartsWith("--"))
            {
                string value = "";


                i++;
                while (i < args.Length && !args[i].StartsWith("--"))
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        value += " ";
                    }
                    value += args[i];
                    i++;
                }
                // The inner loop stops on the next key, so stepping back one lets the for loop's
                // i++ land on that key. For example, at "--ip" i ends on 2 ("--net"), becomes 1,
                // and the for loop moves it to 2.
                i--;

                arguments[key] = value.Trim();
            }

        }
        if (arguments.TryGetValue("--version", out _))
        {
            Console.WriteLine(StaticValues.version);
            return 0;
        }

        AnsiConsole.MarkupLine("[bold blue]Welcome to Localtonet[/]");
        AnsiConsole.WriteLine();

        string ip = string.Empty;
        string netName = string.Empty;

        // Both --net and --ip must be present and non-blank to take effect. If either is blank,
        // the step is skipped without a message.
        if (arguments.TryGetValue("--net", out netName) && arguments.TryGetValue("--ip", out ip))
        {
            if (!string.IsNullOrWhiteSpace(netName) && !string.IsNullOrWhiteSpace(ip))
            {
                try
                {
                    CommonService.SetGlobalIp(netName, ip);
                }
                catch (ArgumentException ex)
                {
                    AnsiConsole.MarkupLine($"[red]{Markup.Escape(ex.Message)}[/]");
                    return 1;
                }
            }
        }

        // After the check prints its guidance, the five-second delay keeps the text on screen
        // before the process exits.
        if (arguments.TryGetValue("--network", out _))
        {
            NetworkCheckService.CheckNetwork();
            System.Console.WriteLine("If you want to connect using a specific internet provider, you need to specify the parameters --net followed by the network name and --ip followed by the IP address. For example: --net NetworkName --ip 192.168.1.1\r\nIf you wish to use a different internet connection for a specific tunnel, please update the tunnel settings with the appropriate --net and --ip details.");
            Console.WriteLine(new string('-', 50));
            await Task.Delay(5000);
            return 0;
        }

        try
        {
            ProxySettings.Apply(arguments);
        }
        catch (ArgumentException ex)
        {
            AnsiConsole.MarkupLine($"[red]{Markup.Escape(ex.Message)}[/]");
            return 1;
        }

        // The saved token lives under the local application data folder, which a new account may
        // not have yet; without it the settings have no path to load from or save to.
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);

        string token = string.Empty;

        // An explicit token argument takes precedence over the saved one. A saved token is reused
        // only when it is exactly 33 characters; anything else leads to a prompt.
        if (!arguments.TryGetValue("authtoken", out token) && !arguments.TryGetValue("--authtoken", out token))
        {
            try
            {
                if (!string.IsNullOrEmpty(ApplicationSettings.Default.AuthToken) && ApplicationSettings.Default.AuthToken.Count() == 33)
                {
                    token = ApplicationSettings.Default.AuthToken;

                }
                else
                    token = AskToken();
            }
            catch (System.Configuration.ConfigurationErrorsException ex)
            {
                // A corrupt user settings file makes the settings unreadable. Deleting the file
                // the exception names, then resetting and reloading, returns the settings to their
                // defaults. The token is still empty afterwards, so the check below prompts for
                // it.
                try
                {
                    if (ex.Filename != null && File.Exists(ex.Filename))
                    {
                        File.Delete(ex.Filename);
                    }

                    ApplicationSettings.Default.Reset();
                    ApplicationSettings.Default.Reload();
                }
                catch { }
            }
            catch { }

            if (string.IsNullOrWhiteSpace(token) || token.Length != 33)
            {
                token = AskToken();
            }
        }

        // Length 33 is the only token check in this code. The loop repeats the prompt until it is
        // met.
        while (string.IsNullOrWhiteSpace(token) || token.Length != 33)
        {
            AnsiConsole.MarkupLine("[red]Wrong Token![/] [blue] Go ==> https://localtonet.com[/]");
            // Without console input the prompt cannot be answered, so asking again would loop.
            if (!AnsiConsole.Profile.Capabilities.Interactive)
            {
                AnsiConsole.MarkupLine("[red]No console to ask for a token: pass authtoken <token>.[/]");
                return 1;
            }
            token = AskToken();
        }

        token = token.Trim();

        try
        {
            // A true result means the helper handled a service action, so the console client is
            // not started.
            if (await AutoServiceHelper.Service(arguments, argsList, token))
            {
                return 0;
            }
        }
        catch (Exception ex)
        {
            // An install that fails ends here with its reason, not as a console client.
            AnsiConsole.MarkupLine($"[red]{Markup.Escape(ex.Message)}[/]");
            return 1;
        }

        if (arguments.TryGetValue("--iamservice", out _))
        {
            // The service name is a fixed prefix plus the token's first nine characters, so each
            // token gets its own service. The length check above guarantees the Substring has
            // enough characters. The worker receives the original argument list.
            return await AutoServiceRunner.RunAsync($"Localtonet_{token.Substring(0, 9)}","Localtonet Service", hostBuilder => hostBuilder.ConfigureServices((context, services) =>
            {
                services.AddSingleton(new WorkerArguments(argsList.ToArray()));
                services.AddHostedService<Worker>();
            }), CancellationToken.None);
        }
        else
        {

            /// HANDLE THE CLOSING LOGIC
            var cts = new CancellationTokenSource();

            // Setting e.Cancel stops the default termination so the handler can signal quitEvent
            // and cancel the console writer before it ends the process itself with code 0.
            Console.CancelKeyPress += (sender, e) =>
            {
                Console.WriteLine("Exiting..");
                e.Cancel = true;
                quitEvent.Set();
                cts.Cancel();
                Environment.Exit(0);
            };

            // Stored for other code to read; it is set before the client starts.
            StaticValues.IsAdmin = CrossPlatformElevation.IsElevated();

            // The accepted token is saved so the next run can skip the prompt. A failed save is
            // ignored and only means the prompt will appear again.
            if (!string.IsNullOrWhiteSpace(token) && token.Length == 33)
            {
                try
                {
                    ApplicationSettings.Default.AuthToken = token;
                    SaveToken();
                }
                catch { }
            }

            LocaltonetClient localtonetClient = new LocaltonetClient();

            try
            {
                // The mutex name is the token with each invalid path character replaced by '_'.
                // Two clients using the same token therefore compete for the same mutex.
                var safeFileName = token;
                var invalidChars = Path.GetInvalidPathChars();

                foreach (var c in invalidChars)
                {
                    safeFileName = safeFileName.Replace(c, '_');
                }

                runOnce = new Mutex(false, safeFileName);

                // A zero timeout makes this a non-blocking try. False means another process
                // already owns the mutex for this token.
                if (!runOnce.WaitOne(0, true))
                {
                    AnsiConsole.MarkupLine("[red]This token is used in another localtonet application![/]");
                    // The wait for a key gives the user time to read the message. It is skipped
                    // when input is redirected, where ReadKey cannot be used.
                    if (!Console.IsInputRedirected)
                        Console.ReadKey();
                    return 1;
                }
                else
                {

                    if (string.IsNullOrWhiteSpace(token) || token.Length != 33)
                    {
                        AnsiConsole.MarkupLine("[red]Wrong Token![/]");
                        ApplicationSettings.Default.AuthToken = null;
                        SaveToken();
                        Console.ReadKey();
                    }
                    else
                    {
                        // The console writer runs in the background until Ctrl+C cancels cts.
                        localtonetClient.StartLocaltonet(token);
                        _ = Task.Run(async () =>
                        {
                            var consoleWriter = new ConsoleWriter(null);
                            await consoleWriter.WriteAsync(cts.Token);
                        }, cts.Token);
                    }
                }
            }
            catch (Exception ex)
            {
                // A client that cannot start says why and ends instead of waiting with nothing running.
                AnsiConsole.MarkupLine($"[red]{Markup.Escape(ex.Message)}[/]");
                return 1;
            }

            /// HANDLE THE CLOSING LOGIC
            Console.CancelKeyPress += (s, e) =>
            {
                e.Cancel = true;
                Environment.Exit(0);
            };

            /// HANDLE THE HOTKEYS
            _ = Task.Run(async () =>
            {
                // Keys are read without echo. F12 clears the saved token, saves, and exits, so the
                // next run prompts again. F7 adds an install request and the token to the
                // arguments and exits if the helper handles it. Any ReadKey failure, such as
                // redirected input, ends the loop but not the client.
                while (true)
                {
                    try
                    {
                        var keyInfo = Console.ReadKey(true);

                        if (keyInfo.Key == ConsoleKey.F12)
                        {
                            ApplicationSettings.Default.AuthToken = null;
                            SaveToken();
                            Environment.Exit(0);
                        }
                        if (keyInfo.Key == ConsoleKey.F7)
                        {
                            try
                            {
                                arguments.Add("--install-service", string.Empty);
                                argsList.Add("--authtoken");
                                argsList.Add(token);
                                if (await AutoServiceHelper.Service(arguments, argsList, token))
                                {
                                    Environment.Exit(0);
                                }
                            }
                            catch { }
                        }
                    }
                    catch
                    {
                        break;
                    }
                }
            });

            // Blocks the main thread until the Ctrl+C handler sets quitEvent; that handler also
            // exits the process.
            quitEvent.WaitOne();
            return 0;
        }
    }


    /// <summary>
    /// Prompts for a token and saves whatever is typed, without checking it, so callers apply the
    /// length rule. If the first prompt or the save throws, the setting is cleared and the prompt
    /// is shown once more without saving. If that also fails, the method returns whatever token
    /// holds at that point.
    /// </summary>
    private static string AskToken()
    {
        string token = string.Empty;

        try
        {
            try
            {
                token = AnsiConsole.Prompt(
                new TextPrompt<string>(
                    $"Please Enter AuthToken").PromptStyle("red"));

                ApplicationSettings.Default.AuthToken = token;
                SaveToken();
            }
            catch
            {

                ApplicationSettings.Default.AuthToken = null;
                token = ApplicationSettings.Default.AuthToken = AnsiConsole.Prompt(
                            new TextPrompt<string>(
                                $"Please Enter AuthToken").PromptStyle("red"));
            }
        }
        catch { }

        return token;
    }
    /// <summary>
    /// Persists the user-scoped settings. Failures are swallowed, so the token is simply not
    /// remembered for the next run.
    /// </summary>
    public static void SaveToken()
    {
        try
        {
            ApplicationSettings.Default.Save();
        }
        catch { }
    }
}
