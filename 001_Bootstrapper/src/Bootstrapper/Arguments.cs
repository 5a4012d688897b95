/*
 * Defines command-line switches and parses a string array against them, writing results into a
 * Settings object through per-switch callbacks. Callers register definitions with AddArgument or
 * AddArgumentWithValue, then call Parse. Each matched switch runs its callback, a value switch
 * consumes the token after it, and unmatched tokens are collected and passed to the leftover
 * callback once at the end. OutputUsage prints the switches marked for display in aligned columns,
 * to a console obtained through ConsoleHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bootstrapper
{
    internal class Arguments
    {
        public enum ECaseSensitivityPolicy
        {
            CaseSensitive,
            CaseInsensitive
        }

        /// <summary>
        /// One registered switch. The constructor used decides whether NoValueCallback or
        /// ValueCallback is set, and it sets HasValue to match. Parse picks the callback by
        /// HasValue, so the callback it calls is the one that was set.
        /// </summary>
        internal class ArgumentData
        {
            public enum EValuePolicy
            {
                HasValue,
                DoesNotHaveValue
            }

            public string Argument{ get; private set; }
            public string Description { get; private set; }
            public EValuePolicy HasValue { get; private set; }
            /// <summary>
            /// Stays CaseInsensitive unless a value constructor passes a policy. IsArgument itself
            /// always compares upper-cased forms.
            /// </summary>
            public ECaseSensitivityPolicy CaseSensitive { get; private set; } = ECaseSensitivityPolicy.CaseInsensitive;
            /// <summary>
            /// Maps each accepted value to its help text. Null means any value is accepted.
            /// </summary>
            public Dictionary<string, string> AllowedValues { get; private set; }
            public Action<Settings> NoValueCallback { get; private set; }
            public Action<Settings, string> ValueCallback { get; private set; }
            public bool ShowDescription { get; private set; } = true;


            /// <summary>
            /// Used for the built-in help switches. It sets no description and hides the switch
            /// from OutputUsage.
            /// </summary>
            internal ArgumentData(string argument, Action<Settings> argumentCallback)
            {
                Argument = argument;
                ShowDescription = false;
                Description = string.Empty;
                HasValue = ArgumentData.EValuePolicy.DoesNotHaveValue;
                NoValueCallback = argumentCallback;
            }

            public ArgumentData(string argument, string description, Action<Settings> argumentCallback)
            {
                Argument = argument;
                Description = description;
                HasValue = ArgumentData.EValuePolicy.DoesNotHaveValue;
                NoValueCallback = argumentCallback;
            }

            public ArgumentData(string argument, string description, ECaseSensitivityPolicy sensitivity, Action<Settings, string> argumentCallback)
            {
                Argument = argument;
                Description = description;
                HasValue = ArgumentData.EValuePolicy.HasValue;
                CaseSensitive = sensitivity;
                ValueCallback = argumentCallback;
            }

            public ArgumentData(string argument, string description, Dictionary<string, string> allowedValues, ECaseSensitivityPolicy sensitivity, Action<Settings, string> argumentCallback)
            {
                Argument = argument;
                Description = description;
                HasValue = ArgumentData.EValuePolicy.HasValue;
                AllowedValues = allowedValues;
                CaseSensitive = sensitivity;
                ValueCallback = argumentCallback;
            }

            /// <summary>
            /// Returns an empty string when there is no value list. Otherwise it joins one "key -
            /// text" line per entry with newlines, in the dictionary's enumeration order; for
            /// example {a: First, b: Second} gives "a - First\nb - Second".
            /// </summary>
            public string GetAllowedValuesDescription()
            {
                string description = string.Empty;

                if(AllowedValues != null)
                {
                    description = string.Join("\n", GetAllowedValuesDescriptionList());
                }

                return description;
            }

            public List<string> GetAllowedValuesDescriptionList()
            {
                List<string> list = new List<string>();

                foreach (var keyPair in AllowedValues)
                {
                    list.Add(keyPair.Key + " - " + keyPair.Value);
                }

                return list;
            }

            /// <summary>
            /// Both sides are upper-cased, so "/HELP" matches "/help".
            /// </summary>
            public bool IsArgument(string argument)
            {
                return (Argument.ToUpper() == argument.ToUpper());
            }

        }


        /// <summary>
        /// /help and /? are registered first, so in Parse they are tried before any switch added
        /// later with the same name.
        /// </summary>
        public Arguments(Action<Settings, List<string>> leftoverArgumentCallback)
        {
            ArgumentList.Add(new ArgumentData("/help", (Settings settings) => { settings.ShowHelp = true; }));
            ArgumentList.Add(new ArgumentData("/?", (Settings settings) => { settings.ShowHelp = true; }));

            LeftoverArgumentCallback = leftoverArgumentCallback;
        }

        public void AddArgument(string argument, string description, Action<Settings> noValueArgumentCallback)
        {
            ArgumentList.Add(new ArgumentData(argument, description, noValueArgumentCallback));
        }

        public void AddArgumentWithValue(string argument, string description, ECaseSensitivityPolicy sensitivity, Action<Settings, string> withValueArgumentCallback)
        {
            ArgumentList.Add(new ArgumentData(argument, description, sensitivity, withValueArgumentCallback));
        }

        public void AddArgumentWithValue(string argument, string description, Dictionary<string, string> allowedValues, ECaseSensitivityPolicy sensitivity, Action<Settings, string> withValueArgumentCallback)
        {
            ArgumentList.Add(new ArgumentData(argument, description, allowedValues, sensitivity, withValueArgumentCallback));
        }

        /// <summary>
        /// Zero tokens throws before any callback runs. Each token is tested against the
        /// definitions not yet matched, in registration order. The first match runs and is then
        /// removed, so a repeated switch is handled once and its later copies become leftovers.
        /// Example: "/help /x /help" sets ShowHelp, and the leftovers are ["/x", "/help"].
        /// </summary>
        public void Parse(string[] commandLineArguments, Settings settings)
        {
            if (commandLineArguments.Length == 0)
            {
                throw new Exception("Invalid number of parameters");
            }

            // Works on a copy, so the removals below leave the registered list intact for later
            // Parse calls.
            List<ArgumentData> workingList = new List<ArgumentData>(ArgumentList);

            int endArrayIndex = commandLineArguments.Length;
            List<string> leftoverArguments = new List<string>();

            for (int i = 0; i < endArrayIndex; ++i)
            {
                string arg = commandLineArguments[i];

                int listCount = workingList.Count;
                bool bFoundMatch = false;

                for(int k = 0; k < listCount && !bFoundMatch; ++k)
                {
                    ArgumentData argDef = workingList[k];

                    if (argDef.IsArgument(arg))
                    {
                        bFoundMatch = true;

                        string nextArg = string.Empty;

                        switch (argDef.HasValue)
                        {
                            case ArgumentData.EValuePolicy.HasValue:
                            {
                                // The value is the next token whatever it looks like, even another
                                // switch. i is advanced so the outer loop skips that token; for
                                // example, with ["/lang", "zh_CN"] the value is read at i=1 and
                                // the loop then ends.
                                if (i < endArrayIndex - 1)
                                {
                                    nextArg = commandLineArguments[1 + i];
                                    i++;
                                }
                                else
                                {
                                    throw new Exception("Argument " + argDef.Argument + " is missing a value.");
                                }

                                // Trimmed before both the allowed-value lookup and the callback,
                                // so " en " is checked as "en".
                                nextArg = nextArg.Trim();

                                if (argDef.AllowedValues != null)
                                {
                                    // A value that is not a key stops parsing with a message
                                    // listing every allowed value. Callbacks that already ran for
                                    // earlier tokens stay applied to settings.
                                    if (!argDef.AllowedValues.Keys.Contains(nextArg))
                                    {
                                        throw new Exception("Argument " + argDef.Argument + " only allows the following values:\n\n" + argDef.GetAllowedValuesDescription());
                                    }
                                }
                                argDef.ValueCallback(settings, nextArg);
                            }
                            break;

                            case ArgumentData.EValuePolicy.DoesNotHaveValue:
                            {
                                argDef.NoValueCallback(settings);
                            }
                            break;
                        }

                        // Remove so we don't check against this argument type again
                        workingList.RemoveAt(k);
                    }
                }

                if (!bFoundMatch)
                {
                    leftoverArguments.Add(arg);
                }
            }

            // Called once per Parse, even when nothing was left over.
            LeftoverArgumentCallback(settings, leftoverArguments);
        }

        public void OutputUsage()
        {
            OutputUsage(string.Empty);
        }

        /// <summary>
        /// The column width is the longest displayed name; for example, "/a" and "/long" give 5, so
        /// "/a" is padded to "/a   ". Allowed-value lines are indented by 2 + width + 3 spaces,
        /// which lines them up under the description after " - ".
        /// </summary>
        public void OutputUsage(string prefix)
        {
            // Created before any Console call, so a console is attached or allocated before the
            // output is written.
            ConsoleHelper console = new ConsoleHelper();

            if(!string.IsNullOrEmpty(prefix))
            {
                Console.Write(prefix + "\n\n");
            }

            Console.WriteLine("Usage: Setup.exe [arguments]");
            Console.WriteLine();
            Console.WriteLine("Arguments:");
            Console.WriteLine();

            int maxArgNameLength = 0;
                
            foreach(var arg in ArgumentList)
            {
                if(arg.ShowDescription)
                {
                    maxArgNameLength = Math.Max(maxArgNameLength, arg.Argument.Length);
                }
            }

            foreach(var arg in ArgumentList)
            {
                if(arg.ShowDescription)
                {
                    Console.WriteLine("  " + arg.Argument.PadRight(maxArgNameLength) + " - " + arg.Description);

                    if (arg.AllowedValues != null)
                    {
                        foreach(var allowedValue in arg.GetAllowedValuesDescriptionList())
                        {
                            Console.WriteLine("  " + (string.Empty).PadRight(maxArgNameLength) + "   " + allowedValue);
                        }
                    }
                }
            }

            Console.WriteLine();
            Console.WriteLine("Press <Enter> to continue");
            // Kept reachable to here: its finalizer may free the console.
            GC.KeepAlive(console);
        }

        private Action<Settings, List<string>> LeftoverArgumentCallback;
        /// <summary>
        /// Registration order is both the match order in Parse and the print order in OutputUsage.
        /// </summary>
        private List<ArgumentData> ArgumentList = new List<ArgumentData>();
    }
}
