namespace ExtensionClient.ErrorIds
{
    /// <summary>
    /// Error codes returned by JobController Extension Client.
    /// </summary>
    [Facility(Value = 6)]
    public enum JobController
    {
        /// <summary>
        /// Append only. The position is the low 12 bits of the code.
        /// </summary>
        BadSystemID,
        InvalidHardwareState,
        InvalidOperationID,
        UnimplementedFunction,
        UnknownException,
        BadJobPath,
        DisabledSystem
    }
}
