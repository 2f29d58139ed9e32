namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Kinds of job on a factory-written part, passed to GetMaxNumberOfMemoryRanges as the number
    /// of certificates the lookup table holds beside the device certificate. Such a part carries
    /// the device certificate and one gateway certificate, so GbAuth is 1.
    /// </summary>
    public enum eLmrJobTypes
    {
        GbAuth = 1,
    };
#pragma warning restore CS1591
}
