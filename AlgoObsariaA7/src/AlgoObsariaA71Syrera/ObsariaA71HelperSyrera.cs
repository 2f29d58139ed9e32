using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using AlgoFoundation;
using AlgoObsariaA7;
using DataIO.Logger;
using ViperExceptions;

namespace AlgoObsariaA71Syrera
{
    /// <summary>
    /// Helper of the Syrera operations: trace lines, HSM reads, the per-device key derivation, and
    /// static entry points that hand on to the P2 helper and APDU commands held by the driver. All
    /// methods are static. The driver also keeps an instance, and the operations import the class
    /// with using static for its nested types.
    /// </summary>
    public class ObsariaA71HelperSyrera
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        #region Nested types

        /// <summary>
        /// Results of the Syrera HSM and certificate steps. ERROR_OK, ERROR_UNKNOWN and
        /// ERROR_INVALID_PARAMETER keep the values they have in A71chApduErrorCodeP2; the codes only
        /// this enum has start at 0x0050, above every A71chApduErrorCodeP2 code, so a logged number
        /// names one code.
        /// </summary>
        public enum A71ApduErrorCodeSyrera : ushort
        {
            ERROR_OK = 0x0001,
            ERROR_UNKNOWN = 0x0002,
            ERROR_INVALID_PARAMETER = 0x000D,
            ERROR_INVALID_KEY_INDEX = 0x0050,
            ERROR_CANNOT_GENERATE_ECC_KEY_PAIR = 0x0051,
            ERROR_CANNOT_READ_ECC_PUB_KEY = 0x0052,
            ERROR_ECC_PUB_KEY_IS_NULL = 0x0053,
            ERROR_ECC_PUB_KEY_SIZE = 0x0054,
            ERROR_CANNOT_READ_ECC_PRIV_KEY = 0x0055,
            ERROR_ECC_PRIV_KEY_IS_NULL = 0x0056,
            ERROR_ECC_PRIV_KEY_SIZE = 0x0057,
            ERROR_CANNOT_RETRIEVE_PUB_KEY = 0x0058,
            ERROR_INVALID_PUBKEY_SIZE = 0x0059,
            ERROR_SIGN_KEY_GENERATION = 0x005A,
            ERROR_SIGN_KEY_HANDLE_NULL = 0x005B,
            ERROR_SIGN_SIGNATURE_NULL = 0x005C,
            ERROR_SIGN_MERGESIGN_NULL = 0x005D,
            ERROR_INVALID_INIT_SERIAL_NO = 0x005E,
            ERROR_INVALID_CERT_INDEX = 0x005F,
            ERROR_CERT_TEMPLATE_NULL = 0x0060,
            ERROR_CERT_SN_NULL = 0x0061,
            ERROR_CERT_SN_TOO_LARGE = 0x0062,
            ERROR_CERT_UPDATE_NULL = 0x0063,
            ERROR_CERT_LENGTH_TOO_BIG = 0x0064,
            ERROR_KDK_IS_NULL = 0x0065,
        };

        /// <summary>
        /// Purpose of a key derived by KDF_AES128. The value is the derivation constant of the
        /// derivation data, so one KDK gives different keys for the secure channel, the secure key
        /// update and the shared secrets. The values are chosen apart from the SCP03 session
        /// constants of ConstantsP2 (0x00, 0x01, 0x04, 0x06, 0x07).
        /// </summary>
        public enum KdfDerivationType : byte
        {
            SECURE_CHANNEL = 0x10,
            SECURE_UPDATE = 0x20,
            SHARED_SECRET = 0x30,
        };

        /// <summary>
        /// Source of Root CA public key B or C. The value is stored as the key's source byte, where
        /// the P2 helper reads 0 as unprovisioned, 1 as provided by the OEM and 2 as provisioned
        /// with a random value (GetEccPublicKeyProvidedByOemStr, GetEccPublicKey).
        /// </summary>
        public enum RootCAKeyOption : byte
        {
            [Description("Unused")]
            KEY_UNUSED = 0x00,
            [Description("Injected")]
            KEY_INJECTED = 0x01,
            [Description("Generated in device")]
            KEY_GENERATED_IN_DEVICE = 0x02,
        };

