namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Positions read by the Syrera reliability test. The applet-info positions are those of
    /// A71chAppletInfoIndexP2: the debug mode in byte 1, the module lock in byte 2, and the SCP
    /// channel state and injection lock together in byte 3. In the credential map, byte 0 holds
    /// the SCP channel state.
    /// </summary>
    public enum A71chCredentialInfoIndexP2 : byte
    {
        CRED_INFO_SCP_CHANNEL_STATE_POSITION = 0x00,
        APPLET_INFO_DEBUG_MODE_POSITION = 0x01,
        APPLET_INFO_MODULE_STATE_POSITION = 0x02,
        APPLET_INFO_SCP_CHANNEL_STATE_POSITION = 0x03,
        APPLET_INFO_INJECTION_POSITION = 0x03,
    };
#pragma warning restore CS1591
}
