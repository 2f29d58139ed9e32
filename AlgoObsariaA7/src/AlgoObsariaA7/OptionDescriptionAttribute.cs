/*
 * Defines an attribute whose constructors accept an option name and description but store neither
 * value.
 */
using System;

namespace AlgoObsariaA7
{
    public class OptionDescriptionAttribute : Attribute
    {
        public OptionDescriptionAttribute(string description)
        {
        }

        public OptionDescriptionAttribute(string name, string description)
            : this(description)
        {
        }
    }
}