        /// <summary>
        /// Source of Root CA public key A, which can only be injected; same values as
        /// RootCAKeyOption.
        /// </summary>
        public enum RootCASmallKeyOption : byte
        {
            [Description("Unused")]
            KEY_UNUSED = 0x00,
            [Description("Injected")]
            KEY_INJECTED = 0x01,
        };

        /// <summary>
        /// Lengths of a P-256 public key: the uncompressed point 04 || X || Y, or X || Y alone.
        /// </summary>
        public enum A71chPubKeyLengthP2
        {
            ECC_KEY_X_Y_COMPONENTS = 64,
            ECC_KEY_POINT_UNCOMPRESSED = 65,
        };

        /// <summary>
        /// First byte of the key sent with the set public key command: the point-format byte 0x04
        /// of an uncompressed point, which the chip returns unchanged when the key is read back.
        /// </summary>
        public enum A71chSetPubKeyCmdValuesP2 : byte
        {
            ECC_SET_PUBKEY_PC_VALUE = 0x04,
        };

        #endregion

        #region Trace and conversion

        /// <summary>
        /// Writes a trace line; a message without arguments is written as it is.
        /// </summary>
        public static void WriteDebugLine(string format, params object[] args)
        {
            Logger.Info(format, args);
        }

        /// <summary>
        /// Hex text of a buffer, each byte preceded by a space. A null buffer gives an empty text,
        /// since callers trace a value before they check it.
        /// </summary>
        public static string ConvertByteToString(byte[] buffer)
        {
            return buffer == null ? string.Empty : new ObsariaA71DataP2().ConvertByteToString(buffer);
        }

        #endregion

        #region HSM and key derivation

        /// <summary>
        /// Reads the object a handle names from the host HSM. An AES-128 key that comes as a DER
        /// OCTET STRING (04 10 followed by 16 bytes) is returned as its 16 key bytes, because the
        /// callers use such keys directly. Any other object, such as a DER public key that goes on to
        /// the host's decode-asymmetric-key service, is returned as it came. A missing handle or a
        /// failed HSM call is logged and gives null, which every caller checks.
        /// </summary>
        public static byte[] HsmCallGetDataObject(ObsariaA71DataSyrera data, string keyHandle)
        {
            if (string.IsNullOrEmpty(keyHandle))
            {
                Logger.Error(" HsmCallGetDataObject: No HSM handle given.");
                return null;
            }

            byte[] dataObject;
            try
            {
                dataObject = data.PtrSyrera.HsmCall.GetDataObject(keyHandle);
            }
            catch (Exception ex)
            {
                Logger.Error(" HsmCallGetDataObject: Reading HSM object {0} failed, {1}", keyHandle, ex.Message);
                return null;
            }

            if ((dataObject != null) && (dataObject.Length == 2 + Constants.AES128KeyLength)
                && (dataObject[0] == 0x04) && (dataObject[1] == Constants.AES128KeyLength))
            {
                return dataObject.Skip(2).ToArray();
            }
            return dataObject;
        }

