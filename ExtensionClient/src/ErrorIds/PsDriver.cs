/*
 * PS driver error codes under facility 9. Each member's numeric code is 9 << 12 plus its position
 * in the list, so None is 36864 and InvocationException is 36865, and ErrorIdUtils.FromInt maps
 * those numbers back through the same positions. The text form is PsDriver.MemberName, which keeps
 * members that share a name with FlashCORE codes, such as DeviceDropped, distinct. Because codes
 * follow position, adding a member anywhere but the end, or removing or reordering one, shifts the
 * codes of every member after it.
 */
namespace ExtensionClient.ErrorIds
{
    using System;

    /// <summary>
    /// Description of PS driver errors.
    /// </summary>
    [Facility(Value = 9)]
    public enum PsDriver
    {
        None,
        InvocationException,
        /// <summary>
        /// Obsolete members still take a position, and Enum.Parse still accepts their names from
        /// strings; the attribute only warns where code names them directly.
        /// </summary>
        [Obsolete]
        LockedByOtherHost,
        /// <summary>
        /// Position 3, so ToInt gives 36867.
        /// </summary>
        NotConnected,
        NotDownloading,
        NotRunningAJob,
        ProgrammerNotIdle,
        ProgrammerNotPaused,
        ProgrammerNotReady,
        AdapterLifeExceeded,
        [Obsolete]
        AdapterMaintenance,
        AlgoNotCompatibleWithProgrammer,
        CannotAccessPath,
        CannotReadFile,
        ChecksumErrorImageFile,
        CompactFlashCardMissing,
        [Obsolete]
        DifferentFirmware,
        DirectoryDoesNotExist,
        DownloadAborted,
        DownloadCanceled,
        DownloadDroppedTooMuchData,
        IncompatibleFirmware,
        InsufficientSpace,
        InvalidJobFolderName,
        InvalidOperationId,
        InvalidParameter,
        InvalidResponse,
        JobDataFileNotOnProgrammer,
        JobFileCrcError,
        JobFilesMissing,
        JobNotOnProgrammer,
        LogFileExtractorNotAvailable,
        NoProgrammersDiscovered,
        NotImplemented,
        NotValidJob,
        OperationCanceled,
        OwnerConnectionNotSet,
        PcFileDoesNotExist,
        PcFileInvalid,
        PcPathInvalid,
        ProgrammerDiscoveryTimedOut,
        ProgrammerError,
        [Obsolete]
        UnableToLoadJob,
        UnableToLaunchAhApplication,
        UnexpectedProgrammerResponse,
        UnknownDriverId,
        UnknownException,
        AhExeMissing,
        AirDisabled,
        AllSocketsHaveErrors,
        CannotConnectToSnServer,
        DeviceDropped,
        DoorOpened,
        ErrorDiscoveringProgrammers,
        ErrorWritingIni,
        [Obsolete]
        InputEmpty,
        InputTrayStackerEmpty,
        MediaSetupError,
        OpenerError,
        OutputTrayStackerFull,
        PackageFileReadError,
        TrayFeederError,
        TrayFeederTimeout,
        TrayFull,
        VisionInspectionError,
        /// <summary>
        /// "PsDriver.LockedByAnotherHost" resolves here, while "FlashCORE.LockedByAnotherHost"
        /// resolves to the FlashCORE member, because the text before the dot chooses the enum type.
        /// </summary>
        LockedByAnotherHost,
        InsufficientAirFlow,
        NeedInputPassTrays,
        NewPackageFileLoaded,
        StartUpTrayNeeded,
        [Obsolete]
        TOSocketOpener,
        [Obsolete]
        TOLaserShuttle,
        [Obsolete]
        TOTapeOutput,
        VacuumError,
        WrongAdapterForJob,
        AdapterMaintenanceRequired,
        AhEndPointConfigFileMissing,
        AhVersionNotSupported,
        [Obsolete]
        AutoPakInitialisationError,
        AutoPakParameterError,
        AutoPakUnknownError,
        [Obsolete]
        CalibrateShuttleVacuum,
        CannotAccessLogFiles,
        WrongChecksumOnProgrammer,
        [Obsolete]
        ClearDevices,
        [Obsolete]
        CollisionArea,
        /// <summary>
        /// Enum.Parse is called without ignoring case, so only this exact lowercase-initial
        /// spelling matches; "PsDriver.DoAllSocketsXyz" fails, and ToErrorId returns null for it.
        /// </summary>
        [Obsolete]
        doAllSocketsXyz,
        EmptySocketTestFailed,
        EndpointHostConflict,
        EndpointAbsolutePathConflict,
        EndpointPortConflict,
        ErrorBadJob,
        ErrorHomingGantry,
        ErrorHomingShuttle,
        [Obsolete]
        ErrorInitialisationLaser,
        [Obsolete]
        ErrorInitialisationVision,
        ErrorStartingProgrammer,
        [Obsolete]
        ExchangeFailMedia,
        [Obsolete]
        ExchangeInputTubes,
        [Obsolete]
        ExchangePassTubes,
        ExpectedYieldError,
        GantryVacuumSnsorError,
        [Obsolete]
        GetMoveTimes,
        InputMediaEmpty,
        InputPassTrayNeeded,
        InputTapeEmpty,
        [Obsolete]
        InvalidGantryDepartureID,
        JobFinished,
        [Obsolete]
        JobMightNotbeFinished,
        LabelerNotConnected,
        LabelFileNotFound,
        LaserMarkerFail,
        MaximumServoPositionExceeded,
        MediaInputUnspecified,
        NoFailMediaDefined,
        NoLabelFound,
        NoProgrammerSelected,
        [Obsolete]
        NotProgrammedDevicesOnTray,
        ProgrammerNotInitialized,
        RemoveDevicefromShuttle,
        [Obsolete]
        RunStopError,
        [Obsolete]
        SaveProgValues,
        [Obsolete]
        SaveShuttleValues,
        [Obsolete]
        SaveUnusedSNs,
        [Obsolete]
        ScanPartNo,
        [Obsolete]
        Severity1ShutdownAH,
        SerializationError,
        ShutterNotMoving,
        [Obsolete]
        ShuttleDeviceNotGot,
        [Obsolete]
        ShuttleHasAlreadyaDevice,
        SNLogFileExistsAlready,
        SocketOpenError,
        SocketCloseError,
        TapeOutError,
        [Obsolete]
        TimeoutatICOS,
        [Obsolete]
        TimeoutSocketOpener,
        TimeoutLaserShuttle,
        [Obsolete]
        TimeoutTapeOutput,
        EndpointMissing,
        EndpointCheckFailed,
        EndpointMalformed,
        /// <summary>
        /// A separate member from the obsolete AutoPakInitialisationError above; each spelling
        /// parses only to its own member and code.
        /// </summary>
        AutoPakInitializationError,
        ShuttleVacuumCalibrationRequired,
        DeviceClearanceRequired,
        CollisionAvoidance,
        UserQueryAllSocketsXYZAutoFind,
        FirmwareMismatch,
        LaserInitializationError,
        VisionInitializationError,
        FailMediaExchangeRequired,
        InputTubeExchangeRequired,
        PassTubeExchangeRequired,
        UserQueryGetMoveTimes,
        InvalidGantryDepartureLocation,
        UserQueryConfirmFinish,
        UserQueryConfirmQuitJob,
        UnprogrammedDevicesOnTray,
        JobStoppedError,
        UserQuerySaveProgrammingValues,
        UserQuerySaveShuttleValues,
        UserQuerySaveUnusedSNs,
        UserQueryScanPartNo,
        CriticalErrorAhShutdown,
        ShutterTimeOutError,
        NoDeviceInShuttle,
        DeviceInShuttle,
        ICOSVisionTimeout,
        SocketOpenerTimeout,
        /// <summary>
        /// The last position must stay below 4096, because ToInt ORs the position into the low 12
        /// bits and a larger value would spill into the facility bits.
        /// </summary>
        TapeOutputTimeout
    }
}
