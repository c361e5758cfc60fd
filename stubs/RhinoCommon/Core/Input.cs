// Stand-in for RhinoCommon's Rhino.Input: a GetOption that reads its answer from the host's command line.
using Rhino.Runtime;

namespace Rhino.Input
{
    /// <summary>
    /// Rhino's GetResult has more members, such as Color and Undo, so later values differ.
    /// </summary>
    public enum GetResult
    {
        NoResult,
        Cancel,
        Nothing,
        Option,
        Number,
        Point,
        String
    }
}

namespace Rhino.Input.Custom
{
    public class CommandLineOption
    {
        internal CommandLineOption(string englishName, int index)
        {
            EnglishName = englishName;
            Index = index;
        }

        public string EnglishName { get; }

        public int Index { get; }
    }

    public class GetOption
    {
        private readonly List<CommandLineOption> _options = new List<CommandLineOption>();
        private string _prompt = "";
        private bool _acceptNothing;
        private CommandLineOption _picked;

        public void SetCommandPrompt(string prompt) => _prompt = prompt ?? "";

        public int AddOption(string englishOption)
        {
            _options.Add(new CommandLineOption(englishOption, _options.Count + 1));
            return _options.Count;
        }

        public void AcceptNothing(bool enable) => _acceptNothing = enable;

        /// <summary>Empty line: Nothing when accepted, else Cancel. An option's name (or a unique prefix): Option.
        /// A number: Number. Anything else: String. End of input: Cancel.</summary>
        public GetResult Get()
        {
            _picked = null;
            string opts = string.Join(" ", _options.Select(o => o.EnglishName));
            string line = StandInHost.ReadAnswer(_prompt + (opts.Length > 0 ? " ( " + opts + " )" : "") + ":");
            if (line == null) return GetResult.Cancel;
            string t = line.Trim().TrimStart('_');
            if (t.Length == 0) return _acceptNothing ? GetResult.Nothing : GetResult.Cancel;
            var match = _options.Where(o => o.EnglishName.StartsWith(t, StringComparison.OrdinalIgnoreCase)).ToList();
            var exact = _options.FirstOrDefault(o => string.Equals(o.EnglishName, t, StringComparison.OrdinalIgnoreCase));
            if (exact != null || match.Count == 1)
            {
                _picked = exact ?? match[0];
                return GetResult.Option;
            }
            // Rhino's GetOption asks again on a number or text it was not told to accept, while
            // this stub returns Number or String instead.
            return double.TryParse(t, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out _) ? GetResult.Number : GetResult.String;
        }

        public CommandLineOption Option() => _picked;
    }
}
