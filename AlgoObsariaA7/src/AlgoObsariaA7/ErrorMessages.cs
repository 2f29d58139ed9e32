namespace AlgoObsariaA7
{
    /// <summary>
    /// Holder of error message texts, imported with using static by the Syrera pre-written device
    /// check. That step writes its messages in place, so the holder has no members.
    /// </summary>
    public static class ErrorMessages
    {
    }
}
