namespace AlgoObsariaA7
{
    /// <summary>
    /// Offsets into the A71CH product properties ("script 9") that the Secure Appliance returns
    /// for "product-config" with flag "9", laid out as the ObsariaA71ChProductProperties struct of
    /// ObsariaA71CHApduCommands (282 bytes). GP_OEM_PUBKEY_OFFSET is where the lock step takes the
    /// 16-byte module-lock key from: the struct's TransportKey, the device's AES transport key the
    /// driver's FootNotes promise to provision. GP_STORAGE_LOOKUP_TABLE_OFFSET is no blob offset
    /// but the GP storage address of the 32-byte lookup table, the last 32 bytes of the 4096-byte
    /// GP storage.
    /// </summary>
    public enum ObsariaA71ChProductPropertiesIndex : ushort
    {
        ROOT_CA_PUBLICKEY_A = 64,
        ROOT_CA_PUBLICKEY_B_REQUIRED = 128,
        ROOT_CA_PUBLICKEY_B = 129,
        ROOT_CA_PUBLICKEY_C_REQUIRED = 193,
        ROOT_CA_PUBLICKEY_C = 194,
        /// <summary>
        /// Lock flags of key pairs 0 to 3; INDEX_KEY_PARIS + n is the flag of key pair n.
        /// </summary>
        INDEX_KEY_PARIS = 274,
        GP_OEM_PUBKEY_OFFSET = 258,
        LOCK_ECC_KEYPAIR_0 = 274,
        LOCK_ECC_KEYPAIR_1 = 275,
        LOCK_ECC_KEYPAIR_2 = 276,
        LOCK_ECC_KEYPAIR_3 = 277,
        /// <summary>
        /// Lock flags of public keys 0 to 2; INDEX_PUBLIC_KEY + n is the flag of public key n.
        /// </summary>
        INDEX_PUBLIC_KEY = 278,
        LOCK_ECC_PUBLICKEY_0 = 278,
        LOCK_ECC_PUBLICKEY_1 = 279,
        LOCK_ECC_PUBLICKEY_2 = 280,
        LOCK_CERTIFICATE = 281,
        GP_STORAGE_LOOKUP_TABLE_OFFSET = 0x0FE0,
    };
}
