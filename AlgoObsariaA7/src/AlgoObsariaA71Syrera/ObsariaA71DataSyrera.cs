/*
 * Holds per-device provisioning state: key buffers, certificate data, feature switches and the
 * flags read from the .json input file. The constructors only link the object to its algorithm
 * instance and leave it uninitialized. Init then allocates every buffer, list and the Features
 * object and sets defaults, so it must run before Reset, which clears those same objects in place
 * rather than reallocating them. Reset always wipes per-device material and the .json flags. When
 * Script9Initialized is true it keeps product properties, OEM and ECC public keys, the transport
 * key, the state strings and most Features switches.
 */
using AlgoFoundation;
using AlgoObsariaA7;
using System;
using System.Collections.Generic;

namespace AlgoObsariaA71Syrera
{
  /// <summary>
  /// Adds the .json-sourced flags to the inherited state; most fields assigned in Init are not
  /// declared here and come from the base type hierarchy.
  /// </summary>
  public class ObsariaA71DataSyrera : ObsariaA71DataP2
  {
    /// <summary>
    /// Typed link to the algorithm instance. It is null after the parameterless constructor, and
    /// the same object as the inherited ptr after the other constructor.
    /// </summary>
    public ObsariaA71AlgoSyrera PtrSyrera;
    /// <summary>
    /// Creates an unlinked object: both algorithm references stay null and IsInitialized stays
    /// false until Init runs.
    /// </summary>
    public ObsariaA71DataSyrera() : base()
    {
      IsInitialized     = false;
      ptr               = null;
      PtrSyrera       = null;
    }
    /// <summary>
    /// The base reference and PtrSyrera are set to the same object, so code on either side
    /// reaches the same algorithm instance.
    /// </summary>
    public ObsariaA71DataSyrera(ObsariaA71AlgoSyrera classPtr)
    {
      // IsInitialized stays false here too; only Init sets it to true.
      IsInitialized     = false;
      ptr               = classPtr;
      PtrSyrera       = classPtr;
    }

    /* Raw OBSARIA A7 Input Parameters */
    #region Raw OBSARIA A7 Input Parameters

    #region OBSARIA A7 Syrera .json input file parameters
    public byte LkpTblLenK1C1 { get; set; }
    /// <summary>
    /// The four LkpTblLen values, K1C1 included, start at 1 in both Init and Reset, not 0.
    /// </summary>
    public byte LkpTblLenK2C1 { get; set; }
    public byte LkpTblLenK3C1 { get; set; }
    public byte LkpTblLenK4C1 { get; set; }

    /// <summary>
    /// These default to false and null. Key pair 1 has no Provision flag among these properties,
    /// unlike pairs 2 to 4.
    /// </summary>
    public bool LockKeyPair1Cert1 { get; set; }
    public byte[] IntermediateCaCert { get; set; }

    /// <summary>
    /// Key pairs 2, 3 and 4 each have the same five flags, and all of them are false after Init and
    /// after Reset.
    /// </summary>
    public bool ProvisionKeyPair2 { get; set; }
    public bool LockKeyPair2 { get; set; }
    public bool KeyPair2Cert1Status { get; set; }
    public bool KeyPair2Cert1UniqueId { get; set; }
    public bool LockKeyPair2Cert1 { get; set; }

    public bool ProvisionKeyPair3 { get; set; }
    public bool LockKeyPair3 { get; set; }
    public bool KeyPair3Cert1Status { get; set; }
    public bool KeyPair3Cert1UniqueId { get; set; }
    public bool LockKeyPair3Cert1 { get; set; }

    public bool ProvisionKeyPair4 { get; set; }
    public bool LockKeyPair4 { get; set; }
    public bool KeyPair4Cert1Status { get; set; }
    public bool KeyPair4Cert1UniqueId { get; set; }
    public bool LockKeyPair4Cert1 { get; set; }

    /// <summary>
    /// Public keys A, B and C each have an enable flag, a byte source value and a lock flag. Init
    /// and Reset set the source value to 0 and the two flags to false.
    /// </summary>
    public bool PublicKeyA { get; set; }
    public byte PublicKeyASource { get; set; }
    public bool LockPubKeyA { get; set; }

    public bool PublicKeyB { get; set; }
    public byte PublicKeyBSource { get; set; }
    public bool LockPubKeyB { get; set; }

    public bool PublicKeyC { get; set; }
    public byte PublicKeyCSource { get; set; }
    public bool LockPubKeyC { get; set; }

    /// <summary>
    /// False after Init and Reset, like every other flag in this region.
    /// </summary>
    public bool ProvisionConfigKeys { get; set; }