        /// <summary>
        /// Derives a 16-byte AES-128 key from a 16-byte KDK for one device and one key index. It is
        /// the NIST SP 800-108 KDF in counter mode with AES-CMAC as PRF, laid out as the SCP03 key
        /// derivation of ConstantsP2: 11 zero bytes || derivation constant (the KdfDerivationType)
        /// || 00 || L = 00 80 (128 bits) || counter 01 || context, where the context is the device's
        /// unique id followed by the key index. One CMAC block gives the whole key. The CMAC is
        /// computed by the host's cmac-aes128-message-authentication service, through the P2 helper
        /// and ObsariaA71ChInvokeProvideChipData of the driver.
        /// </summary>
        public static byte[] KDF_AES128(byte[] uniqueId, byte keyIndex, byte[] kdk, ObsariaA71AlgoSyrera ptr, int dutId, KdfDerivationType derivationType)
        {
            if ((kdk == null) || (kdk.Length != Constants.AES128KeyLength) || (uniqueId == null) || (uniqueId.Length == 0))
            {
                throw new ViperException(ErrorCodes.InvalidArg,
                    string.Format("DUT{0}: KDF_AES128 needs a {1}-byte KDK and the device's unique id.", dutId, Constants.AES128KeyLength));
            }

            byte[] derivationData = new List<byte[]>
                {
                    ConstantsP2.SCP_CMAC_LABEL, new byte[] { (byte)derivationType },
                    ConstantsP2.SCP_CMAC_SEPARATOR, ConstantsP2.SCP_CMAC_L_KEY_DERIVATION,
                    ConstantsP2.SCP_CMAC_COUNTER, uniqueId, new byte[] { keyIndex }
                }.SelectMany(bytes => bytes).ToArray();

            try
            {
                return ptr.ObsariaA71chHelper.CMAC_AES(dutId, kdk, derivationData, ptr.ObsariaA71chData);
            }
            catch (Exception ex)
            {
                throw new ViperException(ErrorCodes.InvokeFailed,
                    string.Format("DUT{0}: KDF_AES128 ({1}, key index {2}) failed, {3}", dutId, derivationType, keyIndex, ex.Message));
            }
        }

        #endregion

        #region Hand-on to the P2 helper and commands

        /// <summary>
        /// Fills the credential map the chip must report after provisioning. The P2 helper builds it
        /// from a P2 product-properties blob; Syrera keeps these settings in its own data, so the
        /// bytes the P2 helper reads (key pair sources and locks, root CA key options and locks)
        /// are put into a blob here first.
        /// </summary>
        public static void InitializeExpectedCredentialInfoMap(out byte[] expectedCredentialMapInfo,
                                                               List<ObsariaA71DataP2.ObsariaA71ChGpStorageChunksOffsetAndLength> gpStorageChunksLock,
                                                               ObsariaA71DataSyrera data, int dutId, int jobProcess,
                                                               ObsariaA71CHHelperP2 obsariaA71chHelper)
        {
            byte[] properties = new byte[ConstantsP2.SCRIPT_9_SIZE];
            properties[(int)ObsariaA71ChProductPropertiesIndexP2.ECC_KEY_PAIR2] = (byte)data.Features.EccKeyPair2Source;
            properties[(int)ObsariaA71ChProductPropertiesIndexP2.ECC_KEY_PAIR3] = (byte)data.Features.EccKeyPair3Source;
            properties[(int)ObsariaA71ChProductPropertiesIndexP2.ECC_KEY_PAIR4] = (byte)data.Features.EccKeyPair4Source;
            properties[(int)ObsariaA71ChProductPropertiesIndexP2.LOCK_ECC_KEYPAIR_2] = Convert.ToByte(data.ProvisionKeyPair2 && data.LockKeyPair2);
            properties[(int)ObsariaA71ChProductPropertiesIndexP2.LOCK_ECC_KEYPAIR_3] = Convert.ToByte(data.ProvisionKeyPair3 && data.LockKeyPair3);
            properties[(int)ObsariaA71ChProductPropertiesIndexP2.LOCK_ECC_KEYPAIR_4] = Convert.ToByte(data.ProvisionKeyPair4 && data.LockKeyPair4);
            properties[(int)ObsariaA71ChProductPropertiesIndexP2.ROOT_CA_PUBLICKEY_A_OPTION] = data.PublicKeyASource;
            properties[(int)ObsariaA71ChProductPropertiesIndexP2.ROOT_CA_PUBLICKEY_B_OPTION] = data.PublicKeyBSource;
            properties[(int)ObsariaA71ChProductPropertiesIndexP2.ROOT_CA_PUBLICKEY_C_OPTION] = data.PublicKeyCSource;
            properties[(int)ObsariaA71ChProductPropertiesIndexP2.LOCK_ECC_PUBLICKEY_0] = Convert.ToByte(data.PublicKeyA && data.LockPubKeyA);
            properties[(int)ObsariaA71ChProductPropertiesIndexP2.LOCK_ECC_PUBLICKEY_1] = Convert.ToByte(data.PublicKeyB && data.LockPubKeyB);
            properties[(int)ObsariaA71ChProductPropertiesIndexP2.LOCK_ECC_PUBLICKEY_2] = Convert.ToByte(data.PublicKeyC && data.LockPubKeyC);

            obsariaA71chHelper.InitializeExpectedCredentialInfoMap(out expectedCredentialMapInfo, gpStorageChunksLock, properties,
                dutId, jobProcess, data.Features.Tls, data.Features.SharedSecretSlots);
        }

