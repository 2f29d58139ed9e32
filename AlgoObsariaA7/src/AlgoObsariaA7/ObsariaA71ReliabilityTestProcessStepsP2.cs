namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Passes of the P2 reliability test, kept in the data's ReliabilityTest byte, which Init and
    /// Reset set to 1 (ConstantsP2.RELIABILITY_TEST_PART_1): pass 1 compares the credential map,
    /// pass 2 checks the applet info.
    /// </summary>
    public enum ObsariaA71ReliabilityTestProcessStepsP2
    {
        GET_CREDENTIAL_INFO = 0x01,
        GET_APPLET_INFO = 0x02,
    };
#pragma warning restore CS1591
}
