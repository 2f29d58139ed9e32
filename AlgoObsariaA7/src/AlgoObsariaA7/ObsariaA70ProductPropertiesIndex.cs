namespace AlgoObsariaA7
{
    /// <summary>
    /// Offsets into the 802-byte A70 product properties that ObsariaA70GetParameterFromSecureAppliance
    /// fills from the appliance's "get_properties" answer: public keys take 64 bytes, private, AES
    /// and wrapping keys 32, the two flags one byte each.
    /// </summary>
    public enum ObsariaA70ProductPropertiesIndex : ushort
    {
        OEM_SIGNING_KEY = 0,
        ROOT_CA_PUBLIC_KEY_A = 64,
        ROOT_CA_PUBLIC_KEY_B = 128,
        ADMIN_PUBLIC_KEY = 192,
        TLS_PUBLIC_KEY_0 = 256,
        TLS_PRIVATE_KEY_0 = 320,
        TLS_PUBLIC_KEY_1 = 352,
        TLS_PRIVATE_KEY_1 = 416,
        WRAPPING_KEY = 448,
        AES_KEY_0 = 480,
        AES_KEY_1 = 512,
        AES_KEY_2 = 544,
        AES_KEY_3 = 576,
        AES_KEY_4 = 608,
        AES_KEY_5 = 640,
        AES_KEY_6 = 672,
        AES_KEY_7 = 704,
        AES_KEY_8 = 736,
        AES_KEY_9 = 768,
        USE_FACTORY_TLS_KEY_0 = 800,
        USE_FACTORY_WRAPPING_KEY = 801,
    };
}
