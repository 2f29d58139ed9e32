namespace AlgoFoundation
{
    /// <summary>
    /// Enum like class with values for Update Certificate type used in AlgoFoundation module
    /// </summary>
    public class UpdateCertificateType
    {
        #region intEnums

        /// <summary>
        /// Invalid type
        /// </summary>
        public const int INVALID = 0;

        /// <summary>
        /// X509 type
        /// </summary>
        public const int X509 = 1;

        /// <summary>
        /// Wi-SUN type
        /// </summary>
        public const int WISUN = 2;
        #endregion

    }
}