    #endregion

    #endregion

    /// <summary>
    /// Allocates every buffer, list and the Features object, then sets defaults; Reset clears these
    /// objects in place and cannot run on the nulls a constructor leaves. Calling Init again
    /// assigns new objects, so references to the old arrays held elsewhere keep their old contents.
    /// </summary>
    public void Init(int certSize)
    {
      ScriptDeviceContext = 0xFFFF;
      // CertSize is stored before DeviceCertData is sized from it below. A certSize of 0 yields an
      // empty buffer, and a negative value makes the allocation throw OverflowException.
      CertSize                              = certSize;
      CertOffset                            = 0;
      GwCertSize                            = 0;
      GwCertOffset                          = 0;
      initialLookupTableNumEntries          = 0;
      initialCertNumEntries                 = 0;
      initialDataNumEntries                 = 0;
      InitialLookupTable                    = null;
      IsInitialized                         = true;
      // Starts false, so a Reset right after Init takes the full path and also restores the
      // defaults inside its if block.
      Script9Initialized                    = false;
      RootCaKeyBInitialized                 = false;
      // The error code starts at UnknownScriptFile rather than a success value, and Reset does not
      // change it.
      CurrentErrorCode                      = ErrorCodes.UnknownScriptFile;
      // RootCaKeyA, RootCaKeyB and AdminKey are allocated only here. Reset neither clears nor
      // reallocates them, and it leaves RootCaKeyBInitialized unchanged.
      RootCaKeyA                            = new byte[64];
      RootCaKeyB                            = new byte[64];
      AdminKey                              = new byte[64];
      DeviceCertData                        = new byte[CertSize];
      // These factory fields start null, and Reset sets them back to null instead of zeroing them,
      // so readers see null, not empty arrays, after either call.
      ObsariaFactoryGwCertData                  = null;
      ObsariaFactoryDevCertData                 = null;
      ObsariaFactoryDevPublicKey                = null;
      ObsariaA71ChProductProperties             = new byte[329];
      gpStorageChunksOffsetAndLength        = new List<ObsariaA71ChGpStorageChunksOffsetAndLength>();
      ObsariaA71ChOemPublicSigningKey       = new byte[64];
      ObsariaA71ChOemPubSigningKeyK2C1 = new byte[64];
      ObsariaA71ChOemPubSigningKeyK2C2 = new byte[64];
      ObsariaA71ChOemPubSigningKeyK2C3 = new byte[64];
      ObsariaA71ChOemPubSigningKeyK3C1 = new byte[64];
      ObsariaA71ChOemPubSigningKeyK3C2 = new byte[64];
      ObsariaA71ChOemPubSigningKeyK3C3 = new byte[64];
      ObsariaA71ChOemPubSigningKeyK4C1 = new byte[64];
      ObsariaA71ChOemPubSigningKeyK4C2 = new byte[64];
      ObsariaA71ChOemPubSigningKeyK4C3 = new byte[64];
      ObsariaA71ChEccPublicKeyA                 = new byte[64];
      ObsariaA71ChEccPublicKeyB                 = new byte[64];
      ObsariaA71ChEccPublicKeyC                 = new byte[64];
      // Sized at one byte per enum name, so an enum with five names gives a five-byte array.
      ObsariaA71ChCredentialInfo                = new byte[Enum.GetNames(typeof(A71chCredentialStatusMapP2)).Length];
      ObsariaA71ChAppletInfo                    = new byte[Enum.GetNames(typeof(A71chAppletInfoIndexP2)).Length];
      ObsariaA71ChUniqueId                      = new byte[18];
      ObsariaA71ChMacChainingValue              = new byte[16];
      // These state strings are repeated word for word in Reset's if block, so both places must
      // change together.
      ObsariaA71ChModuleLockAndScpState         = "Module Lock without SCP Keys";
      ObsariaA71ChLookupTableLockState          = "Provisioned and Unlocked";
      ObsariaA71ChSourceOfDeviceIdentity        = "Generated by Sentrix HSM and then Injected into Module";
      ObsariaA71ChTlsAndSharedSecrets           = "Not Provisioned";
      ObsariaA71ChNumOfSharedSecretsForEntity1  = new byte[1];
      ObsariaA71ChNumOfSharedSecretsForEntity2  = new byte[1];
      ObsariaA71ChSourceOfDeviceCertificateId   = "Serial Number File";
      // Restored to 0x01 on every Reset, whichever path it takes.
      ReliabilityTest                       = 0x01;
      MemoryRangeEntries                    = new List<ObsariaA71chMemoryRangeEntry>();
      CertificatesEntries                   = new List<ObsariaA71ChCertificateEntry>();
      VerCertCnt                            = 0;
      ObsariaA71ChSharedSecretKey1              = new byte[16];
      ObsariaA71ChSharedSecretKey2              = new byte[16];
      ObsariaA71ChSharedSecretKey3              = new byte[16];
      ObsariaA71ChSharedSecretKey4              = new byte[16];
      ObsariaA71ChSharedSecretKey5              = new byte[16];
      ObsariaA71ChSharedSecretKey6              = new byte[16];
      ObsariaA71ChSharedSecretKey7              = new byte[16];
      ObsariaA71ChSharedSecretKey8              = new byte[16];
      ObsariaA71ChSecureChannelKey1             = new byte[16];
      ObsariaA71ChSecureChannelKey2             = new byte[16];
      ObsariaA71ChSecureChannelKey3             = new byte[16];
      ObsariaA71ChSecureKeyUpdateKey1           = new byte[16];
      ObsariaA71ChSecureKeyUpdateKey2           = new byte[16];
      ObsariaA71ChSecureKeyUpdateKey3           = new byte[16];
      // Jagged arrays hold one 64-byte public and one 32-byte private slot per key-pair enum name.
      // Indexing by the cast enum value needs the values to run from 0 to count-1; a value at or
      // above the name count would throw IndexOutOfRangeException here and in Reset.
      ObsariaA71ChDevicePublicKey               = new byte[Enum.GetNames(typeof(A71chKeyPairIndexP2)).Length][];
      ObsariaA71ChDevicePrivateKey              = new byte[Enum.GetNames(typeof(A71chKeyPairIndexP2)).Length][];
      foreach (A71chKeyPairIndexP2 a71ChKeyPair in (A71chKeyPairIndexP2[])Enum.GetValues(typeof(A71chKeyPairIndexP2)))
      {
        ObsariaA71ChDevicePublicKey[(int)a71ChKeyPair] = new byte[64];
        ObsariaA71ChDevicePrivateKey[(int)a71ChKeyPair] = new byte[32];
      }
      ObsariaA71ChTransportKey = new byte[16];

      // A fixed limit kept apart from CertSize; Reset changes neither.
      DevCertMaxSize                        = 640;

      // Features must exist before its switches are set below, and Reset only sets switches on
      // this same object.
      Features                              = new ObsariaA71chFeatures();
      Features.GenKeyPairByModule           = false;
      Features.EccKeyPair2Source            = A71chEccKeyPairSource.KEYPAIR_UNUSED;
      Features.EccKeyPair3Source            = A71chEccKeyPairSource.KEYPAIR_UNUSED;
      Features.EccKeyPair4Source            = A71chEccKeyPairSource.KEYPAIR_UNUSED;
      Features.LockModule                   = false;
      Features.ProvisionScpKeys             = true;
      Features.ActivateScp                  = true;
      Features.Tls                          = true;
      Features.RndSymKeys                   = false;
      // IsModuleLockedWithTranspKey and ProvisionKeypair1AndDevcert are set only here; Reset
      // leaves them as they are, even on its full path.
      Features.IsModuleLockedWithTranspKey  = false;
      Features.CertificateId                = false;
      Features.ProvisionKeypair1AndDevcert  = true;
      Features.LogAndReadDevice             = false;

      // These .json defaults are repeated in the last region of Reset.
      LkpTblLenK1C1                         = 1;
      LkpTblLenK2C1                         = 1;
      LkpTblLenK3C1                         = 1;
      LkpTblLenK4C1                         = 1;

      LockKeyPair1Cert1                     = false;
      IntermediateCaCert                    = null;

      ProvisionKeyPair2                     = false;
      LockKeyPair2                          = false;
      KeyPair2Cert1Status                   = false;
      KeyPair2Cert1UniqueId                 = false;
      LockKeyPair2Cert1                     = false;

      ProvisionKeyPair3                     = false;
      LockKeyPair3                          = false;
      KeyPair3Cert1Status                   = false;
      KeyPair3Cert1UniqueId                 = false;
      LockKeyPair3Cert1                     = false;

      ProvisionKeyPair4                     = false;
      LockKeyPair4                          = false;
      KeyPair4Cert1Status                   = false;
      KeyPair4Cert1UniqueId                 = false;
      LockKeyPair4Cert1                     = false;

      PublicKeyA                            = false;
      PublicKeyASource = 0;
      LockPubKeyA                           = false;

      PublicKeyB                            = false;
      PublicKeyBSource = 0;
      LockPubKeyB                           = false;

      PublicKeyC                            = false;
      PublicKeyCSource = 0;
      LockPubKeyC                           = false;

      ProvisionConfigKeys                   = false;
    }

