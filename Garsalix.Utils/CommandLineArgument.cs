/*
 * Turns a flat argument array into key/value pairs in one pass, taking the argument after a key as
 * its value unless that argument starts with '-'.
 */
using System.Collections.Generic;

namespace Garsalix.Utils
{
    public class CommandLineArgument
    {
        public string Key { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// Reads "-key value" pairs; a key without a value gets null.
        /// </summary>
        public static IList<CommandLineArgument> ParseCommandLineArguments(string[] args)
        {
            var result = new List<CommandLineArgument>();
            for (int i = 0; i < args.Length; i++)
            {
                // TrimStart drops any leading mix of '-' and '/', so "--v" gives "v" and "/?"
                // gives "?".
                var argument = new CommandLineArgument { Key = args[i].TrimStart('-', '/') };
                // Only a leading '-' marks a new key, so "-load a.project -v" gives load=a.project
                // and then v with a null Value.
                if (i + 1 < args.Length && !args[i + 1].StartsWith("-"))
                {
                    argument.Value = args[++i];
                }
                result.Add(argument);
            }
            return result;
        }
    }
}
