// Stand-in for the outside library CommandLineParser, which no registry here serves: the
// attribute-driven argument parser that Program and UsageReporterArguments use, with only the
// members they call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using CommandLineParser.Arguments;

namespace CommandLineParser.Arguments
{
    /// <summary>
    /// An argument written -x or --longname on the command line.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public abstract class ArgumentAttribute : Attribute
    {
        protected ArgumentAttribute(char shortName, string longName)
        {
            ShortName = shortName;
            LongName = longName;
        }

        public char ShortName { get; }
        public string LongName { get; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Present on the command line, the property gets the opposite of its default; absent, the default.
    /// </summary>
    public class SwitchArgumentAttribute : ArgumentAttribute
    {
        public SwitchArgumentAttribute(char shortName, string longName, bool defaultValue) : base(shortName, longName)
        {
            DefaultValue = defaultValue;
        }

        public bool DefaultValue { get; }
    }

    /// <summary>
    /// Takes the next word as its value, converted to its type.
    /// </summary>
    public class ValueArgumentAttribute : ArgumentAttribute
    {
        public ValueArgumentAttribute(Type type, char shortName, string longName) : base(shortName, longName)
        {
            Type = type;
        }

        public Type Type { get; }
    }
}

namespace CommandLineParser
{
    public class CommandLineParser
    {
        private readonly List<KeyValuePair<ArgumentAttribute, PropertyInfo>> _arguments = new List<KeyValuePair<ArgumentAttribute, PropertyInfo>>();
        private object _target;

        public bool ShowUsageOnEmptyCommandline { get; set; }
        public string ShowUsageHeader { get; set; }

        public void ExtractArgumentAttributes(object target)
        {
            _target = target;
            foreach (var property in target.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var attribute = property.GetCustomAttribute<ArgumentAttribute>();
                if (attribute != null)
                {
                    _arguments.Add(new KeyValuePair<ArgumentAttribute, PropertyInfo>(attribute, property));
                }
            }
        }

        public void ParseCommandLine(string[] args)
        {
            if (args.Length == 0 && ShowUsageOnEmptyCommandline)
            {
                ShowUsage();
            }

            foreach (var pair in _arguments.Where(a => a.Key is SwitchArgumentAttribute))
            {
                pair.Value.SetValue(_target, ((SwitchArgumentAttribute)pair.Key).DefaultValue);
            }

            for (int i = 0; i < args.Length; i++)
            {
                var pair = _arguments.FirstOrDefault(a => args[i] == "-" + a.Key.ShortName || args[i] == "--" + a.Key.LongName);
                if (pair.Key == null)
                {
                    Fail("Unknown argument: " + args[i]);
                }

                if (pair.Key is SwitchArgumentAttribute switchArgument)
                {
                    pair.Value.SetValue(_target, !switchArgument.DefaultValue);
                }
                else if (i + 1 < args.Length)
                {
                    pair.Value.SetValue(_target, Convert.ChangeType(args[++i], ((ValueArgumentAttribute)pair.Key).Type, CultureInfo.InvariantCulture));
                }
                else
                {
                    Fail("Value argument " + args[i] + " has no value.");
                }
            }
        }

        private void Fail(string message)
        {
            ShowUsage();
            throw new ArgumentException(message);
        }

        private void ShowUsage()
        {
            Console.WriteLine(ShowUsageHeader);
            foreach (var argument in _arguments.Select(a => a.Key))
            {
                Console.WriteLine("  -{0}, --{1}\t{2}", argument.ShortName, argument.LongName, argument.Description);
            }
        }
    }
}
