/*
 * Looks up -name and -name=value options in the raw argument array, matching names
 * case-insensitively and returning caller-supplied defaults for absent options; starter and
 * separator default to '-' and '='.
 */
using System;

namespace EZBPi
{
    public class CmdLineParser
    {
        private string[] _args;
        private string _starter;
        private string _separator;

        public CmdLineParser(string[] args, string starter = "-", string separator="=")
        {
            _args = args;
            _starter = starter;
            _separator = separator;
        }

        public bool DoesExist(string paramName)
        {
            // Every occurrence of the starter is removed on both sides and whole arguments are
            // compared, so '-verbose' matches but '-ezb=23' does not match 'ezb'.
            paramName = paramName.Replace(_starter, string.Empty);
            foreach (var arg in _args)
            {
                var param = arg.Replace(_starter, string.Empty);
                if (param.Equals(paramName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        public int GetValue(string paramName, int value)
        {
            paramName = paramName.Replace(_starter, string.Empty);
            foreach (var arg in _args)
            {
                // Only leading starter characters are trimmed: '-ezb=23' becomes 'ezb=23', splits
                // into 'ezb' and '23', and returns 23; the first matching argument wins.
                var param = arg.TrimStart(_starter.ToCharArray());
                var args = param.Split(new string[] { _separator }, StringSplitOptions.RemoveEmptyEntries);
                if (args[0].Equals(paramName, StringComparison.InvariantCultureIgnoreCase))
                {
                    // '-ezb' and '-ezb=' both leave one piece, so a named option without a value
                    // throws instead of yielding the default.
                    if (args.Length == 1)
                        throw new Exception($"Commandline argument {param} is missing value. Values are separated with '{_separator}'.");

                    // Non-numeric text such as '-ezb=abc' makes Convert.ToInt32 throw
                    // FormatException.
                    return Convert.ToInt32(args[1]);
                }
            }

            return value;
        }

        public string GetValue(string paramName, string value)
        {
            paramName = paramName.Replace(_starter, string.Empty);
            foreach (var arg in _args)
            {
                var param = arg.TrimStart(_starter.ToCharArray());
                var args = param.Split(new string[] { _separator }, StringSplitOptions.RemoveEmptyEntries);
                if (args[0].Equals(paramName, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (args.Length == 1)
                        throw new Exception($"Commandline argument {param} is missing value. Values are separated with '{_separator}'.");

                    return args[1];
                }
            }

            return value;
        }
    }
}
