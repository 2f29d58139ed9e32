namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Key type of an SCP03 PUT KEY component: 0x88 for an AES key, the value ConstantsP2.SCP_KEY_TYPE
    /// and the P2 PUT KEY command use.
    /// </summary>
    public enum A71chScpKeyTypeP2 : byte
    {
        AESKEY = 0x88,
    };
#pragma warning restore CS1591
}
