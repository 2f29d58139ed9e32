namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Passes of the Syrera reliability test, kept in the data's ReliabilityTest byte, which Init
    /// and Reset set to 1 (ConstantsP2.RELIABILITY_TEST_PART_1): pass 1 compares the credential
    /// map, pass 2 checks the applet info after a soft reset.
    /// </summary>
    public enum ObsariaA71ReliabilityTestStateMachineP2
    {
        RESET_POWER_BEFORE_TEST = 0x01,
        RESET_SMARTCARD = 0x02,
    };
#pragma warning restore CS1591
}
