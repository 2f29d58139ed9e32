namespace ExtensionClient.ErrorIds
{
    /// <summary>
    /// Error codes returned by the auditor.
    /// </summary>
    [Facility(Value = 2)]
    public enum Auditor
    {
        /// <summary>
        /// Append only. The position sets the code.
        /// </summary>
        InvalidParameter,
        InvocationException,
        NullRecordArray,
        InsertError
    }
}
