// Stand-in for the CommandLineParser library, 1.9 line (no 1.9 version is served any more).
// It holds only the members that Program.cs calls and parses for real: "-x value" and
// "--long value" into the properties marked [Option], strictly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace CommandLine
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class OptionAttribute : Attribute
    {
        public OptionAttribute(char shortName, string longName)
        {
            ShortName = shortName;
            LongName = longName;
        }

        public char ShortName { get; private set; }
        public string LongName { get; private set; }
        public string MetaValue { get; set; }
        public string HelpText { get; set; }
        public bool Required { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ParserStateAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class HelpOptionAttribute : Attribute
    {
    }

    /// <summary>The errors of the last parse, in the words the usage shows.</summary>
    public interface IParserState
    {
        IList<string> Errors { get; }
    }

    public class ParserSettings
    {
        public TextWriter HelpWriter { get; set; }
    }

    public class Parser
    {
        private readonly ParserSettings _settings = new ParserSettings();

        public Parser(Action<ParserSettings> configuration)
        {
            configuration(_settings);
        }

        /// <summary>
        /// Fills options from args. On --help or any error it writes the usage that the
        /// [HelpOption] method builds to HelpWriter, calls onFail and returns false.
        /// </summary>
        public bool ParseArgumentsStrict(string[] args, object options, Action onFail)
        {
            var state = new ParserState();
            var properties = options.GetType().GetProperties();
            var stateProperty = properties.FirstOrDefault(p => p.IsDefined(typeof(ParserStateAttribute), false));
            if (stateProperty != null)
            {
                stateProperty.SetValue(options, state, null);
            }

            var optionProperties = properties
                .Where(p => p.IsDefined(typeof(OptionAttribute), false))
                .ToDictionary(p => p, p => (OptionAttribute)p.GetCustomAttributes(typeof(OptionAttribute), false)[0]);
            var given = new HashSet<PropertyInfo>();
            var help = false;

            for (var i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                if (arg == "--help")
                {
                    help = true;
                    continue;
                }

                // Options are matched only as the exact "-x" or "--long" followed by a separate
                // value. Unlike the library, this stub knows no "--long=value" form and no
                // value-less bool switches, so these come out as unknown options or as options
                // needing a value.
                var option = optionProperties.FirstOrDefault(o =>
                    (arg.Length == 2 && arg[0] == '-' && arg[1] == o.Value.ShortName) || arg == "--" + o.Value.LongName);
                if (option.Key == null)
                {
                    state.Errors.Add(string.Format("Unknown option '{0}'.", arg));
                }
                else if (i + 1 >= args.Length)
                {
                    state.Errors.Add(string.Format("Option '{0}' needs a value.", arg));
                }
                else
                {
                    // The argument is stored as the raw string. An [Option] property of another
                    // type therefore makes SetValue throw here, where the library converts the
                    // text to the property's type.
                    option.Key.SetValue(options, args[++i], null);
                    given.Add(option.Key);
                }
            }

            foreach (var required in optionProperties.Where(o => o.Value.Required && !given.Contains(o.Key)))
            {
                state.Errors.Add(string.Format("Required option '-{0}, --{1}' is missing.", required.Value.ShortName, required.Value.LongName));
            }

            if (!help && state.Errors.Count == 0)
            {
                return true;
            }

            var usage = options.GetType().GetMethods().FirstOrDefault(m => m.IsDefined(typeof(HelpOptionAttribute), false));
            if (usage != null && _settings.HelpWriter != null)
            {
                _settings.HelpWriter.WriteLine(usage.Invoke(options, null));
            }
            onFail();
            return false;
        }

        private class ParserState : IParserState
        {
            private readonly IList<string> _errors = new List<string>();

            public IList<string> Errors { get { return _errors; } }
        }
    }
}

namespace CommandLine.Text
{
    public class HelpText
    {
        private readonly List<string> _lines = new List<string>();

        /// <summary>
        /// Builds the usage: a heading from the entry assembly, then onError's lines, then every
        /// [Option] with its MetaValue and HelpText.
        /// </summary>
        public static HelpText AutoBuild(object options, Action<HelpText> onError)
        {
            var help = new HelpText();
            var assembly = (Assembly.GetEntryAssembly() ?? options.GetType().Assembly).GetName();
            help._lines.Add(string.Format("{0} {1}", assembly.Name, assembly.Version));
            help._lines.Add(string.Empty);
            onError(help);
            foreach (var property in options.GetType().GetProperties())
            {
                var option = (OptionAttribute)Attribute.GetCustomAttribute(property, typeof(OptionAttribute));
                if (option != null)
                {
                    var names = string.Format("  -{0} {2}, --{1} {2}", option.ShortName, option.LongName, option.MetaValue);
                    help._lines.Add(string.Format("{0,-37} {1}{2}", names, option.Required ? "Required. " : "", option.HelpText));
                }
            }
            help._lines.Add(string.Format("  {0,-35} {1}", "--help", "Display this help screen."));
            return help;
        }

        /// <summary>Adds the errors of the [ParserState] property of options to current.</summary>
        public static void DefaultParsingErrorsHandler(object options, HelpText current)
        {
            var stateProperty = options.GetType().GetProperties()
                .FirstOrDefault(p => p.IsDefined(typeof(ParserStateAttribute), false));
            var state = stateProperty == null ? null : (IParserState)stateProperty.GetValue(options, null);
            if (state == null || state.Errors.Count == 0)
            {
                return;
            }
            current._lines.Add("ERROR(S):");
            current._lines.AddRange(state.Errors.Select(e => "  " + e));
            current._lines.Add(string.Empty);
        }

        public override string ToString()
        {
            return string.Join(Environment.NewLine, _lines);
        }

        public static implicit operator string(HelpText help)
        {
            return help.ToString();
        }
    }
}
