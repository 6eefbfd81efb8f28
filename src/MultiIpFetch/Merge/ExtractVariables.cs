/*
 * Finds the {key:value} variables in a reply's text.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MultiIpFetch
{
    internal partial class Program
    {
        static readonly Regex VariablePattern = new Regex(@"\{([^{}:]+):([^{}]*)\}", RegexOptions.Compiled);

        /// <summary>
        /// Each {key:value} gives one variable, key and value trimmed; a later key replaces an
        /// earlier one. A text with none gives an empty dictionary.
        /// </summary>
        static Dictionary<string, string> ExtractVariables(string body)
        {
            var variables = new Dictionary<string, string>();
            foreach (Match m in VariablePattern.Matches(body))
                variables[m.Groups[1].Value.Trim()] = m.Groups[2].Value.Trim();
            return variables;
        }
    }
}
