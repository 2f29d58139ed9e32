/*
 * Builds and checks the byte images the device works with: a 32-byte GP storage lookup table,
 * applet information bytes, and a credential status map with one byte per credential and per
 * storage chunk. Most checks split a status byte into nibbles and compare each with enum values:
 * the low nibble holds the lock state and the high nibble the initialization state. GP storage
 * requests are rounded out to whole 32-byte chunks by AlignGpDataOffsetAndLength. The chunk checks
 * then read the map entries starting at the first chunk entry. InitializeExpectedCredentialInfoMap
 * uses the same alignment to produce the map the device is expected to report after a job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataIO.Logger;

namespace AlgoObsariaA7
{
    [Serializable]
    public class ObsariaA71CHHelper
    {
        /// <summary>
        /// Shared by all instances; in this class only IsCredentialInitializedAndLocked writes to
        /// it.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Produces a 32-byte table with every byte set to 0xFF, which marks unused positions: five
        /// 6-byte entries plus two header bytes. SetGpStorageLookupTable starts from this table.
        /// </summary>
        public void InitializeGpStorageLookupTable(out byte[] lookupTable)
        {   // Specific for A71CH
            const byte MAX_LOOKUP_TABLE_ENTRIES = 5;

            lookupTable = new byte[(MAX_LOOKUP_TABLE_ENTRIES * 6) + 2];
            for (byte i = 0; i < ((MAX_LOOKUP_TABLE_ENTRIES * 6) + 2); i++)
            {
                lookupTable[i] = 0xFF;
            }
        }

        /// <summary>
        /// Fills the lookup table from the end backwards. Byte 31 holds the entry count, byte 30 is
        /// zero, and each list entry takes the next six bytes below, so the first entry occupies
        /// bytes 24 to 29 and a fifth entry bytes 0 to 5. Read from low to high index, an entry is
        /// type, per-type index, length high, length low, offset high, offset low. Returns
        /// ERROR_ARRAY_SIZE for more than five entries and ERROR_INVALID_PARAMETER at the first
        /// entry that is neither CERTIFICATE nor LOGICAL_DATA.
        /// </summary>
        public A71chApduErrorCode SetGpStorageLookupTable(out byte[] lookupTable, List<ObsariaA71Data.ObsariaA71chLookupTableEntry> gpStorageLookupTable)
        {   // Specific for A71CH
            A71chApduErrorCode errorCode = A71chApduErrorCode.ERROR_OK;
            byte LOOKUP_TABLE_LENGTH = (byte)((5 * 6) + 2);

            // offset stays at 32 throughout; entryOffset moves each following entry 6 bytes
            // further down.
            byte offset = LOOKUP_TABLE_LENGTH;
            byte entryOffset = 3;
            byte certCount = 0;
            byte valCount = 0;

            // The table is reset before any check, so a rejected list still leaves a full 32-byte
            // 0xFF table in the out parameter.
            InitializeGpStorageLookupTable(out lookupTable);

            if (gpStorageLookupTable.Count > 5)
            {
                errorCode = A71chApduErrorCode.ERROR_ARRAY_SIZE;
                return errorCode;
            }

            // With an empty list the header bytes stay 0xFF, so an empty table is all 0xFF rather
            // than showing a count of zero.
            if (gpStorageLookupTable.Count != 0)
            {
                lookupTable[offset - 1] = Convert.ToByte(gpStorageLookupTable.Count);
                lookupTable[offset - 2] = 0;
            }

            for (byte i = 0; i < gpStorageLookupTable.Count; i++)
            {
                if (gpStorageLookupTable[i].Type == A71chObjectType.CERTIFICATE)
                {
                    // Example: a first certificate at offset 0x0010 with length 0x0280 writes 0x10
                    // to byte 29, 0x00 to byte 28, 0x80 to byte 27, 0x02 to byte 26, 0 (certCount)
                    // to byte 25 and the type byte to byte 24.
                    lookupTable[offset - entryOffset] = (byte)(gpStorageLookupTable[i].Offset & 0x0ff);
                    lookupTable[offset - (entryOffset + 1)] = (byte)(gpStorageLookupTable[i].Offset >> 8);
                    lookupTable[offset - (entryOffset + 2)] = (byte)(gpStorageLookupTable[i].Length);
                    lookupTable[offset - (entryOffset + 3)] = (byte)(gpStorageLookupTable[i].Length >> 8);
                    // The index byte comes from a running count per type, not from the entry's own
                    // Index field, so certificates and logical data objects are each numbered 0,
                    // 1, 2 in list order.
                    lookupTable[offset - (entryOffset + 4)] = certCount;
                    lookupTable[offset - (entryOffset + 5)] = Convert.ToByte(gpStorageLookupTable[i].Type);
                    certCount++;
                }
                else if (gpStorageLookupTable[i].Type == A71chObjectType.LOGICAL_DATA)
                {
                    lookupTable[offset - entryOffset] = (byte)(gpStorageLookupTable[i].Offset & 0x0ff);
                    lookupTable[offset - (entryOffset + 1)] = (byte)(gpStorageLookupTable[i].Offset >> 8);
                    lookupTable[offset - (entryOffset + 2)] = (byte)(gpStorageLookupTable[i].Length);
                    lookupTable[offset - (entryOffset + 3)] = (byte)(gpStorageLookupTable[i].Length >> 8);
                    lookupTable[offset - (entryOffset + 4)] = valCount;
                    lookupTable[offset - (entryOffset + 5)] = Convert.ToByte(gpStorageLookupTable[i].Type);
                    valCount++;
                }
                else
                {
                    // Entries already written stay in the table and later positions keep 0xFF.
                    errorCode = A71chApduErrorCode.ERROR_INVALID_PARAMETER;
                    break;
                }
                entryOffset += 6;
            }
            return errorCode;
        }

        /// <summary>
        /// Returns false as soon as the lengths differ or at the first differing byte; true only
        /// when every byte matches.
        /// </summary>
        public Boolean CompareArrays(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
            {
                return false;
            }
            for (ushort i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Only the low nibble, the lock state, is compared; the high nibble is ignored.
        /// </summary>
        public bool IsKeyPairLocked(byte statusKeyPairIndex, int dutId)
        {
            bool isKeyPairLocked = false;

            if ((statusKeyPairIndex & 0x0F) == Convert.ToByte(A71chCredentialState.CREDENTIAL_LOCKED))
            {
                isKeyPairLocked = true;
            }
            return isKeyPairLocked;
        }

        /// <summary>
        /// Returns true if the first byte is anything other than NOT_REQUIRED. It also returns true
        /// if any following entry has a locked low nibble, scanning up to the number of names in
        /// A71chCredentialStatusMap. The array must be at least that long, otherwise indexing
        /// throws.
        /// </summary>
        public bool IsCredentialInfoLocked(byte[] credentialInfo, int dutId)
        {
            bool isCredentialInfoLocked = false;
            int numberOfItemsInCredentialInfoMap = Enum.GetNames(typeof(A71chCredentialStatusMap)).Length;

            // Check scp channel keys status
            if (credentialInfo[0] != Convert.ToByte(A71chScpChannelState.NOT_REQUIRED))
            {
                isCredentialInfoLocked = true;
                return isCredentialInfoLocked;
            }

            // Starts at 1 because entry 0 holds the SCP channel state rather than a lock byte; the
            // scan also covers the GP storage chunk entries at the end of the map.
            for (int i = 1; i < numberOfItemsInCredentialInfoMap; i++)
            {
                if ((credentialInfo[i] & 0x0F) == Convert.ToByte(A71chCredentialState.CREDENTIAL_LOCKED))
                {
                    isCredentialInfoLocked = true;
                    break;
                }
            }
            return isCredentialInfoLocked;
        }

        /// <summary>
        /// Requires an unlocked low nibble. GP storage chunks then pass only with the ABSENT high
        /// nibble, and every other security object only with INITIALIZED. Because status &amp; 0xF0
        /// always has a zero low nibble, the high-nibble enum values can only match if their own
        /// low nibble is zero.
        /// </summary>
        public bool IsCredentialInitializedAndUnlocked(byte status, byte securityObject)
        {
            if (securityObject == Convert.ToByte(ObsariaA71chSecurityObject.GP_STORAGE))
            {
                if (((status & 0x0F) == Convert.ToByte(A71chCredentialState.CREDENTIAL_UNLOCKED)) &&
                    ((status & 0xF0) == Convert.ToByte(A71chCredentialState.CREDENTIAL_ABSENT)))
                {
                    return true;
                }
            }
            else if (((status & 0x0F) == Convert.ToByte(A71chCredentialState.CREDENTIAL_UNLOCKED)) &&
                ((status & 0xF0) == Convert.ToByte(A71chCredentialState.CREDENTIAL_INITIALIZED)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Locked counterpart of IsCredentialInitializedAndUnlocked, with the same GP storage
        /// split. Both nibbles are logged at error level on every call, whatever the result.
        /// </summary>
        public bool IsCredentialInitializedAndLocked(byte status, int dutId, byte securityObject)
        {
            bool retValue = false;

            byte lockStatus = Convert.ToByte(status & 0x0F);
            byte initializationStatus = Convert.ToByte(status & 0xF0);
            if (securityObject == Convert.ToByte(ObsariaA71chSecurityObject.GP_STORAGE))
            {
                if (lockStatus == Convert.ToByte(A71chCredentialState.CREDENTIAL_LOCKED) && (initializationStatus == Convert.ToByte(A71chCredentialState.CREDENTIAL_ABSENT)))
                {
                    retValue = true;
                }
            }
            else if (lockStatus == Convert.ToByte(A71chCredentialState.CREDENTIAL_LOCKED) && (initializationStatus == Convert.ToByte(A71chCredentialState.CREDENTIAL_INITIALIZED)))
            {
                retValue = true;
            }
            // Casting a nibble that matches no enum member makes ToString print its number instead
            // of a name.
            Logger.Error(" DUT:{0} - Security Object Lock Status: {1} ", dutId, ((A71chCredentialState)lockStatus).ToString());
            Logger.Error(" DUT:{0} - Security Object Initialization Status: {1} ", dutId, ((A71chCredentialState)initializationStatus).ToString());

            return retValue;
        }

        /// <summary>
        /// Same low-nibble test as IsKeyPairLocked.
        /// </summary>
        public bool IsPublicKeyLocked(byte statusPublicKeyIndex, int dutId)
        {
            bool IsPublicKeyLocked = false;

            if ((statusPublicKeyIndex & 0x0F) == Convert.ToByte(A71chCredentialState.CREDENTIAL_LOCKED))
            {
                IsPublicKeyLocked = true;
            }
            return IsPublicKeyLocked;
        }

        /// <summary>
        /// Reports whether any chunk touched by the request is locked and stores the map index of
        /// the first locked chunk in credentialMapElement. That value stays 0 when no locked chunk
        /// is found or the request is rejected. Requests whose aligned offset is above 4064, or
        /// whose chunks would run past the end of credentialMap, count as locked. A request
        /// covering zero chunks returns false.
        /// </summary>
        public Boolean IsGpDataLocked(ushort offset, ushort length, byte[] credentialMap, out int credentialMapElement)
        {
            byte lengthInMultipleOf32 = 0;
            byte offsetInMultipleOf32 = 0;
            ushort alignedOffset = 0;
            ushort alignedLength = 0;
            // Index of the first GP chunk entry: the number of map entries minus one entry per
            // chunk (GP_STORAGE_SIZE / GP_CHUNK_SIZE), since the chunk entries sit at the end of
            // the map.
            int statusCodesInfoSize = Enum.GetNames(typeof(A71chCredentialStatusMap)).Length - (Convert.ToUInt16(A71chGeneralStorage.GP_STORAGE_SIZE) / Convert.ToUInt16(A71chGeneralStorage.GP_CHUNK_SIZE));
            credentialMapElement = 0;

            AlignGpDataOffsetAndLength(offset, length, ref alignedOffset, ref alignedLength);
            // Dividing the aligned length and offset by the chunk size gives the chunk count and
            // the first chunk number. Convert.ToByte throws OverflowException if either result
            // exceeds 255.
            lengthInMultipleOf32 = Convert.ToByte(alignedLength / Convert.ToUInt16(A71chGeneralStorage.GP_CHUNK_SIZE));
            offsetInMultipleOf32 = Convert.ToByte(alignedOffset / Convert.ToUInt16(A71chGeneralStorage.GP_CHUNK_SIZE));

            if (alignedOffset > 4064)
            {
                return true;
            }

            // Checked before the loop, so a range past the end of the map is reported as locked
            // instead of throwing.
            if ((statusCodesInfoSize + offsetInMultipleOf32 + lengthInMultipleOf32) > credentialMap.Length)
            {
                return true;
            }
            for (int i = statusCodesInfoSize + offsetInMultipleOf32; i < (statusCodesInfoSize + offsetInMultipleOf32 + lengthInMultipleOf32); i++)
            {
                if ((credentialMap[i] & 0x0F) == Convert.ToByte(A71chCredentialState.CREDENTIAL_LOCKED))
                {
                    credentialMapElement = i;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike the overload with the out parameter, this returns true only when every touched
        /// chunk is locked, and false at the first chunk that is not. Out-of-range requests still
        /// count as locked. A request covering zero chunks returns true, because the loop finds
        /// nothing unlocked.
        /// </summary>
        public Boolean IsGpDataLocked(ushort offset, ushort length, byte[] credentialMap)
        {
            byte lengthInMultipleOf32 = 0;
            byte offsetInMultipleOf32 = 0;
            ushort alignedOffset = 0;
            ushort alignedLength = 0;
            int statusCodesInfoSize = Enum.GetNames(typeof(A71chCredentialStatusMap)).Length - (Convert.ToUInt16(A71chGeneralStorage.GP_STORAGE_SIZE) / Convert.ToUInt16(A71chGeneralStorage.GP_CHUNK_SIZE));

            AlignGpDataOffsetAndLength(offset, length, ref alignedOffset, ref alignedLength);
            lengthInMultipleOf32 = Convert.ToByte(alignedLength / Convert.ToUInt16(A71chGeneralStorage.GP_CHUNK_SIZE));
            offsetInMultipleOf32 = Convert.ToByte(alignedOffset / Convert.ToUInt16(A71chGeneralStorage.GP_CHUNK_SIZE));

            if (alignedOffset > 4064)
            {
                return true;
            }

            if ((statusCodesInfoSize + offsetInMultipleOf32 + lengthInMultipleOf32) > credentialMap.Length)
            {
                return true;
            }

            for (int i = statusCodesInfoSize + offsetInMultipleOf32; i < (statusCodesInfoSize + offsetInMultipleOf32 + lengthInMultipleOf32); i++)
            {
                if ((credentialMap[i] & 0x0F) != Convert.ToByte(A71chCredentialState.CREDENTIAL_LOCKED))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Here the chunk count includes the part of the first chunk before the offset, so every
        /// chunk touched is checked. Example: offset 16, length 32 checks chunks 0 and 1.
        /// There is no bounds check, so an index out of range throws.
        /// </summary>
        public Boolean IsGpDataInitializedAndUnlocked(ushort offset, ushort length, byte[] credentialMap)
        {
            byte lengthInMultipleOf32 = 0;
            byte offsetInMultipleOf32 = 0;
            int statusCodesInfoSize = Enum.GetNames(typeof(A71chCredentialStatusMap)).Length - (Convert.ToUInt16(A71chGeneralStorage.GP_STORAGE_SIZE) / Convert.ToUInt16(A71chGeneralStorage.GP_CHUNK_SIZE));

            // Same chunk count as AlignGpDataOffsetAndLength: offset 40 and length 30 give
            // ceil((30 + 8) / 32) = 2.
            lengthInMultipleOf32 = Convert.ToByte(Math.Ceiling((length + (offset % 32)) / 32.0));
            offsetInMultipleOf32 = Convert.ToByte(offset / Convert.ToUInt16(A71chGeneralStorage.GP_CHUNK_SIZE));

            for (int i = statusCodesInfoSize + offsetInMultipleOf32; i < (statusCodesInfoSize + offsetInMultipleOf32 + lengthInMultipleOf32); i++)
            {
                // Passing GP_STORAGE makes each chunk pass only when it is unlocked with the
                // ABSENT initialization nibble.
                if (!IsCredentialInitializedAndUnlocked(credentialMap[i], Convert.ToByte(ObsariaA71chSecurityObject.GP_STORAGE)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Rounds offset down to a 32-byte boundary and grows length so the aligned span covers
        /// every byte from offset to offset + length. Example: offset 40 and length 30 give
        /// alignedOffset 32 and lengthFromChunkStart 38, so two chunks and alignedLength 64. An
        /// aligned offset with length 0 gives alignedLength 0, while an unaligned offset with
        /// length 0 still gives one chunk.
        /// </summary>
        public void AlignGpDataOffsetAndLength(ushort offset, ushort length, ref ushort alignedOffset, ref ushort alignedLength)
        {
            ushort chunkSize = 32;
            if (offset % chunkSize != 0)
            {
                alignedOffset = Convert.ToUInt16(offset - (offset % chunkSize));
            }
            else
            {
                alignedOffset = offset;
            }
            int lengthFromChunkStart = length + (offset % chunkSize);
            int chunkCount = lengthFromChunkStart / chunkSize;
            // A partly used last chunk counts as a whole chunk.
            if (lengthFromChunkStart % chunkSize != 0)
            {
                chunkCount++;
            }
            alignedLength = (ushort)(chunkCount * chunkSize);
        }

        /// <summary>
        /// True only when offset and length are both multiples of GP_CHUNK_SIZE, offset is at most
        /// 4064, and offset + length stays within GP_STORAGE_SIZE; a zero length passes. The
        /// subtraction is done in int, so it cannot wrap, and the offset test runs before it
        /// anyway.
        /// </summary>
        public bool IsGpDataOffsetAndLengthAligned(ushort offset, ushort length)
        {
            bool isDataOffsetAndLengthAligned = false;

            if (offset % Convert.ToUInt16(A71chGeneralStorage.GP_CHUNK_SIZE) == 0 &&
                length % Convert.ToUInt16(A71chGeneralStorage.GP_CHUNK_SIZE) == 0 &&
                offset <= 4064 &&
                length <= Convert.ToUInt16(A71chGeneralStorage.GP_STORAGE_SIZE) - offset)
            {
                isDataOffsetAndLengthAligned = true;
            }

            return isDataOffsetAndLengthAligned;
        }

        /// <summary>
        /// Like the other state checks below, only the low nibble of the state byte is compared.
        /// </summary>
        public bool IsModuleLocked(byte moduleLockState)
        {
            if ((moduleLockState & 0x0F) == Convert.ToByte(A70TransportLockStateP2.MODULE_LOCKED))
            {
                return true;
            }
            return false;
        }

        public bool IsInjectionOfPlainCredentialLocked(byte injectionLockState)
        {
            if ((injectionLockState & 0x0F) == Convert.ToByte(A71chInjectionLockState.INJECTION_LOCKED))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The SCP channel state sits in the high nibble, matching how InitializeAppletInfo packs
        /// the SCP and injection byte; both KEYS_SET and MANDATORY count as set.
        /// </summary>
        public bool IsScpChannelKeysSet(byte scpChannelKeysSet)
        {
            byte scpKeysSet = Convert.ToByte((scpChannelKeysSet & 0xF0) >> 4);
            if (scpKeysSet == Convert.ToByte(A71chScpChannelState.KEYS_SET) || scpKeysSet == Convert.ToByte(A71chScpChannelState.MANDATORY)) { return true; }
            return false;
        }

        /// <summary>
        /// Exact equality with GP_STORAGE_SIZE; any other size returns false.
        /// </summary>
        public bool IsGpStorageRomSize(ushort gpStorageSize)
        {
            if (gpStorageSize == Convert.ToUInt16(A71chGeneralStorage.GP_STORAGE_SIZE))
            {
                return true;
            }
            return false;
        }

        public bool IsDebugModeOn(byte debugModeState)
        {
            if ((debugModeState & 0x0F) == Convert.ToByte(A71chDebugMode.ON))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the default applet info image, one byte per name in A71chAppletInfoIndex: debug
        /// mode off, module lock allowed, injection unlocked with SCP not required. The GP storage
        /// size is stored big-endian, with the high byte in GP_STORAGE_SIZE_1 and the low byte in
        /// GP_STORAGE_SIZE_2.
        /// </summary>
        public void InitializeAppletInfo(out byte[] appletInfo)
        {
            appletInfo = new byte[Enum.GetNames(typeof(A71chAppletInfoIndex)).Length];
            appletInfo[0] = 0x00; //RFU
            appletInfo[(int)A71chAppletInfoIndex.SELECT_RESPONSE_2] = Convert.ToByte(A71chDebugMode.OFF);
            appletInfo[(int)A71chAppletInfoIndex.MODULE_LOCK_STATE] = Convert.ToByte(A70TransportLockStateP2.MODULE_ALLOW_LOCK);
            byte injectionStatus = Convert.ToByte((A71chInjectionLockState.INJECTION_UNLOCKED));
            byte scpStatus = Convert.ToByte(A71chScpChannelState.NOT_REQUIRED);
            // Moves the SCP state into the high nibble; Convert.ToByte throws if the state value
            // is 16 or more.
            scpStatus = Convert.ToByte(scpStatus << 4);
            // Low nibble holds the injection state and high nibble the SCP state, the layout
            // IsScpChannelKeysSet reads.
            appletInfo[(int)A71chAppletInfoIndex.SCP_AND_INJECTION] = Convert.ToByte(injectionStatus | scpStatus);
            appletInfo[(int)A71chAppletInfoIndex.GP_STORAGE_SIZE_1] = Convert.ToByte((Convert.ToUInt16(A71chGeneralStorage.GP_STORAGE_SIZE) & 0xFF00) >> 8);
            appletInfo[(int)A71chAppletInfoIndex.GP_STORAGE_SIZE_2] = Convert.ToByte(Convert.ToUInt16(A71chGeneralStorage.GP_STORAGE_SIZE) & 0xFF);
        }

        /// <summary>
        /// Starts every map entry, including entry 0 and the chunk entries, as unlocked and absent
        /// by OR-ing the two state values into one byte.
        /// </summary>
        public void InitializeCredentialInfoMap(out byte[] credentialInfoMap)
        {
            ushort mapEntries = Convert.ToUInt16(Enum.GetNames(typeof(A71chCredentialStatusMap)).Length);
            credentialInfoMap = new byte[mapEntries];
            for (ushort i = 0; i < mapEntries; i++)
            {
                credentialInfoMap[i] = Convert.ToByte(A71chCredentialState.CREDENTIAL_UNLOCKED | A71chCredentialState.CREDENTIAL_ABSENT);
            }
        }

        /// <summary>
        /// Builds the credential map the device should report once the given job has run. Entries 0
        /// to 20 are fixed positions and the chunk entries follow from index 21. Every chunk
        /// touched by a non-empty gpStorageChunksLock record is then set to locked. The array
        /// length comes from A71chCredentialStatusMap, so it must hold at least 21 entries plus one
        /// per chunk, otherwise the writes throw IndexOutOfRangeException.
        /// </summary>
        public void InitializeExpectedCredentialInfoMap(out byte[] expectedCredentialMapInfo, List<ObsariaA71Data.ObsariaA71ChGpStorageChunksOffsetAndLength> gpStorageChunksLock, byte[] script9, int dutId, int jobProcess)
        {
            ushort offset = 0;
            ushort length = 0;
            ushort alignedOffset = 0;
            ushort alignedLength = 0;
            byte chunkNumber = 0;
            int i = 0;
            ushort mapEntries = Convert.ToUInt16(Enum.GetNames(typeof(A71chCredentialStatusMap)).Length);
            expectedCredentialMapInfo = new byte[mapEntries];
            // The PersoFuseLockAndGetUID job expects no credential locked: entries 1 to 18
            // unlocked and absent, and entries 19 and 20 unlocked and initialized.
            if (A7JobProcess.PersoFuseLockAndGetUID == (A7JobProcess)jobProcess)
            {
                expectedCredentialMapInfo[0] = Convert.ToByte(A71chScpChannelState.NOT_REQUIRED);

                for (byte j = 1; j < 19; j++)                                                                                                     // first iteration Index = 1
                {
                    expectedCredentialMapInfo[j] = Convert.ToByte(A71chCredentialState.CREDENTIAL_UNLOCKED | A71chCredentialState.CREDENTIAL_ABSENT);
                }
                expectedCredentialMapInfo[19] = Convert.ToByte(A71chCredentialState.CREDENTIAL_UNLOCKED | A71chCredentialState.CREDENTIAL_INITIALIZED);   // Index =  19
                expectedCredentialMapInfo[20] = Convert.ToByte(A71chCredentialState.CREDENTIAL_UNLOCKED | A71chCredentialState.CREDENTIAL_INITIALIZED);
            }
            else
            {
                expectedCredentialMapInfo[0] = Convert.ToByte(A71chScpChannelState.NOT_REQUIRED);

                // Get expected Key pair 0
                if (script9[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndex.LOCK_ECC_KEYPAIR_0)] == Convert.ToByte(ObsariaA71ChUserChoice.SET_LOCKED))
                {
                    // Key pair 0 is expected initialized, while key pairs 1 to 3 below are
                    // expected absent; only the lock nibble follows the product choice.
                    expectedCredentialMapInfo[1] = Convert.ToByte(A71chCredentialState.CREDENTIAL_LOCKED | A71chCredentialState.CREDENTIAL_INITIALIZED);
                }
                else
                {
                    expectedCredentialMapInfo[1] = Convert.ToByte(A71chCredentialState.CREDENTIAL_UNLOCKED | A71chCredentialState.CREDENTIAL_INITIALIZED);
                }

                // Get expected Key pair 1
                if (script9[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndex.LOCK_ECC_KEYPAIR_1)] == Convert.ToByte(ObsariaA71ChUserChoice.SET_LOCKED))
                {
                    expectedCredentialMapInfo[2] = Convert.ToByte(A71chCredentialState.CREDENTIAL_LOCKED | A71chCredentialState.CREDENTIAL_ABSENT);
                }
                else
                {
                    expectedCredentialMapInfo[2] = Convert.ToByte(A71chCredentialState.CREDENTIAL_UNLOCKED | A71chCredentialState.CREDENTIAL_ABSENT);
                }

                // Get expected Key pair 2
                if (script9[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndex.LOCK_ECC_KEYPAIR_2)] == Convert.ToByte(ObsariaA71ChUserChoice.SET_LOCKED))
                {
                    expectedCredentialMapInfo[3] = Convert.ToByte(A71chCredentialState.CREDENTIAL_LOCKED | A71chCredentialState.CREDENTIAL_ABSENT);
                }
                else
                {
                    expectedCredentialMapInfo[3] = Convert.ToByte(A71chCredentialState.CREDENTIAL_UNLOCKED | A71chCredentialState.CREDENTIAL_ABSENT);
                }

                // Get expected Key pair 3
                if (script9[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndex.LOCK_ECC_KEYPAIR_3)] == Convert.ToByte(ObsariaA71ChUserChoice.SET_LOCKED))
                {
                    expectedCredentialMapInfo[4] = Convert.ToByte(A71chCredentialState.CREDENTIAL_LOCKED | A71chCredentialState.CREDENTIAL_ABSENT);
                }
                else
                {
                    expectedCredentialMapInfo[4] = Convert.ToByte(A71chCredentialState.CREDENTIAL_UNLOCKED | A71chCredentialState.CREDENTIAL_ABSENT);
                }

                // Get expected Public key 0
                if (script9[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndex.LOCK_ECC_PUBLICKEY_0)] == Convert.ToByte(ObsariaA71ChUserChoice.SET_LOCKED))
                {
                    // Public keys 0 to 2 are expected initialized, each locked only if its product
                    // property byte equals SET_LOCKED.
                    expectedCredentialMapInfo[5] = Convert.ToByte(A71chCredentialState.CREDENTIAL_LOCKED | A71chCredentialState.CREDENTIAL_INITIALIZED);
                }
                else
                {
                    expectedCredentialMapInfo[5] = Convert.ToByte(A71chCredentialState.CREDENTIAL_UNLOCKED | A71chCredentialState.CREDENTIAL_INITIALIZED);
                }

                // Get expected Public key 1
                if (script9[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndex.LOCK_ECC_PUBLICKEY_1)] == Convert.ToByte(ObsariaA71ChUserChoice.SET_LOCKED))
                {
                    expectedCredentialMapInfo[6] = Convert.ToByte(A71chCredentialState.CREDENTIAL_LOCKED | A71chCredentialState.CREDENTIAL_INITIALIZED);
                }
                else
                {
                    expectedCredentialMapInfo[6] = Convert.ToByte(A71chCredentialState.CREDENTIAL_UNLOCKED | A71chCredentialState.CREDENTIAL_INITIALIZED);
                }

                // Get expected Public key 2
                if (script9[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndex.LOCK_ECC_PUBLICKEY_2)] == Convert.ToByte(ObsariaA71ChUserChoice.SET_LOCKED))
                {
                    expectedCredentialMapInfo[7] = Convert.ToByte(A71chCredentialState.CREDENTIAL_LOCKED | A71chCredentialState.CREDENTIAL_INITIALIZED);
                }
                else
                {
                    expectedCredentialMapInfo[7] = Convert.ToByte(A71chCredentialState.CREDENTIAL_UNLOCKED | A71chCredentialState.CREDENTIAL_INITIALIZED);
                }

                // Get expected AppletLockStatus
                expectedCredentialMapInfo[8] = Convert.ToByte(A71chCredentialState.CREDENTIAL_UNLOCKED | A71chCredentialState.CREDENTIAL_INITIALIZED);

                // Get expected PersoNAuthSharedSecret
                expectedCredentialMapInfo[9] = Convert.ToByte(A71chCredentialState.CREDENTIAL_UNLOCKED | A71chCredentialState.CREDENTIAL_ABSENT);

                // Get expected AttestationAuthSharedSecret
                expectedCredentialMapInfo[10] = Convert.ToByte(A71chCredentialState.CREDENTIAL_UNLOCKED | A71chCredentialState.CREDENTIAL_ABSENT);

                // Get expected APDUAuthSharedSecret
                expectedCredentialMapInfo[11] = Convert.ToByte(A71chCredentialState.CREDENTIAL_UNLOCKED | A71chCredentialState.CREDENTIAL_ABSENT);

                // Get expected TransportAuthSharedSecret
                expectedCredentialMapInfo[12] = Convert.ToByte(A71chCredentialState.CREDENTIAL_UNLOCKED | A71chCredentialState.CREDENTIAL_ABSENT);

                // Get expected ConfigAuthSharedSecret
                expectedCredentialMapInfo[13] = Convert.ToByte(A71chCredentialState.CREDENTIAL_UNLOCKED | A71chCredentialState.CREDENTIAL_ABSENT);

                // Get expected Platform SCP03 Keyset
                expectedCredentialMapInfo[14] = Convert.ToByte(A71chCredentialState.CREDENTIAL_UNLOCKED | A71chCredentialState.CREDENTIAL_ABSENT);

                // Get expected Applet SCP03Keyset
                expectedCredentialMapInfo[15] = Convert.ToByte(A71chCredentialState.CREDENTIAL_UNLOCKED | A71chCredentialState.CREDENTIAL_ABSENT);

                // Get platform Muiltiplex keyset
                expectedCredentialMapInfo[16] = Convert.ToByte(A71chCredentialState.CREDENTIAL_UNLOCKED | A71chCredentialState.CREDENTIAL_ABSENT);

                // Get expected Internal Injection Keyset
                expectedCredentialMapInfo[17] = Convert.ToByte(A71chCredentialState.CREDENTIAL_UNLOCKED | A71chCredentialState.CREDENTIAL_ABSENT);

                //Get expected AppletConfig Keyset
                expectedCredentialMapInfo[18] = Convert.ToByte(A71chCredentialState.CREDENTIAL_UNLOCKED | A71chCredentialState.CREDENTIAL_ABSENT);

                // Entries 19 and 20 are expected unlocked and initialized in both job branches.
                expectedCredentialMapInfo[19] = Convert.ToByte(A71chCredentialState.CREDENTIAL_UNLOCKED | A71chCredentialState.CREDENTIAL_INITIALIZED);
                expectedCredentialMapInfo[20] = Convert.ToByte(A71chCredentialState.CREDENTIAL_UNLOCKED | A71chCredentialState.CREDENTIAL_INITIALIZED);

            }
            // Every chunk entry starts unlocked and absent from index 21. IsGpDataLocked and
            // IsGpDataInitializedAndUnlocked find chunk entries at the map length minus the chunk
            // count. That lands on index 21 only if A71chCredentialStatusMap has 21 names plus one
            // per chunk.
            for (ushort k = 0; k < (Convert.ToUInt16(A71chGeneralStorage.GP_STORAGE_SIZE) / Convert.ToInt16(A71chGeneralStorage.GP_CHUNK_SIZE)); k++)
            {
                expectedCredentialMapInfo[21 + k] = Convert.ToByte(A71chCredentialState.CREDENTIAL_UNLOCKED | A71chCredentialState.CREDENTIAL_ABSENT);
            }

            // Fill expected GP storage chunks lock and presence map
            while (i < gpStorageChunksLock.Count)
            {
                chunkNumber = 0;
                offset = gpStorageChunksLock[i].offset;
                length = gpStorageChunksLock[i].length;
                i++;
                // Zero-length records lock nothing; i is advanced before the continue, so the loop
                // still moves on.
                if (0 == length) continue;

                AlignGpDataOffsetAndLength(offset, length, ref alignedOffset, ref alignedLength);
                for (ushort j = 0; j < Convert.ToUInt16(A71chGeneralStorage.GP_STORAGE_SIZE) / Convert.ToInt16(A71chGeneralStorage.GP_CHUNK_SIZE); j++)
                {
                    // The first chunk is found by comparing j * 32 with the aligned offset;
                    // chunkNumber then counts the chunks still to mark. Example with 32-byte
                    // chunks: offset 40 and length 30 align to 32 and 64. So j = 1 is marked and
                    // leaves chunkNumber at 1, and j = 2 is marked and brings it to 0.
                    if (j * 32 == alignedOffset)
                    {
                        // Locked chunks keep the ABSENT initialization nibble, which is what
                        // IsCredentialInitializedAndLocked expects for GP storage.
                        expectedCredentialMapInfo[21 + j] = Convert.ToByte(A71chCredentialState.CREDENTIAL_LOCKED | A71chCredentialState.CREDENTIAL_ABSENT);
                        chunkNumber = Convert.ToByte(alignedLength / Convert.ToByte(A71chGeneralStorage.GP_CHUNK_SIZE));
                        // update chunk dimension progressively
                        chunkNumber--;
                    }
                    else if (chunkNumber != 0)
                    {
                        chunkNumber--;
                        expectedCredentialMapInfo[21 + j] = Convert.ToByte(A71chCredentialState.CREDENTIAL_LOCKED | A71chCredentialState.CREDENTIAL_ABSENT);
                    }
                }
            }
        }
    }
}
