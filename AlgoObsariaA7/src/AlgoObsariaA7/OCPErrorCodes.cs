namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Operation error codes cast to AlgoFoundation.ErrorCodes when an exception is raised. The
    /// value is that of ErrorCodes.OperationFailed, so the host reports the failed operation
    /// under an existing error code.
    /// </summary>
    public enum OCPErrorCodes
    {
        NXPSPECIFIC_OPERATION_FAILED = (int)AlgoFoundation.ErrorCodes.OperationFailed,
    };
#pragma warning restore CS1591
}
