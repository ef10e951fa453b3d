/*
 * Turns command-line tokens into values on the public [Parameter] fields of a subclass by
 * reflection, and builds the usage text and an echo of the current values from the same
 * attributes. Parse takes one token at a time: it splits the token at its first colon, finds the
 * field by name and then by alias, converts the value to the field's type and notes the field as
 * given. Once every token is read, it checks the required fields. Parse stops at the first error,
 * and fields set by earlier tokens keep their new values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace ConsoleLibrary
{
    /// <summary>
    /// Base of every tool's arguments class: the public fields marked with [Parameter] are filled
    /// from /Name:value or /Alias:value (names ignore case); a bool field is set by /Name alone.
    /// A field that is not given keeps its initializer.
    /// </summary>
    public abstract class ArgumentsBase
    {
        /// <summary>
        /// Required is set to false here because the attribute's constructor makes every parameter
        /// required, and without this every tool would demand /Verbose.
        /// </summary>
        [Parameter("Prints more details while running.", Required = false)]
        public bool Verbose;

        /// <summary>
        /// Fills the fields from the command line; returns what is wrong with it, or null.
        /// </summary>
        public string Parse(IEnumerable<string> args)
        {
            // Fields given so far, checked against Required after the loop; a parameter given
            // twice is set twice, so the later value wins.
            var given = new List<FieldInfo>();
            foreach (var arg in args)
            {
                // Rejects a bare "/" and any token without a leading slash, e.g. "file.txt" gives
                // "Unrecognized argument: file.txt".
                if (arg.Length < 2 || arg[0] != '/')
                {
                    return string.Format("Unrecognized argument: {0}", arg);
                }

                var colon = arg.IndexOf(':');
                var name = colon < 0 ? arg.Substring(1) : arg.Substring(1, colon - 1);
                // "/Verbose" gives a null value, but "/Verbose:" gives an empty string, which
                // reaches conversion and fails as an invalid bool.
                var value = colon < 0 ? null : arg.Substring(colon + 1);

                // The parameter's own name wins over another parameter's alias.
                var field = this.GetParameters().FirstOrDefault(f => string.Compare(GetName(f), name, true) == 0)
                    ?? this.GetParameters().FirstOrDefault(f => string.Compare(GetAttribute(f).Alias, name, true) == 0);
                if (field == null)
                {
                    return string.Format("Unknown parameter: /{0}", name);
                }

                // Unwraps Nullable, so for an int? field "/Count:5" converts to the int 5, which
                // SetValue then stores in the nullable field.
                var type = Nullable.GetUnderlyingType(field.FieldType) ?? field.FieldType;
                if (value == null && type != typeof(bool))
                {
                    return string.Format("Parameter /{0} needs a value.", GetName(field));
                }

                try
                {
                    if (value == null)
                    {
                        field.SetValue(this, true);
                    }
                    else if (type == typeof(Uri))
                    {
                        // Uri is handled apart because Convert.ChangeType cannot make one from a
                        // string.
                        field.SetValue(this, new Uri(value));
                    }
                    else
                    {
                        // The invariant culture makes "1.5" parse the same on every machine.
                        field.SetValue(this, Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
                    }
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException)
                {
                    // Reached for a bad number, bool or URI (UriFormatException is a
                    // FormatException) and for out-of-range values such as 300 for a byte; any
                    // other exception leaves Parse and reaches the caller.
                    return string.Format("Invalid value for parameter /{0}: {1}", GetName(field), value);
                }

                given.Add(field);
            }

            // Checked only after all tokens are read; it reports just the first missing field that
            // GetFields returns.
            var missing = this.GetParameters().FirstOrDefault(f => GetAttribute(f).Required && !given.Contains(f));
            if (missing != null)
            {
                return string.Format("Missing required parameter: /{0}", GetName(missing));
            }

            return null;
        }

        /// <summary>
        /// The usage text: one line per parameter that is not hidden.
        /// </summary>
        public string GetUsage(string toolName)
        {
            // Hidden parameters are left out of both parts of the text but are still parsed.
            var parameters = this.GetParameters().Where(f => !GetAttribute(f).Hidden).ToList();
            var usage = new StringBuilder();
            usage.Append("Usage: " + toolName);
            foreach (var field in parameters)
            {
                var syntax = "/" + GetName(field) + GetValueSyntax(field);
                // Optional parameters appear in brackets, e.g. "Usage: tool /Input:<value>
                // [/Verbose]".
                usage.Append(GetAttribute(field).Required ? " " + syntax : " [" + syntax + "]");
            }

            usage.AppendLine();
            usage.AppendLine();
            foreach (var field in parameters)
            {
                var attribute = GetAttribute(field);
                var syntax = "/" + GetName(field) + GetValueSyntax(field);
                if (!string.IsNullOrEmpty(attribute.Alias))
                {
                    syntax += " (/" + attribute.Alias + ")";
                }

                // Pads the syntax to 32 columns; a longer syntax pushes its description further
                // right.
                usage.AppendFormat("  {0,-32} {1}", syntax, attribute.Description);
                if (!string.IsNullOrEmpty(attribute.ExampleUsage))
                {
                    usage.Append(" " + attribute.ExampleUsage);
                }

                usage.AppendLine(attribute.Required ? " (required)" : string.Empty);
            }

            return usage.ToString();
        }

        /// <summary>
        /// Each parameter with its current value, as "Name = value"; sensitive values are masked.
        /// </summary>
        public IEnumerable<string> GetValues()
        {
            foreach (var field in this.GetParameters())
            {
                var value = field.GetValue(this);
                // Only a non-null value is masked; a null one prints as "Name = " with nothing
                // after it.
                if (GetAttribute(field).IsSensitive && value != null)
                {
                    value = "*****";
                }

                yield return string.Format("{0} = {1}", GetName(field), value);
            }
        }

        private IEnumerable<FieldInfo> GetParameters()
        {
            // Inherited fields are included, so Verbose is a parameter of every subclass.
            return this.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
                .Where(f => f.IsDefined(typeof(ParameterAttribute), true));
        }

        private static ParameterAttribute GetAttribute(FieldInfo field)
        {
            // Indexing [0] relies on callers passing only fields that GetParameters returned,
            // which all carry the attribute.
            return (ParameterAttribute)field.GetCustomAttributes(typeof(ParameterAttribute), true)[0];
        }

        private static string GetName(FieldInfo field)
        {
            return GetAttribute(field).ParameterName ?? field.Name;
        }

        private static string GetValueSyntax(FieldInfo field)
        {
            // Bool fields are given as a bare /Name, so no ":<value>" is shown for them.
            if (field.FieldType == typeof(bool) || field.FieldType == typeof(bool?))
            {
                return string.Empty;
            }

            return ":" + (GetAttribute(field).ValueName ?? "<value>");
        }
    }
}
