/*
 * Error codes for facility 4; ErrorIdUtils.ToInt packs each as 4 << 12 plus its position, so
 * BadParameter (position 4) becomes 16388.
 */
namespace ExtensionClient.ErrorIds
{
    /// <summary>
    /// Error codes concerning all AlbeRoUtility operations.
    /// </summary>
    [Facility(Value = 4)]
    public enum AlbeRoUtility
    {
        InvocationException,
        UnimplementedFunction,
        BadConnectionId,
        FailedCreatingConnectionId,
        BadParameter,
        UnknownErrorFromClient,
        BadSystemId,
        InvalidOperationId,
        UnknownException,
        DisabledSystem
    }
}
