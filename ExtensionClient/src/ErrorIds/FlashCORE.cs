namespace ExtensionClient.ErrorIds
{
    using System;

    /// <summary>
    /// FlashCORE error codes.
    /// </summary>
    [Facility(Value = (byte)0)]
    public enum FlashCORE
    {
        /// <summary>
        /// Members take implicit values in declaration order, and those values are part of the
        /// integer code. Append new members only and never reorder or remove them. None stays first
        /// so that it is value 0.
        /// </summary>
        None, // Must be zero, not defined in FlashCORE C++

        AdapterLifeExceeded,
        AdapterMaintenance,
        AdapterNotSupportedByProgrammer,
        AlgoNotCompatibleWithProgrammer,
        AllSocketsDisabled, // In a C++ header but never used.  Retained for forward-compatible, so those warnings aren't boring
        CannotAccessPath,
        CannotOpenSockets,  // In a C++ header but never used.  Retained for forward-compatible, so those warnings aren't boring
        CannotReadFile,
        ChecksumErrorImageFile,
        CompactFlashCardMissing,
        CoverOpen,
        CoverTapeBroken,
        DeviceDropped,
        DevicesOnBelt,
        DevicePickFailure,
        DirectoryDoesNotExist,
        DownloadAborted,
        DownloadCanceled,
        DownloadDroppedTooMuchData,
        EStopEngaged,
        FailedMeasuringDevice,
        FailedToConnect,
        FailedToDeleteFilesOrDirectories,
        InadequateAirPressure,
        InsufficientSpace,
        InvalidJobFolderName,
        InvalidParameter,
        InvalidPropertyName,
        InvalidPropertyValue,
        JobFileCrcError,
        JobFilesMissing,
        JobNotOnProgrammer,
        LockedByAnotherHost,
        MissingInputMedia,
        MissingRejectBin,
        NoAdapterInstalled,
        NotConnected,
        NotDownloading,
        NotRunningAJob,
        NotValidJob,
        OperationCanceled,
        PcFileDoesNotExist,
        PcFileInvalid,
        PcPathInvalid,
        ProgrammerError,
        ProgrammerNotIdle,
        ProgrammerNotPaused,
        ProgrammerNotReady,
        PropertyIsReadOnly,
        RejectBinFull,
        UnableToEndJob,

        /// <summary>
        /// Kept rather than removed so that later members keep their values.
        /// </summary>
        [Obsolete]
        UnableToGetAdapterInfo,
        UnableToGetJobInfo,
        UnableToGetProgrammerEventLog,

        [Obsolete]
        UnableToGetProgrammingResults,
        UnexpectedProgrammerResponse,
        WrongAdapterInstalled,
        UnexpectedDeviceOnProbe,
        JobDataFileNotOnProgrammer,
        MotorControllerCommError
    }
}
