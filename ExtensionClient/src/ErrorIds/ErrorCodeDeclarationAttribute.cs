namespace ExtensionClient.ErrorIds 
{ 
    using System;

    /// <summary>
    /// Facility attribute to be used in classes etc. that want to be two-way translated and need a Facility name.
    /// Decorates an enumeration declaration with the associated facility value.
    /// See ErrorIdUtils.ToErrorId/ToErrorString.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public class ErrorCodeDeclarationAttribute : Attribute
    {
        /// <summary>
        /// Gets or sets the name of the facility to which the error code type belongs.
        /// </summary>
        public string FacilityName { get; set; }
    }
}