    /// <summary>
    /// Returns the object to a pre-device state without reallocating: arrays are zeroed in place
    /// and lists emptied, so lengths stay as Init set them. Init must have run first, or the clears
    /// meet null references and throw.
    /// </summary>
    public void Reset()
    {
      // When Script9Initialized is true this block is skipped. Product properties, OEM signing
      // keys, ECC public keys A to C, the transport key, the state strings and these Features
      // switches then survive the reset.
      if (!Script9Initialized)
      {
        Array.Clear(ObsariaA71ChProductProperties, 0, ObsariaA71ChProductProperties.Length);
        Array.Clear(ObsariaA71ChOemPublicSigningKey, 0, ObsariaA71ChOemPublicSigningKey.Length);
        Array.Clear(ObsariaA71ChOemPubSigningKeyK2C1, 0, ObsariaA71ChOemPubSigningKeyK2C1.Length);
        Array.Clear(ObsariaA71ChOemPubSigningKeyK2C2, 0, ObsariaA71ChOemPubSigningKeyK2C2.Length);
        Array.Clear(ObsariaA71ChOemPubSigningKeyK2C3, 0, ObsariaA71ChOemPubSigningKeyK2C3.Length);
        Array.Clear(ObsariaA71ChOemPubSigningKeyK3C1, 0, ObsariaA71ChOemPubSigningKeyK3C1.Length);
        Array.Clear(ObsariaA71ChOemPubSigningKeyK3C2, 0, ObsariaA71ChOemPubSigningKeyK3C2.Length);
        Array.Clear(ObsariaA71ChOemPubSigningKeyK3C3, 0, ObsariaA71ChOemPubSigningKeyK3C3.Length);
        Array.Clear(ObsariaA71ChOemPubSigningKeyK4C1, 0, ObsariaA71ChOemPubSigningKeyK4C1.Length);
        Array.Clear(ObsariaA71ChOemPubSigningKeyK4C2, 0, ObsariaA71ChOemPubSigningKeyK4C2.Length);
        Array.Clear(ObsariaA71ChOemPubSigningKeyK4C3, 0, ObsariaA71ChOemPubSigningKeyK4C3.Length);
        Array.Clear(ObsariaA71ChEccPublicKeyA, 0, ObsariaA71ChEccPublicKeyA.Length);
        Array.Clear(ObsariaA71ChEccPublicKeyB, 0, ObsariaA71ChEccPublicKeyB.Length);
        Array.Clear(ObsariaA71ChEccPublicKeyC, 0, ObsariaA71ChEccPublicKeyC.Length);
        Array.Clear(ObsariaA71ChNumOfSharedSecretsForEntity1, 0, ObsariaA71ChNumOfSharedSecretsForEntity1.Length);
        Array.Clear(ObsariaA71ChNumOfSharedSecretsForEntity2, 0, ObsariaA71ChNumOfSharedSecretsForEntity2.Length);
        Array.Clear(ObsariaA71ChTransportKey, 0, ObsariaA71ChTransportKey.Length);
        ObsariaA71ChSourceOfDeviceIdentity = "Generated by Sentrix HSM and then Injected into Module";
        ObsariaA71ChModuleLockAndScpState = "Module Lock without SCP Keys";
        ObsariaA71ChLookupTableLockState = "Provisioned and Unlocked";
        ObsariaA71ChSourceOfDeviceCertificateId = "Serial Number File";
        ObsariaA71ChTlsAndSharedSecrets = "Not Provisioned";
        Features.GenKeyPairByModule = false;
        Features.EccKeyPair2Source = A71chEccKeyPairSource.KEYPAIR_UNUSED;
        Features.EccKeyPair3Source = A71chEccKeyPairSource.KEYPAIR_UNUSED;
        Features.EccKeyPair4Source = A71chEccKeyPairSource.KEYPAIR_UNUSED;
        Features.LockModule = false;
        Features.ProvisionScpKeys = true;
        Features.ActivateScp = true;
        Features.Tls = true;
        Features.RndSymKeys = false;
        Features.CertificateId = false;
        Features.LogAndReadDevice = false;
      }

      #region Raw A71 CH Input Parameters
      // Unconditional from here on. DeviceCertData keeps its CertSize length and is zeroed, while
      // the factory data and lookup table references drop to null.
      Array.Clear(DeviceCertData, 0, DeviceCertData.Length);
      ObsariaFactoryGwCertData = null;
      ObsariaFactoryDevCertData = null;
      ObsariaFactoryDevPublicKey = null;
      InitialLookupTable = null;
      CertOffset = 0;
      GwCertSize = 0;
      GwCertOffset = 0;
      initialLookupTableNumEntries = 0;
      initialCertNumEntries = 0;
      initialDataNumEntries = 0;
      // Lists are emptied, not replaced, so other holders of the same instances see them empty
      // too.
      gpStorageChunksOffsetAndLength.Clear();
      Array.Clear(ObsariaA71ChCredentialInfo, 0, ObsariaA71ChCredentialInfo.Length);
      Array.Clear(ObsariaA71ChAppletInfo, 0, ObsariaA71ChAppletInfo.Length);
      Array.Clear(ObsariaA71ChUniqueId, 0, ObsariaA71ChUniqueId.Length);
      Array.Clear(ObsariaA71ChMacChainingValue, 0, ObsariaA71ChMacChainingValue.Length);
      ReliabilityTest = 0x01;
      MemoryRangeEntries.Clear();
      CertificatesEntries.Clear();
      VerCertCnt = 0;
      // The fixed count 16 matches the 16-byte allocations in Init. If a key size changes there,
      // these counts must change too: a count past an array's length makes Array.Clear throw, and
      // a shorter one leaves bytes uncleared.
      Array.Clear(ObsariaA71ChSharedSecretKey1, 0, 16);
      Array.Clear(ObsariaA71ChSharedSecretKey2, 0, 16);
      Array.Clear(ObsariaA71ChSharedSecretKey3, 0, 16);
      Array.Clear(ObsariaA71ChSharedSecretKey4, 0, 16);
      Array.Clear(ObsariaA71ChSharedSecretKey5, 0, 16);
      Array.Clear(ObsariaA71ChSharedSecretKey6, 0, 16);
      Array.Clear(ObsariaA71ChSharedSecretKey7, 0, 16);
      Array.Clear(ObsariaA71ChSharedSecretKey8, 0, 16);
      Array.Clear(ObsariaA71ChSecureChannelKey1, 0, 16);
      Array.Clear(ObsariaA71ChSecureChannelKey2, 0, 16);
      Array.Clear(ObsariaA71ChSecureChannelKey3, 0, 16);
      Array.Clear(ObsariaA71ChSecureKeyUpdateKey1, 0, 16);
      Array.Clear(ObsariaA71ChSecureKeyUpdateKey2, 0, 16);
      Array.Clear(ObsariaA71ChSecureKeyUpdateKey3, 0, 16);
      // Uses the same 64 and 32 counts as the Init allocations; every slot exists once Init has
      // run.
      foreach (A71chKeyPairIndexP2 a71ChKeyPair in (A71chKeyPairIndexP2[])Enum.GetValues(typeof(A71chKeyPairIndexP2)))
      {
        Array.Clear(ObsariaA71ChDevicePublicKey[(int)a71ChKeyPair], 0, 64);
        Array.Clear(ObsariaA71ChDevicePrivateKey[(int)a71ChKeyPair], 0, 32);
      }
      #endregion

      #region OBSARIA A7 Syrera .json input file parameters

      // Restores the same .json defaults as Init, LkpTblLen values to 1 and every flag to false,
      // whatever Script9Initialized holds.
      LkpTblLenK1C1 = 1;
      LkpTblLenK2C1 = 1;
      LkpTblLenK3C1 = 1;
      LkpTblLenK4C1 = 1;

      LockKeyPair1Cert1 = false;
      IntermediateCaCert = null;

      ProvisionKeyPair2 = false;
      LockKeyPair2 = false;
      KeyPair2Cert1Status = false;
      KeyPair2Cert1UniqueId = false;
      LockKeyPair2Cert1 = false;

      ProvisionKeyPair3 = false;
      LockKeyPair3 = false;
      KeyPair3Cert1Status = false;
      KeyPair3Cert1UniqueId = false;
      LockKeyPair3Cert1 = false;

      ProvisionKeyPair4 = false;
      LockKeyPair4 = false;
      KeyPair4Cert1Status = false;
      KeyPair4Cert1UniqueId = false;
      LockKeyPair4Cert1 = false;

      PublicKeyA = false;
      PublicKeyASource = 0;
      LockPubKeyA = false;

      PublicKeyB = false;
      PublicKeyBSource = 0;
      LockPubKeyB = false;

      PublicKeyC = false;
      PublicKeyCSource = 0;
      LockPubKeyC = false;

      ProvisionConfigKeys = false;

      #endregion
    }
  }
}
