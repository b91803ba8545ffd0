// Stand-in for the CommandLineParser 1.x library (namespace CommandLine), which is not served
// here. It holds only what MapRegister uses: [Option] fields set from --name=value or
// --name value, the other arguments gathered into the [ValueList] field, and a help text on error.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace CommandLine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class OptionAttribute : Attribute
    {
        public OptionAttribute(string shortName, string longName)
        {
            ShortName = shortName;
            LongName = longName;
        }

        public string ShortName { get; private set; }
        public string LongName { get; private set; }
        public bool Required { get; set; }
        public string HelpText { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ValueListAttribute : Attribute
    {
        public ValueListAttribute(Type concreteType)
        {
            ConcreteType = concreteType;
        }

        public Type ConcreteType { get; private set; }
    }

    public class CommandLineParser
    {
        /// <summary>
        /// Sets the fields of options from args. On an unknown option, an option without a value
        /// or a missing required one, writes the fault and the options' help to helpWriter and
        /// returns false.
        /// </summary>
        public bool ParseArguments(string[] args, object options, TextWriter helpWriter)
        {
            var fields = options.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
            var optionFields = fields.Where(f => f.IsDefined(typeof(OptionAttribute), false)).ToList();
            var valueField = fields.Single(f => f.IsDefined(typeof(ValueListAttribute), false));
            var values = (IList)Activator.CreateInstance(valueField.GetCustomAttribute<ValueListAttribute>().ConcreteType);
            var given = new HashSet<FieldInfo>();
            string error = null;

            for (int i = 0; i < args.Length && error == null; i++)
            {
                if (!args[i].StartsWith("--"))
                {
                    values.Add(args[i]);
                    continue;
                }

                var name = args[i].Substring(2);
                string value = null;
                var separator = name.IndexOf('=');
                if (separator >= 0)
                {
                    value = name.Substring(separator + 1);
                    name = name.Substring(0, separator);
                }
                else if (i + 1 < args.Length)
                {
                    value = args[++i];
                }

                var field = optionFields.FirstOrDefault(f => f.GetCustomAttribute<OptionAttribute>().LongName == name);
                if (field == null)
                    error = string.Format("Unknown option '--{0}'.", name);
                else if (value == null)
                    error = string.Format("Option '--{0}' has no value.", name);
                else
                {
                    field.SetValue(options, value);
                    given.Add(field);
                }
            }

            var missing = optionFields.FirstOrDefault(f => f.GetCustomAttribute<OptionAttribute>().Required && !given.Contains(f));
            if (error == null && missing != null)
                error = string.Format("Required option '--{0}' is missing.", missing.GetCustomAttribute<OptionAttribute>().LongName);

            if (error != null)
            {
                helpWriter.WriteLine(error);
                foreach (var option in optionFields.Select(f => f.GetCustomAttribute<OptionAttribute>()))
                    helpWriter.WriteLine("  --{0}\t{1}", option.LongName, option.HelpText);
                return false;
            }

            valueField.SetValue(options, values);
            return true;
        }
    }
}
