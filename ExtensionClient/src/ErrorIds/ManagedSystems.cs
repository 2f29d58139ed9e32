namespace ExtensionClient.ErrorIds
{
    /// <summary>
    /// Error codes resulting from problems with managed systems.
    /// </summary>
    [Facility(Value = 1)]
    public enum ManagedSystems
    {
        /// <summary>
        /// Implicit values: add new members at the end only, since the integer codes depend on
        /// position.
        /// </summary>
        BadParameter,
        EmptyHostId,
        HardwareIdCannotBeChanged,
        InvalidXmlConfiguration,
        NetworkAddressAndPortDuplicate,
        SystemAlreadyManaged,
        SystemNotManaged,
        UnableToAddItem,
        UnableToGetSystemProperties,
        UnableToRemoveItem,
        UnknownSystemType
    }
}
