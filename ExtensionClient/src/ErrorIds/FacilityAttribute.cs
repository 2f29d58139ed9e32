namespace ExtensionClient.ErrorIds
{
    using System;

    /// <summary>
    /// Decorates an enumeration declaration with the associated facility value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum)]
    internal class FacilityAttribute : Attribute
    {
        /// <summary>
        /// Gets or sets the facility value of the associated enumeration.
        /// </summary>
        public byte Value
        {
            // Becomes the bits above 12 in every code of the enum. It must be unique per enum, or
            // ErrorIdUtils' static constructor throws.
            get;
            set;
        }
    }
}
