/*
 * Audit device error codes under facility 7, whose integer form is 7 << 12 plus position: None is
 * 28672 and NotSupportedXMLTranslationFormat, at position 12, is 28684. Reordering members changes
 * these codes.
 */
namespace ExtensionClient.ErrorIds
{
    /// <summary>
    /// Internal audit device error codes.
    /// </summary>
    [Facility(Value = 7)]
    public enum AuditDevice
    {
        None,
        ExeptionCannotAccessPSS,
        ExceptionRemovingRecordsfromPSS,
        ExceptionProcessRecords,
        InvalidConfigurationFileFormat,
        NotSupportedFileFormatMiss,
        CannotCreateOutPath,
        CannotCreateTmpPath,
        ExceptionProcessOneSocket,
        ClientAuditDeviceDisabled,
        ClientAuditDeviceStarted,
        ClientAuditDeviceStopped,
        NotSupportedXMLTranslationFormat
    }
}
