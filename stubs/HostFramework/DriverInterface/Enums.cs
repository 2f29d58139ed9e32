// Stand-in for the host framework's driver interface (DataIO.Viper.DriverInterface.Driver): the
// enumerations drivers use to describe themselves and their settings. Members as the drivers name them.
namespace DataIO.Viper.DriverInterface.Driver
{
    /// <summary>
    /// How the host shows a setting.
    /// </summary>
    public enum ConfigurationPresentation
    {
        ActionAndValue,
        Collapsed,
        Expander,
        Hidden,
        HiddenDoNotPersist,
        PromptToFileTextEncrypt,
        Text,
        TextBoxWithByteSpacing
    }

    /// <summary>
    /// How a dependent setting compares the setting it depends on with its value. Several
    /// spellings of the same two tests are in use.
    /// </summary>
    public enum Condition
    {
        Equals,
        EqualTo,
        IsEqual,
        IsNotEqual,
        NotEquals
    }

    /// <summary>
    /// The device family a driver belongs to.
    /// </summary>
    public enum DriverFamilyFlag
    {
        DslPhyI2C,
        ObsariaA7,
        SecureElement,
        SecurityAlgo,
        SecurityBootForSsd
    }

    /// <summary>
    /// Release state of a driver.
    /// </summary>
    public enum DriverReleaseStatus
    {
        ProductionQualified,
        ReleaseCandidate,
        Released,
        Standard
    }

    /// <summary>
    /// What a queued driver operation does to the device.
    /// </summary>
    public enum DriverOperationType
    {
        Programming,
        Reading,
        Verifying
    }

    /// <summary>
    /// The flow the host asks a driver to queue operations for.
    /// </summary>
    public enum ExecutionFlowType
    {
        Program,
        Verify
    }

    /// <summary>
    /// Outcome of a validation check.
    /// </summary>
    public enum ValidationStatus
    {
        Failed
    }

    /// <summary>
    /// Level of a validation error.
    /// </summary>
    public enum DriverValidationErrorLevel
    {
        Er_OK_JobProperties
    }

    /// <summary>
    /// Kind of a validation error.
    /// </summary>
    public enum ValidationErrorType
    {
        ReportedError
    }
}
