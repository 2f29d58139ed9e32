namespace AlgoFoundation
{
    /// <summary>
    /// Generic algorithm failures, raised as the ErrorCodes member of the same meaning
    /// (callers write (ErrorCodes)AlgoError.X).
    /// </summary>
    public enum AlgoError
    {
        INVALID_PARAMETER = ErrorCodes.FailParameterValidation,
        INVALID_STATE = ErrorCodes.InvalidResult,
    }
}
