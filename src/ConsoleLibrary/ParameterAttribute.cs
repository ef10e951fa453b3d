using System;

namespace ConsoleLibrary
{
    /// <summary>
    /// Marks a field of an ArgumentsBase subclass as a command-line parameter, given as
    /// /Name:value or /Alias:value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class ParameterAttribute : Attribute
    {
        public ParameterAttribute(string description)
        {
            this.Description = description;
            this.Required = true;
        }

        public string Description { get; private set; }

        /// <summary>
        /// Defaults to the field's name.
        /// </summary>
        public string ParameterName { get; set; }

        public string Alias { get; set; }

        public string ValueName { get; set; }

        public bool Required { get; set; }

        public string ExampleUsage { get; set; }

        /// <summary>
        /// The value is masked whenever the parameters are echoed.
        /// </summary>
        public bool IsSensitive { get; set; }

        /// <summary>
        /// Left out of the usage text.
        /// </summary>
        public bool Hidden { get; set; }
    }
}
