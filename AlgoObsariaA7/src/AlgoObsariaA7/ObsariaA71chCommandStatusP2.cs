namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Status words of a P2 APDU response. The commands compare SW1 &lt;&lt; 8 | SW2 with
    /// STATUS_OK, so it is the ISO 7816 success word 0x9000.
    /// </summary>
    public enum ObsariaA71chCommandStatusP2 : ushort
    {
        STATUS_OK = 0x9000,
    };
#pragma warning restore CS1591
}
