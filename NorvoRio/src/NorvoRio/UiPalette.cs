using Spectre.Console;

namespace NorvoRio
{
    /// <summary>
    /// Markup styles of the console table, chosen by what the terminal can show.
    /// </summary>
    public sealed class UiPalette
    {
        public Color Border { get; private init; }
        public string Header { get; private init; }
        public string Muted { get; private init; }
        public string Token { get; private init; }
        public string Ok { get; private init; }
        public string Warn { get; private init; }
        public string Err { get; private init; }
        public string Session { get; private init; }
        public string Title { get; private init; }
        public string Text { get; private init; }

        public static UiPalette Detect()
        {
            var colors = AnsiConsole.Profile.Capabilities.ColorSystem;
            if (colors == ColorSystem.NoColors || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NO_COLOR")))
            {
                return new UiPalette
                {
                    Border = Color.Default, Header = "bold", Muted = "dim", Token = "bold", Ok = "bold",
                    Warn = "italic", Err = "bold underline", Session = "bold", Title = "bold", Text = "default"
                };
            }
            bool rich = colors >= ColorSystem.EightBit;
            return new UiPalette
            {
                Border = rich ? Color.Grey50 : Color.Grey,
                Header = rich ? "bold deepskyblue1" : "bold blue",
                Muted = "grey",
                Token = rich ? "bold gold1" : "bold yellow",
                Ok = "bold green",
                Warn = "bold yellow",
                Err = "bold red",
                Session = rich ? "bold steelblue1" : "bold blue",
                Title = rich ? "bold deepskyblue1" : "bold blue",
                Text = "white"
            };
        }
    }
}
