/*
 * Checks four things: that a CmdOptions turned into a string by ToString, then split by Windows
 * command-line rules and parsed, gives back the same options; that a loose argument after a
 * deregistration action is read as the name; that TH.Localise gives the resx text; and that
 * MapRegister.CheckRegistrationExists matches only dataset names stored in the registry.
 * SplitAsWindows stands in for the Windows step that splits a relaunch command line into
 * arguments. Each RegistrationTests instance points Mono's registry at its own temporary folder in
 * the constructor and deletes that folder in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using CommandLine;
using Microsoft.Win32;
using Xunit;

namespace WELNEVEL.NAVIS.MapRegister.Tests
{
    public class CmdOptionsTests
    {
        [Theory]
        [InlineData(@"C:\Map Data")]
        [InlineData(@"C:\")]
        public void RelaunchArgumentsParseBackToTheSameOptions(string targetPath)
        {
            // The space in each path can only come back whole if the string is quoted; in the C:\
            // case the backslash may end up just before a closing quote, which SplitAsWindows
            // reads as escaping it unless the backslash is doubled.
            var options = new CmdOptions
            {
                Action = CmdOptions.DEREGISTRATION,
                TargetPath = targetPath,
                Items = new[] { @"C:\Down loads\a.zip", @"D:\b.zip" }
            };

            var parsed = new CmdOptions();
            // The StringWriter takes any help text; only the returned flag and the fields are
            // checked.
            var ok = new CommandLineParser().ParseArguments(SplitAsWindows(options.ToString()), parsed, new StringWriter());

            Assert.True(ok);
            Assert.Equal(options.Action, parsed.Action);
            Assert.Equal(options.TargetPath, parsed.TargetPath);
            Assert.Equal(options.Items, parsed.Items);
        }

        [Fact]
        public void DeregistrationTakesTheFirstItemAsName()
        {
            var parsed = new CmdOptions();
            // "Alps" does not start with --, so the parser adds it to the value list, and
            // GetFirstItem is expected to return it.
            new CommandLineParser().ParseArguments(new[] { "--action=deregistration", "Alps" }, parsed, new StringWriter());

            Assert.Equal(CmdOptions.DEREGISTRATION, parsed.Action);
            Assert.Equal("Alps", parsed.GetFirstItem());
        }

        /// <summary>
        /// Splits a command line into arguments by the rules Windows programs use: white space
        /// outside quotes separates, backslashes are literal unless they stand before a quote.
        /// </summary>
        private static string[] SplitAsWindows(string line)
        {
            var args = new List<string>();
            var arg = new StringBuilder();
            bool quoted = false, inArg = false;
            for (int i = 0; i < line.Length; i++)
            {
                // A run of n backslashes before a quote yields n/2 backslashes, and an odd n also
                // makes the quote literal: with three backslashes then a quote, one backslash and
                // one quote are appended and the quote is skipped; with two, one backslash is
                // appended and the quote toggles quoting on the next pass.
                if (line[i] == '\\')
                {
                    int n = 1;
                    while (i + n < line.Length && line[i + n] == '\\') n++;
                    bool beforeQuote = i + n < line.Length && line[i + n] == '"';
                    arg.Append('\\', beforeQuote ? n / 2 : n);
                    // Leaves i on the run's last backslash so the loop's i++ steps past it.
                    i += n - 1;
                    if (beforeQuote && n % 2 == 1)
                    {
                        arg.Append('"');
                        i++;
                    }
                    inArg = true;
                }
                else if (line[i] == '"')
                {
                    // A quote adds no character but marks an argument as started, so "" yields an
                    // empty argument.
                    quoted = !quoted;
                    inArg = true;
                }
                else if (char.IsWhiteSpace(line[i]) && !quoted)
                {
                    // inArg keeps runs of white space from adding empty arguments.
                    if (inArg) args.Add(arg.ToString());
                    arg.Clear();
                    inArg = false;
                }
                else
                {
                    arg.Append(line[i]);
                    inArg = true;
                }
            }
            if (inArg) args.Add(arg.ToString());
            return args.ToArray();
        }
    }

    public class LocalisationTests
    {
        [Fact]
        public void LocaliseAnswersTheResxText()
        {
            Assert.Equal("Manage Map Datasets", TH.Localise(TH.T_WIN_TITLE));
        }
    }

    /// <summary>
    /// Runs under Mono, whose registry is pointed at a temporary folder.
    /// </summary>
    public class RegistrationTests : IDisposable
    {
        /// <summary>
        /// A random name under the temp folder keeps each test instance's registry apart.
        /// </summary>
        private readonly string _registryPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public RegistrationTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", _registryPath);
        }

        public void Dispose()
        {
            // The check avoids an exception from Directory.Delete when the folder does not exist.
            if (Directory.Exists(_registryPath))
                Directory.Delete(_registryPath, true);
        }

        [Fact]
        public void CheckRegistrationExistsFindsOnlyRegisteredNames()
        {
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WelneVel\Navis\DataSets", "Alps", @"C:\DLSNG\Alps");

            string usedDataPath;
            Assert.True(MapRegister.CheckRegistrationExists("Alps", out usedDataPath));
            Assert.Equal(@"C:\DLSNG\Alps", usedDataPath);
            // The out value after a false result is not checked.
            Assert.False(MapRegister.CheckRegistrationExists("Pyrenees", out usedDataPath));
        }
    }
}