        /// <summary>
        /// Largest number of memory ranges a job may write, counted as the P2 freeze step counts
        /// it.
        /// </summary>
        public static int GetMaxNumberOfMemoryRanges(int jobProcess)
        {
            return new ObsariaA71CHHelperP2().GetMaxNumberOfMemoryRanges(jobProcess, (int)eLmrJobTypes.GbAuth);
        }

        public static byte[] HMAC_SHA256(int dutId, byte[] secretKey, byte[] dataToHash, ObsariaA71DataSyrera data)
        {
            return data.PtrSyrera.ObsariaA71chHelper.HMAC_SHA256(dutId, secretKey, dataToHash, data);
        }

        public static byte[] ComputeSMac(int dutId, byte[] secretKey, byte[] hostChallenge, byte[] cardChallenge, ObsariaA71DataSyrera data)
        {
            return data.PtrSyrera.ObsariaA71chHelper.ComputeSMac(dutId, secretKey, hostChallenge, cardChallenge, data);
        }

        public static byte[] ComputeCardCryptogram(int dutId, byte[] sMac, byte[] hostChallenge, byte[] cardChallenge, ObsariaA71DataSyrera data)
        {
            return data.PtrSyrera.ObsariaA71chHelper.ComputeCardCryptogram(dutId, sMac, hostChallenge, cardChallenge, data);
        }

        public static byte[] ComputeHostCryptogram(int dutId, byte[] sMac, byte[] hostChallenge, byte[] cardChallenge, ObsariaA71DataSyrera data)
        {
            return data.PtrSyrera.ObsariaA71chHelper.ComputeHostCryptogram(dutId, sMac, hostChallenge, cardChallenge, data);
        }

        public static A71chApduErrorCodeP2 WrapTransportKeyRfc3394(int dutId, byte[] key, byte[] plainText, out byte[] cypherText, ObsariaA71DataSyrera data)
        {
            return data.PtrSyrera.ObsariaA71chHelper.WrapTransportKeyRfc3394(dutId, key, plainText, out cypherText, data);
        }

        public static A71chApduErrorCodeP2 ExternalAuthenticateCommand(int dutId, byte[] sMac, byte[] hostCryptogram, out byte[] macChainingValue,
                                                                       ObsariaA71CHHelperP2 obsariaA71chHelper, ObsariaA71DataSyrera data)
        {
            return data.PtrSyrera.ObsariaA71chCommands.ExternalAuthenticateCommand(dutId, sMac, hostCryptogram, out macChainingValue, obsariaA71chHelper, data);
        }

        public static A71chApduErrorCodeP2 PutKeyCommand(int dutId, byte[] keyEnc, byte[] keyMac, byte[] keyDek,
                                                         ObsariaA71CHHelperP2 obsariaA71chHelper, ObsariaA71DataSyrera data)
        {
            return data.PtrSyrera.ObsariaA71chCommands.PutKeyCommand(dutId, keyEnc, keyMac, keyDek, obsariaA71chHelper, data);
        }

        #endregion
    }
}
