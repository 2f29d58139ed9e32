namespace AlgoObsariaA7
{
	#pragma warning disable CS1591
	/// <summary>
	/// Enumerates Module Flavors.
	/// </summary>
	public enum A71chSetModuleFlavorP2 : byte
	{
#pragma warning restore CS1591

		/// <summary>
		/// Cannot inject plain key pair anymore but can inject wrapped keypair.
		/// </summary>
		LOCK_PLAIN_INJECTION = 0x01,
		/// <summary>
		/// Locks the module. The Module-Lock credential must be unlocked before inject.
		/// </summary>
		LOCK_MODULE = 0x02,
		/// <summary>
		/// Unlocks the module.
		/// </summary>
		UNLOCK_MODULE = 0x03,
	};
}
