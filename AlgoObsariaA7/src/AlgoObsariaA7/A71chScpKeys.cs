namespace AlgoObsariaA7
{
    /// Structure to pass SCP channel secrets to @ref A71ch.SetScp03Keys() .
#pragma warning disable CS1591    
    public struct A71chScpKeys
    {
#pragma warning restore CS1591

        /// <summary>
        /// Key Type: AES, HMAC
        /// </summary>
        public byte keyType;
        /// <summary>
        /// The size, in bytes, of a single key of type keyType
        /// </summary>
        public byte keyComponentLength;
        /// <summary>
        /// The total size, in bytes, of all key components.
        /// </summary>
        public byte keyLength;
        /// <summary>
        /// The key component values
        /// </summary>
        public byte[] keyValue;
        /// <summary>
        /// The size of the key check value
        /// </summary>
        public byte keyCheckLength;
        /// <summary>
        /// The key check value
        /// </summary>
        public byte[] keyCheckValue;
    };
}
