namespace ExtensionClient.ErrorIds
{
    /// <summary>
    /// Error codes used by basic alert filters.
    /// </summary>
    [Facility(Value = 8)]
    public enum BasicAlertFilter
    {
        /// <summary>
        /// Append only. Member positions are part of the integer codes.
        /// </summary>
        GenericEvent,
        SocketDisabled,
        SocketEnabled,
        DeviceDropped,
        ReinsertingDevice,
        YieldTooLow,
        JobPaused
    }
}
