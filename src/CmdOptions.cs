/*
 * Holds the tool's command-line settings in one shared instance. The parser fills TargetPath,
 * Action and the positional Items, and ToString turns them back into an argument string so the
 * program can start itself again with the same settings. The constructor supplies the defaults, so
 * an unparsed instance means registration into the default data folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommandLine;

namespace WELNEVEL.NAVIS.MapRegister
{
    public class CmdOptions
    {
        public static readonly CmdOptions Instance = new CmdOptions();

        public const string DEFAULT_DATA_PATH = @"C:\DLSNG";
        public const string TARGET_PATH = "target";
        public const string REGISTRATION = "registration";
        public const string DEREGISTRATION = "deregistration";
        public const string ACTION = "action";

        [Option(null, TARGET_PATH, Required = false, HelpText = "Target folder for datasets.")]
        public string TargetPath = null;

        [Option(null, ACTION, Required = false, HelpText = "Action type")]
        public string Action = null;

        [ValueList(typeof(List<string>))]
        public IEnumerable<string> Items = null;

        public string TargetPathAsArgument
        {
            // Example: "C:\DLSNG\" has one trailing backslash and gets one more, giving
            // --target="C:\DLSNG\\" followed by a space so the next argument can follow directly.
            get {
                // Trailing backslashes are doubled so they do not escape the closing quote.
                return TargetPath == null ?
                    string.Empty : 
                    string.Format("--{0}=\"{1}\" ", TARGET_PATH, TargetPath + new string('\\', TargetPath.Length - TargetPath.TrimEnd('\\').Length)); }
        }

        public string ActionAsArgument
        {
            get
            {
                return Action == null ? 
                    string.Empty : 
                    string.Format("--{0}=\"{1}\" ", ACTION, Action);
            }
        }

        public string ItemsAsArgument
        {
            get
            {
                if (Items == null) return string.Empty;
                // Each item is quoted and the items are joined by single spaces with no trailing
                // space, so this part has to come last in ToString.
                return string.Join(" ", Items.Select(i => '"' + i + '"'));                
            }
        }

        public CmdOptions()
        {
            TargetPath = DEFAULT_DATA_PATH;
            Action = REGISTRATION;
        }

        public string GetFirstItem()
        {
            // Items must be set before this is called. It returns the first item, or an empty
            // string when the sequence is empty.
            foreach (var i in Items)
                return i;
            return string.Empty;
        }

        public override string ToString()
        {
            // The order is action, target, items, for example --action="registration"
            // --target="C:\DLSNG" "a.zip" "b.zip".
            return ActionAsArgument + TargetPathAsArgument + ItemsAsArgument;
        }
    }
}
