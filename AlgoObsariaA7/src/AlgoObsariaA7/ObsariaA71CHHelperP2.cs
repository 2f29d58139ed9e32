using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using DataIO.Logger;
using System.Security.Cryptography;

namespace AlgoObsariaA7
{
/// <summary>
    /// Note: ObsariaA71CHHelperP2 Class represents a Helper Class to retrieve data 
    /// from the OBSARIA Module. 
    /// </summary>
    /// 
    [Serializable()]
    public class ObsariaA71CHHelperP2
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// Function to return the Maximum number for Memory ranges.
        /// </summary>
        /// <param name="jobProcess">DUT process in progress</param>
        /// <param name="keypairCertNo">Number of keypair certificates</param>
        /// <returns>Maximum number for Memory ranges</returns>
        public int GetMaxNumberOfMemoryRanges(int jobProcess, int keypairCertNo)
        {
            // 254 is the base limit. K1 (jobProcess 2) takes away one slot for the device cert and
            // one per keypair certificate, so the total table count still fits in one byte.
            int maxNumberOfMemoryRanges = 254;

            //  For K1 
            if (jobProcess == 2)
            {
                // Minus one for the device cert.  
                maxNumberOfMemoryRanges -= 1;
                // Minus for the keypair cerficates if available.
                maxNumberOfMemoryRanges -= keypairCertNo;
            }

            return maxNumberOfMemoryRanges;
        }

        /// <summary>
        /// Function to return the Maximum number for Memory ranges.
        /// </summary>
        /// <param name="jobProcess">DUT process in progress</param>
        /// <param name="keypairCertNo">Number of keypair certificates</param>
        /// <returns>Maximum number for Memory ranges</returns>
        public int GetMaxNumberOfMemoryRanges(int jobProcess, int keypairCertNo, bool isK0AndDevCertProv, int initialLkpTblEntriesNo)
        {
            int maxNumberOfMemoryRanges = 254;

            //  For K1 
            if (jobProcess == 2)
            {
                // If only padded dev cert is being provisioned.
                if (isK0AndDevCertProv)
                {
                    // With a padded dev cert, the initial lookup table entries replace the single
                    // dev cert slot in the count. For example, 254 - 3 initial - 2 keypair certs =
                    // 249.
                    maxNumberOfMemoryRanges = maxNumberOfMemoryRanges
                        - initialLkpTblEntriesNo
                        - keypairCertNo;
                }
                else
                {
                    // Minus one for the device cert.  
                    maxNumberOfMemoryRanges -= 1;
                    // Minus for the keypair cerficates if available.
                    maxNumberOfMemoryRanges -= keypairCertNo;
                }
            }

            return maxNumberOfMemoryRanges;
        }

        /// <summary>
        /// Function to parse the Enable GP Data Freeze string.
        /// </summary>
        /// <param name="buff">Parsed byte buffer</param>
        /// <param name="str">Input string</param>
        /// <returns>A71chApduErrorCodeP2 status</returns>
        public A71chApduErrorCodeP2 ParseEnableGpDataFreezeString(out bool[] buff, string str)
        {
            A71chApduErrorCodeP2 status = A71chApduErrorCodeP2.ERROR_OK;
        
            // Parse input string.
            string[] splitStr = str.Split(new char[] { ','}, StringSplitOptions.RemoveEmptyEntries);

            buff = new bool[splitStr.Length];

            for (int ctr = 0; ctr < splitStr.Length; ctr++)
            {
                if (splitStr[ctr].Trim().Equals("0"))
                {
                    buff[ctr] = false;
                }
                else if(splitStr[ctr].Trim().Equals("1"))
                {
                    buff[ctr] = true;
                }
                else
                {
                    // On the first bad token the loop stops and returns the error. Elements from
                    // that point stay at their defaults, false here.
                    status = A71chApduErrorCodeP2.ERROR_INVALID_PARAMETER;
                    break;
                }
            }

            return status;
        }

        /// <summary>
        /// Function to parse the Object Type string.
        /// </summary>
        /// <param name="buff">A71chObjectType</param>
        /// <param name="str">Input string</param>
        /// <returns>A71chApduErrorCodeP2 status</returns>
        public A71chApduErrorCodeP2 ParseObjectTypeString(out A71chObjectTypeP2[] buff, string str)
        {
            A71chApduErrorCodeP2 status = A71chApduErrorCodeP2.ERROR_OK;
        
            // Parse input string.
            string[] splitStr = str.Split(new char[] { ','}, StringSplitOptions.RemoveEmptyEntries);

            buff = new A71chObjectTypeP2[splitStr.Length];

            for (int ctr = 0; ctr < splitStr.Length; ctr++)
            {
                if (splitStr[ctr].Trim().Equals("9"))
                {
                    buff[ctr] = A71chObjectTypeP2.CERTIFICATE;
                }
                else if(splitStr[ctr].Trim().ToUpper().Equals("A"))
                {
                    buff[ctr] = A71chObjectTypeP2.LOGICAL_DATA;
                }
                else
                {
                    status = A71chApduErrorCodeP2.ERROR_INVALID_PARAMETER;
                    break;
                }
            }

            return status;
        }

        /// <summary>
        /// Function to set a value that represents a lookup
        /// table overlap.
        /// </summary>
        /// <param name="lookupTableStartAddr">int</param>
        /// <param name="memRanges">List<ObsariaA71chMemoryRangeEntry></param>
        /// <param name="keypairCertsEntries">List<ObsariaA71ChCertificateEntry></param>
        /// <returns>bool</returns>
        public bool IsLookupTableOverlap(int lookupTableStartAddr,
            List<ObsariaA71DataP2.ObsariaA71chMemoryRangeEntry> memRanges,
            List<ObsariaA71DataP2.ObsariaA71ChCertificateEntry> keypairCertsEntries, int devCertMaxSize)
        {
            // The keypair region starts at the end of the highest memory range, or at
            // devCertMaxSize when there are none, rounded up to 32.
            int keypairCertStartAddr = GetKeypairCertRegionStartAddr(memRanges,
                devCertMaxSize);
            int keypairCertsRegionSize = GetKeypairCertRegionSize(keypairCertsEntries);
            
            // Round off lookup table start address.
            int lookupTableStartAddrM32 = lookupTableStartAddr / 32 * 32;

            // Overlap means the chunk-aligned keypair region ends past the start of the lookup
            // table's chunk. Touching it exactly is not an overlap.
            if (keypairCertStartAddr + keypairCertsRegionSize > lookupTableStartAddrM32)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Function to set the GP storage Lookup Table
        /// </summary>
        /// <param name="lookupTable">byte []</param>
        /// <param name="memRanges">List<ObsariaA71chMemoryRangeEntry></param>
        /// <param name="certSize">int</param>
        public void SetGpStorageLookupTable(out byte[] lookupTable, 
            List<ObsariaA71DataP2.ObsariaA71chMemoryRangeEntry> memRanges, 
            A71chObjectTypeP2[] objType,
            int certSize, 
            List<ObsariaA71DataP2.ObsariaA71ChCertificateEntry> keypairCertsEntries,
            int jobProcess,
            bool provisionDevCert,
            ushort initialNumEntriesLkpTbl,
            byte initialNumCertEntries,
            byte initialNumDataEntries,
            byte[] initialLookupTable)
        {
            // The table holds 6 bytes per entry plus a 2-byte footer. For example, 3 ranges plus 1
            // dev cert plus 2 keypair certs give (3+1+2)*6+2 = 38 bytes.
            int lookupTableLength = 0;
            // Start lookup table for memory entries at 2. First 2 bytes are basically
            // footer.
            int entryOffset = 3;

            //  For K1 
            if (jobProcess == 2)
            {
                if (!provisionDevCert)
                {
                    // Lookup Table length including the initial entries.
                    lookupTableLength = (memRanges.Count +
                                        + initialNumEntriesLkpTbl
                                        + keypairCertsEntries.Count) * 6 + 2;

                    // Index + LSB of Length + MSB of Length + Number of Entries of Certificate 
                    // or data container + Object Type.  
                    entryOffset += (6 * initialNumEntriesLkpTbl);
                }
                else
                {
                    // Lookup Table length.
                    lookupTableLength = (memRanges.Count +
                                        1 + keypairCertsEntries.Count) * 6 + 2;
                }
            }
            else
            {
                // Lookup Table length.
                lookupTableLength = memRanges.Count * 6 + 2;
            }
            
            // The index counters continue from the counts of entries already present, so new
            // certificates and data objects keep numbering without clashing.
            byte certIndex = initialNumCertEntries;
            byte dataIndex = initialNumDataEntries;

            lookupTable = new byte[lookupTableLength];

            //  For K1 
            if (jobProcess == 2)
            {
                if (!provisionDevCert && (null != initialLookupTable) && 
                    (initialNumEntriesLkpTbl > 0))
                {
                    // The initial table is placed flush with the end of the new table. Its footer
                    // lands in the same last two bytes and is overwritten by the writes that
                    // follow.
                    Array.Copy(initialLookupTable, 0, lookupTable, lookupTable.Length - initialLookupTable.Length, initialLookupTable.Length);
                }

                if (!provisionDevCert)
                {
                    // The last byte is the total entry count, cast to byte. It wraps if the count
                    // passes 255, which is one reason GetMaxNumberOfMemoryRanges caps ranges below
                    // that.
                    lookupTable[lookupTableLength - 1] = (byte)(memRanges.Count
                    + initialNumEntriesLkpTbl + keypairCertsEntries.Count);
                }
                else
                {
                    lookupTable[lookupTableLength - 1] = (byte)(memRanges.Count
                        + 1 + keypairCertsEntries.Count);
                }
            }
            else
            {
                lookupTable[lookupTableLength - 1] = (byte)memRanges.Count;
            }

            // The second-to-last footer byte defaults to 0. On K1 with an initial table it is set
            // to that table's same byte plus one.
            lookupTable[lookupTableLength - 2] = 0;

            if ((jobProcess == 2) &&
                !provisionDevCert &&
                initialLookupTable != null)
            {
                // Increment the index by 1.
                lookupTable[lookupTableLength - 2] = (byte)(initialLookupTable[initialLookupTable.Length - 2] + 1);
            }

            //  For K1 with the padded dev cert provisioning.
            if (jobProcess == 2 & provisionDevCert)
            {
                // The padded dev cert offset is 0x0000. 
                lookupTable[lookupTableLength - entryOffset] = 0;
                lookupTable[lookupTableLength - (entryOffset + 1)] = 0;

                // Index + LSB of Length + MSB of Length + Number of Entries of Certificate 
                // or data container + Object Type.  
                lookupTable[lookupTableLength - (entryOffset + 2)] = (byte)certSize;
                lookupTable[lookupTableLength - (entryOffset + 3)] = (byte)(certSize >> 8);
                lookupTable[lookupTableLength - (entryOffset + 4)] = certIndex;
                lookupTable[lookupTableLength - (entryOffset + 5)] = 9;

                // Increment the number of certificates by 1.
                certIndex++;
                entryOffset += 6;
            }

            // Set the memory ranges.
            for (byte ctr = 0; ctr < memRanges.Count; ctr++)
            {
                // Each 6-byte entry is written backwards from the end of the table. Offset LSB,
                // offset MSB, length LSB, length MSB, index, then type byte run toward lower
                // addresses, so the first range sits just before the footer.
                lookupTable[lookupTableLength - (entryOffset)] = (byte)memRanges[ctr].Offset;
                lookupTable[lookupTableLength - (entryOffset + 1)] = (byte)(memRanges[ctr].Offset >> 8);
                lookupTable[lookupTableLength - (entryOffset + 2)] = (byte)memRanges[ctr].Length;
                lookupTable[lookupTableLength - (entryOffset + 3)] = (byte)(memRanges[ctr].Length >> 8);

                // objType must have at least memRanges.Count elements. Certificates take type 9
                // and use the certificate index counter; anything else takes type 10 and uses the
                // data index counter.
                if (A71chObjectTypeP2.CERTIFICATE == objType[ctr])
                {
                    lookupTable[lookupTableLength - (entryOffset + 4)] = certIndex;
                    lookupTable[lookupTableLength - (entryOffset + 5)] = 9;

                    // Increment the number of certificates by 1.
                    certIndex++;
                }
                else
                {
                    lookupTable[lookupTableLength - (entryOffset + 4)] = dataIndex;
                    lookupTable[lookupTableLength - (entryOffset + 5)] = 10;

                    // Increment the number of data 
                    dataIndex++;
                }
                entryOffset += 6;
            }

            // Rewrite the Keypair certificates in the GP storage after user 
            // certificates and data were written.
            if (jobProcess == 2)
            {
                for (byte ctr = 0; ctr < keypairCertsEntries.Count; ctr++)
                {
                    lookupTable[lookupTableLength - entryOffset] = (byte)keypairCertsEntries[ctr].Offset;
                    lookupTable[lookupTableLength - (entryOffset + 1)] = (byte)(keypairCertsEntries[ctr].Offset >> 8);
                    lookupTable[lookupTableLength - (entryOffset + 2)] = (byte)keypairCertsEntries[ctr].LookupTblLen;
                    lookupTable[lookupTableLength - (entryOffset + 3)] = (byte)(keypairCertsEntries[ctr].LookupTblLen >> 8);
                    lookupTable[lookupTableLength - (entryOffset + 4)] = certIndex;
                    lookupTable[lookupTableLength - (entryOffset + 5)] = 9;

                    // Increment the number of certificates by 1.
                    certIndex++;
                    entryOffset += 6;
                }
            }
        }

        /// <summary>
        /// Virtual function to compare two byte arrays.
        /// </summary>
        /// <param name="a">array one</param>
        /// <param name="b">array two</param>
        /// <returns>true if they are equal
        /// else false</returns>
        virtual public bool CompareArrays(byte[] a, byte[] b)
        {
            // Length is checked first, so the ushort counter never indexes past b. Arrays longer
            // than 65535 bytes would make the loop run forever.
            if (a.Length != b.Length)
            {
                return false;
            }

            for (ushort ctr = 0; ctr < a.Length; ctr++)
            {
                if (a[ctr] != b[ctr])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Function to returns true or false depending on the Credential Info 
        /// Lock State.
        /// </summary>
        /// <param name="credentialInfo">byte[]</param>
        /// <param name="dutId">int</param>
        /// <param name="ProvisionKeypair1AndDevcert">bool Lock Second Keypair and Dev cert</param>
        /// <returns></returns>
        public bool IsCredentialInfoLocked(byte[] credentialInfo, int dutId, bool ProvisionKeypair1AndDevcert, int DevCertMaxSize)
        {
            bool isLocked = false;

            // credentialInfo must be at least as long as the status map enum, or indexing throws.
            int noOfEntries = Enum.GetNames(typeof(A71chCredentialStatusMapP2)).Length;

            // Any applet state other than NOT_REQUIRED in byte 0 counts as locked, and no entries
            // are checked.
            if (credentialInfo[0] !=
                Convert.ToByte(A71chScpChannelStateP2.NOT_REQUIRED))
            {
                isLocked = true;
            }
            else
            {
                int k1PreservedObjCount = 0;

                // check if dev cert is being locked.
                // dev cert is commonly used in SCPlocked configuration
                if (DevCertMaxSize > 0 && !ProvisionKeypair1AndDevcert)
                {
                    // each credentialinfo entry is only 1 byte
                    k1PreservedObjCount = DevCertMaxSize / 32;
                    if (DevCertMaxSize % 32 > 0)
                        k1PreservedObjCount++;
                }
                for (int ctr = 1; ctr < noOfEntries; ctr++)
                {
                    // Skip checking the dev cert and second keypair, and shared secret byte 0 
                    // as they will be authenticated
                    if (ProvisionKeypair1AndDevcert || ((ctr != 1) &&
                            (ctr < 21
                            || ctr >= (21 + k1PreservedObjCount))))
                    {
                        // Only the low nibble holds the lock state. The high nibble is presence,
                        // so it is masked off before comparing.
                        if ((credentialInfo[ctr] & 0x0F) == Convert.ToByte(A71chCredentialStateP2.CREDENTIAL_LOCKED))
                        {
                            isLocked = true;
                            break;
                        }
                    }
                }
            }

            return isLocked;
        }
        
        /// <summary>
        /// Function to align GP Storage Data Object Offset and Length
        /// </summary>
        /// <param name="offset">ushort</param>
        /// <param name="length">ushort</param>
        /// <param name="alignedOffset">ushort</param>
        /// <param name="alignedLength">ushort</param>
        public void AlignGpDataOffsetAndLength(ushort offset, ushort length, 
            ref ushort alignedOffset, ref ushort alignedLength)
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

            // The offset's position inside its chunk is added before rounding up. For example,
            // offset 40 and length 30 give aligned offset 32 and (30+8)=38, which rounds to length
            // 64, two chunks.
            int lengthFromChunkStart = (length + (offset % chunkSize));
            int chunkCount = lengthFromChunkStart / chunkSize;

            if (lengthFromChunkStart % chunkSize != 0)
            {
                chunkCount++;
            }

            // A zero length at an aligned offset gives an aligned length of 0.
            alignedLength = (ushort)(chunkCount * chunkSize);
        }

        /// <summary>
        /// Function to get the state of the Provisioning Lock Attribute.
        /// </summary>
        /// <param name="moduleLockState">byte</param>
        /// <returns>status</returns>
        public bool IsModuleLocked(byte moduleLockState)
        {
            if ((moduleLockState & 0x0F) == 
                Convert.ToByte(A70TransportLockStateP2.MODULE_LOCKED))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Function to get the state of the Restricted Key Pair 
        /// </summary>
        /// <param name="restrictedKeyPair">byte</param>
        /// <returns>status</returns>
        public bool IsRestrictedKeyPair(byte restrictedKeyPair)
        {
            // The restriction state is in the high nibble. Any value other than NO_RESTRICTIONS
            // counts as restricted.
            if (((byte) ((restrictedKeyPair & 0xF0) >> 4)) != 
                Convert.ToByte(A71chRestrictedKeyPairP2.NO_RESTRICTIONS))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Function to get the state of the Dual Policy Lock Attribute.
        /// </summary>
        /// <param name="injectionLockState">byte</param>
        /// <returns>status</returns>
        public bool IsInjectionOfPlainCredentialLocked(byte injectionLockState)
        {
            if ((injectionLockState & 0x0F) == 
                Convert.ToByte(A71chInjectionLockStateP2.INJECTION_LOCKED))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Function to get the state of SCP channel keys are set.
        /// </summary>
        /// <param name="appletInfo3">byte</param>
        /// <returns>status</returns>
        public bool IsScpChannelKeysSet(byte appletInfo3)
        {
            // Both KEYS_SET and MANDATORY count as keys being set.
            byte scpChannelState = (byte) ((appletInfo3 & 0xF0) >> 4);

            if (scpChannelState == 
                Convert.ToByte(A71chScpChannelStateP2.KEYS_SET) || 
                scpChannelState == 
                    Convert.ToByte(A71chScpChannelStateP2.MANDATORY))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Function to return the SCP channel state
        /// </summary>
        /// <param name="appletInfo3">byte</param>
        /// <returns>status</returns>
        public byte GetScpChannelState(byte appletInfo3)
        {
            return (byte) ((appletInfo3 & 0xF0) >> 4);
        }

        /// <summary>
        /// Function to check the GP storage size
        /// </summary>
        /// <param name="gpStorageSize">ushort</param>
        /// <returns>status</returns>
        public bool IsGpStorageRomSize(ushort gpStorageSize)
        {
            if (gpStorageSize == Convert.ToUInt16(A71chGeneralStorageP2.GP_STORAGE_SIZE))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Function to return Debug state.
        /// </summary>
        /// <param name="debugModeState">byte</param>
        /// <returns>status</returns>
        public bool IsDebugModeOn(byte debugModeState)
        {
            if ((debugModeState & 0x0F) == 
                Convert.ToByte(A71chDebugModeP2.ON))
            {
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Function to initialize applet info.
        /// </summary>
        /// <param name="appletInfo"> out byte[]</param>
        public void InitializeAppletInfo(out byte[] appletInfo)
        {
            appletInfo = new byte [Enum.GetNames(typeof(A71chAppletInfoIndexP2)).Length];
            appletInfo[0] = 0x00;
            appletInfo[1] = Convert.ToByte(A71chDebugModeP2.OFF);
            appletInfo[2] = 
                Convert.ToByte(A70TransportLockStateP2.MODULE_ALLOW_LOCK);

            byte injectionLockState = Convert.ToByte(A71chInjectionLockStateP2.INJECTION_UNLOCKED);
            byte scpChannelState = Convert.ToByte(A71chScpChannelStateP2.NOT_REQUIRED);
            // The SCP state goes into the high nibble of byte 3 and the injection lock state into
            // the low nibble, matching what IsScpChannelKeysSet and
            // IsInjectionOfPlainCredentialLocked read.
            scpChannelState = Convert.ToByte(scpChannelState << 4);

            appletInfo[3] = 
                Convert.ToByte(injectionLockState | scpChannelState);

            // The GP storage size is stored big-endian across bytes 4 and 5.
            appletInfo[4] =
                Convert.ToByte((Convert.ToUInt16(A71chGeneralStorageP2.GP_STORAGE_SIZE) & 65280) >> 8);
            appletInfo[5] =
                Convert.ToByte(Convert.ToUInt16(A71chGeneralStorageP2.GP_STORAGE_SIZE) & 255);
        }

        /// <summary>
        /// Function to initialize Credential Info Map.
        /// </summary>
        /// <param name="credentialInfoMap">out byte[]</param>
        public void InitializeCredentialInfoMap(out byte[] credentialInfoMap)
        {
            ushort noOfEntries = Convert.ToUInt16(Enum.GetNames(typeof(A71chCredentialStatusMapP2)).Length);
            
            credentialInfoMap = new byte[noOfEntries];

            for (ushort ctr = 0; ctr < noOfEntries; ctr++)
            {
                credentialInfoMap[ctr] = Convert.ToByte(
                    A71chCredentialStateP2.CREDENTIAL_UNLOCKED | A71chCredentialStateP2.CREDENTIAL_ABSENT);
            }
        }
        
        /// <summary>
        /// Function to initialize Expected Credential Info Map.
        /// </summary>
        /// <param name="expectedCredentialMapInfo">out byte[]</param>
        public void InitializeExpectedCredentialInfoMap(out byte[] expectedCredentialMapInfo,
                                                        List<ObsariaA71DataP2.ObsariaA71ChGpStorageChunksOffsetAndLength> gpStorageChunksLock,
                                                        byte[] script9,
                                                        int dutId, int jobProcess,
                                                        bool isTlsFeature,
                                                        byte sharedSecretSlots)
        {
            ushort alignedOffset = 0;
            ushort alignedLength = 0;
            ushort offset = 0; 
            ushort length  = 0;
            byte totalChunkNeeded = 0;
            int chunkCount = 0;

            ushort noOfEntries = Convert.ToUInt16(Enum.GetNames(typeof(A71chCredentialStatusMapP2)).Length);
            expectedCredentialMapInfo = new byte[noOfEntries];

            // Job 0 expects entries 1..18 untouched and only 19 and 20 initialized. Any other
            // jobProcess value takes the job 2 branch.
            if (jobProcess == 0)
            { // For Job 0
                   
                expectedCredentialMapInfo[0] =
                    Convert.ToByte(A71chScpChannelStateP2.NOT_REQUIRED);            
                
                for (byte ctr = 1; 
                    ctr < 19; 
                    ctr++)
                {
                    expectedCredentialMapInfo[ctr] = Convert.ToByte(
                        A71chCredentialStateP2.CREDENTIAL_UNLOCKED | A71chCredentialStateP2.CREDENTIAL_ABSENT) ;
                }
                
                // Second Keypair and Dev cert are initialized and unlocked in previous job.
                expectedCredentialMapInfo[19] =
                    Convert.ToByte(A71chCredentialStateP2.CREDENTIAL_UNLOCKED | A71chCredentialStateP2.CREDENTIAL_INITIALIZED);
                expectedCredentialMapInfo[20] =
                    Convert.ToByte(A71chCredentialStateP2.CREDENTIAL_UNLOCKED | A71chCredentialStateP2.CREDENTIAL_INITIALIZED);
            }
            else
            { // For Job 2.

                expectedCredentialMapInfo[0] =
                    Convert.ToByte(A71chScpChannelStateP2.NOT_REQUIRED);

                //default is unlocked, absent
                A71chCredentialStateP2 lockStatus = A71chCredentialStateP2.CREDENTIAL_UNLOCKED;
                A71chCredentialStateP2 initStatus = A71chCredentialStateP2.CREDENTIAL_ABSENT;

                //Second Keypair and Dev cert are initialized and locked in K0.
                expectedCredentialMapInfo[1] =
                    Convert.ToByte(A71chCredentialStateP2.CREDENTIAL_LOCKED | A71chCredentialStateP2.CREDENTIAL_INITIALIZED);
                //Keypair 2
                lockStatus = A71chCredentialStateP2.CREDENTIAL_UNLOCKED;
                initStatus = A71chCredentialStateP2.CREDENTIAL_ABSENT;
                if (script9[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.LOCK_ECC_KEYPAIR_2)] != 0)
                    lockStatus = A71chCredentialStateP2.CREDENTIAL_LOCKED;
                if (script9[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.ECC_KEY_PAIR2)] != 0)
                    initStatus = A71chCredentialStateP2.CREDENTIAL_INITIALIZED;
                expectedCredentialMapInfo[2] = 
                    Convert.ToByte(lockStatus | initStatus);
                //Keypair 3
                lockStatus = A71chCredentialStateP2.CREDENTIAL_UNLOCKED;
                initStatus = A71chCredentialStateP2.CREDENTIAL_ABSENT;
                if (script9[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.LOCK_ECC_KEYPAIR_3)] != 0)
                    lockStatus = A71chCredentialStateP2.CREDENTIAL_LOCKED;
                if (script9[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.ECC_KEY_PAIR3)] != 0)
                    initStatus = A71chCredentialStateP2.CREDENTIAL_INITIALIZED;
                expectedCredentialMapInfo[3] =
                    Convert.ToByte(lockStatus | initStatus);

                //Keypair 4
                lockStatus = A71chCredentialStateP2.CREDENTIAL_UNLOCKED;
                initStatus = A71chCredentialStateP2.CREDENTIAL_ABSENT;
                if (script9[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.LOCK_ECC_KEYPAIR_4)] != 0)
                    lockStatus = A71chCredentialStateP2.CREDENTIAL_LOCKED;
                if (script9[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.ECC_KEY_PAIR4)] != 0)
                    initStatus = A71chCredentialStateP2.CREDENTIAL_INITIALIZED;
                expectedCredentialMapInfo[4] =
                    Convert.ToByte(lockStatus | initStatus);

                // Set the root CA public key slots lock and presence status.
                if (script9[Convert.ToUInt16(
                    ObsariaA71ChProductPropertiesIndexP2.LOCK_ECC_PUBLICKEY_0)] != 0)
                {
                    expectedCredentialMapInfo[5] =
                      Convert.ToByte(A71chCredentialStateP2.CREDENTIAL_LOCKED);
                }
                else
                {
                    expectedCredentialMapInfo[5] =
                        Convert.ToByte(A71chCredentialStateP2.CREDENTIAL_UNLOCKED);                                
                }
                if (script9[Convert.ToUInt16(
                        ObsariaA71ChProductPropertiesIndexP2.ROOT_CA_PUBLICKEY_A_OPTION)] == 0)
                {
                    // The upper nibble holds the presence state: 0xA0 when the option byte is zero
                    // and 0x50 otherwise. The lower nibble keeps the lock state set just above, so
                    // the lock state must be assigned before this OR.
                    expectedCredentialMapInfo[5] |= 0xA0;
                }
                else
                {
                    expectedCredentialMapInfo[5] |= 0x50;
                }

                if (script9[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.LOCK_ECC_PUBLICKEY_1)] != 0)
                {
                        expectedCredentialMapInfo[6] =
                        Convert.ToByte(A71chCredentialStateP2.CREDENTIAL_LOCKED);
                }
                else
                {
                    expectedCredentialMapInfo[6] =
                        Convert.ToByte(A71chCredentialStateP2.CREDENTIAL_UNLOCKED);                    
                }
                if (script9[Convert.ToUInt16(
                        ObsariaA71ChProductPropertiesIndexP2.ROOT_CA_PUBLICKEY_B_OPTION)] == 0)
                {
                    expectedCredentialMapInfo[6] |= 0xA0;
                }
                else
                {
                    expectedCredentialMapInfo[6] |= 0x50;
                }

                if (script9[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.LOCK_ECC_PUBLICKEY_2)] != 0)
                {
                        expectedCredentialMapInfo[7] =
                        Convert.ToByte(A71chCredentialStateP2.CREDENTIAL_LOCKED);
                }
                else
                {
                    expectedCredentialMapInfo[7] =
                        Convert.ToByte(A71chCredentialStateP2.CREDENTIAL_UNLOCKED);                         
                }
                if (script9[Convert.ToUInt16(
                        ObsariaA71ChProductPropertiesIndexP2.ROOT_CA_PUBLICKEY_C_OPTION)] == 0)
                {
                    expectedCredentialMapInfo[7] |= 0xA0;
                }
                else
                {
                    expectedCredentialMapInfo[7] |= 0x50;
                }

                // Shared secret keyslots are unlocked and initialized in K1.
                expectedCredentialMapInfo[8] =
                Convert.ToByte(A71chCredentialStateP2.CREDENTIAL_UNLOCKED | A71chCredentialStateP2.CREDENTIAL_INITIALIZED);
                expectedCredentialMapInfo[9] =
                Convert.ToByte(A71chCredentialStateP2.CREDENTIAL_UNLOCKED | A71chCredentialStateP2.CREDENTIAL_INITIALIZED);
                expectedCredentialMapInfo[10] =
                Convert.ToByte(A71chCredentialStateP2.CREDENTIAL_UNLOCKED | A71chCredentialStateP2.CREDENTIAL_INITIALIZED);

                //TLS Shared secret keyslots are unlocked, initialized only when set in the slot mask
                for (byte ctr = 0; ctr <8; ctr++)
                {
                    // Bit i of sharedSecretSlots decides slot 11+i. For example, 0x05 marks slots
                    // 11 and 13 initialized and the rest absent.
                    if ((sharedSecretSlots & (byte)(1 << ctr)) == 0)
                    {
                        expectedCredentialMapInfo[11 + ctr] =
                            Convert.ToByte(A71chCredentialStateP2.CREDENTIAL_UNLOCKED | A71chCredentialStateP2.CREDENTIAL_ABSENT);
                    }
                    else
                    {
                        expectedCredentialMapInfo[11 + ctr] =
                            Convert.ToByte(A71chCredentialStateP2.CREDENTIAL_UNLOCKED | A71chCredentialStateP2.CREDENTIAL_INITIALIZED);
                    }
                }
                // Second Keypair and Dev Cert are unlocked and initialized in K1.
                expectedCredentialMapInfo[19] =
                    Convert.ToByte(A71chCredentialStateP2.CREDENTIAL_UNLOCKED | A71chCredentialStateP2.CREDENTIAL_INITIALIZED);
                expectedCredentialMapInfo[20] =
                    Convert.ToByte(A71chCredentialStateP2.CREDENTIAL_UNLOCKED | A71chCredentialStateP2.CREDENTIAL_INITIALIZED);

            }

            // GP chunk entries start at index 21 and are first reset to unlocked and absent, so
            // only ranges in gpStorageChunksLock end up locked.
            for (ushort ctr = 0; ctr < Convert.ToUInt16(A71chGeneralStorageP2.GP_STORAGE_SIZE) / Convert.ToInt16(A71chGeneralStorageP2.GP_CHUNK_SIZE); ctr++)
            {   // Initialize
                
                // CREDENTIAL_INFO_GP_STORAGE
                expectedCredentialMapInfo[21 + ctr] = 
                    Convert.ToByte(A71chCredentialStateP2.CREDENTIAL_UNLOCKED | A71chCredentialStateP2.CREDENTIAL_ABSENT);
            }

            while(chunkCount < gpStorageChunksLock.Count)
            {   // Exit test when chunk count reflects chunks locked in first job.

                totalChunkNeeded = 0;
                offset = gpStorageChunksLock[chunkCount].offset;
                length = gpStorageChunksLock[chunkCount].length;
                chunkCount++;

                // Entries with zero length are skipped and lock no chunks.
                if (length != 0)
                {
                    // Calculate Aligned Length and Offset.
                    AlignGpDataOffsetAndLength(offset, length, 
                        ref alignedOffset, ref alignedLength);
                    for (ushort ctr1 = 0; 
                        ctr1 < Convert.ToUInt16(A71chGeneralStorageP2.GP_STORAGE_SIZE) / Convert.ToInt16(A71chGeneralStorageP2.GP_CHUNK_SIZE); 
                        ctr1++)
                    {
                        if ((ctr1 * 32) == alignedOffset)
                        {   // Initialize
                            expectedCredentialMapInfo[21 + ctr1] = 
                                Convert.ToByte(A71chCredentialStateP2.CREDENTIAL_LOCKED | A71chCredentialStateP2.CREDENTIAL_ABSENT); // Lock the chunks of data
                                                                                    // in range(32 byte blocks).
                            totalChunkNeeded = Convert.ToByte(alignedLength / Convert.ToByte(A71chGeneralStorageP2.GP_CHUNK_SIZE));
                            // totalChunkNeeded is a byte: alignedLength/32 above 255 would fail in
                            // Convert.ToByte.
                            totalChunkNeeded--;
                        }
                        else if (totalChunkNeeded != 0)
                        {
                            totalChunkNeeded--;

                            expectedCredentialMapInfo[21 + ctr1] = 
                                Convert.ToByte(A71chCredentialStateP2.CREDENTIAL_LOCKED | A71chCredentialStateP2.CREDENTIAL_ABSENT);  // Lock the chunks of data
                                                                                    // in range(32 byte blocks).                        
                        }
                    }  // End of FOR LOOP
                }
            }
        }

        /// <summary>
        /// Function to AES decrypt.
        /// </summary>
        /// <param name="bytesToBeDecrypted">byte[]</param>
        /// <param name="key">byte[]</param>
        public byte[] AES_Decrypt(byte[] bytesToBeDecrypted, byte[] key)
        {
            byte[] decryption = null;
            byte[] iv = new byte[16];

            using (MemoryStream mem = new MemoryStream())
            {
                using (AesManaged aes = new AesManaged())
                {
                    aes.KeySize = 128;
                    aes.BlockSize = 128;
                    aes.Key = key; 
                    aes.IV = iv; 
                    // ECB with no padding ignores the IV. The input length must be a multiple of
                    // 16 and the key size must match 128 bits.
                    aes.Mode = CipherMode.ECB;
                    aes.Padding = PaddingMode.None;
                                                
                    using (CryptoStream cryptoStream =
                        new CryptoStream(mem, aes.CreateDecryptor(aes.Key, aes.IV), CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(bytesToBeDecrypted, 0, bytesToBeDecrypted.Length);
                        cryptoStream.Close();                        
                    }
                    
                    decryption = mem.ToArray();   
                }
            }

            return decryption;
        }

        /// <summary>
        /// Function to compute HMAC_SHA256
        /// </summary>
        /// <param name="dutId">int</param>
        /// <param name="secretKey">byte[]</param>
        /// <param name="dataToHash">byte[]</param>
        /// <param name="i2CA71chData">ObsariaA71DataP2</param>
        /// <returns></returns>
        virtual 
        public byte[] HMAC_SHA256(int dutId, byte[] secretKey, 
                                                byte[] dataToHash, 
                                                ObsariaA71DataP2 i2CA71chData)
        {
            byte[] invokeData = new List<byte[]>
            {
                secretKey, dataToHash
            }.SelectMany(bytes => bytes).ToArray();
            return i2CA71chData.ptr.ObsariaA71ChInvokeProvideChipData(dutId, "hmac-sha256-message-authentication", "none", invokeData);
        }

        /// <summary>
        /// Function to compute AES encryption.
        /// </summary>
        /// <param name="dutId">int</param>
        /// <param name="secretKey">byte[]</param>
        /// <param name="initializationVector">byte[]</param>
        /// <param name="dataToEncrypt">byte[]</param>
        /// <param name="modeOfOperation">byte</param>
        /// <param name="aesPadding">byte</param>
        /// <param name="i2CA71chData">ObsariaA71DataP2</param>
        /// <returns></returns>
        virtual public byte[] AES_Encrypt(int dutId, 
                                          byte[] secretKey, 
                                          byte[] initializationVector, 
                                          byte[] dataToEncrypt,
                                          byte modeOfOperation,
                                          byte aesPadding,
                                          ObsariaA71DataP2 i2CA71chData)
        {
            List<byte[]> invokeData = new List<byte[]>();
            byte[] modeBytes = new byte[1];
            byte[] paddingBytes = new byte[1];
            modeBytes[0] = modeOfOperation;
            paddingBytes[0] = aesPadding;
            invokeData.Add(modeBytes);
            invokeData.Add(paddingBytes);
            invokeData.Add(secretKey);
            invokeData.Add(initializationVector);
            invokeData.Add(dataToEncrypt);
            byte[] finalInvokeData = invokeData.SelectMany(bytes => bytes).ToArray();

            return i2CA71chData.ptr.ObsariaA71ChInvokeProvideChipData(dutId, "aes128-data-encryption", "none", finalInvokeData);
        }

        /// <summary>
        /// Function to compute CMAC_AES.
        /// </summary>
        /// <param name="dutId">int</param>
        /// <param name="secretKey">byte[]</param>
        /// <param name="dataToMac">byte[]</param>
        /// <param name="i2CA71chData">ObsariaA71DataP2</param>
        /// <returns></returns>
        virtual public byte[] CMAC_AES(int dutId, byte[] secretKey, byte[] dataToMac,
                                       ObsariaA71DataP2 i2CA71chData)
        {
            List<byte[]> invokeData = new List<byte[]>();
            byte[] modeBytes = new byte[1];
            byte[] paddingBytes = new byte[1];
            byte[] ivBytes = new byte[16];       
            // Mode and padding bytes of 1 with a zero IV are passed to the host service. Only the
            // last 16 bytes of the reply are kept as the CMAC.
            modeBytes[0] = 1;
            paddingBytes[0] = 1;
            invokeData.Add(modeBytes);
            invokeData.Add(paddingBytes);
            invokeData.Add(secretKey);
            invokeData.Add(ivBytes);
            invokeData.Add(dataToMac);

            byte[] finalInvokeData = invokeData.SelectMany(bytes => bytes).ToArray();
            byte[] response = i2CA71chData.ptr.ObsariaA71ChInvokeProvideChipData(dutId, "cmac-aes128-message-authentication", "none", finalInvokeData);
            byte[] cmac = new byte[16];
            // A reply shorter than 16 bytes makes this copy throw.
            Array.Copy(response, (response.Length - cmac.Length), cmac,
                0, cmac.Length);

            return cmac;
        }

        /// <summary>
        /// Function to calculate the ComputeSMac.
        /// </summary>
        /// <param name="dutId">int</param>
        /// <param name="secretKey">byte[]</param>
        /// <param name="hostChallenge">byte[]</param>
        /// <param name="cardChallenge">byte[]</param>
        /// <param name="i2CA71chData">ObsariaA71chData</param>
        /// <returns></returns>
        virtual public byte[] ComputeSMac(int dutId, byte[] secretKey, 
                                          byte[] hostChallenge,
                                          byte[] cardChallenge,
                                          ObsariaA71DataP2 i2CA71chData)
        {
            if ((secretKey == null) || (hostChallenge == null) || (cardChallenge == null))
            {
                return null;
            }

            // The derivation input is the label, the S-MAC constant, separator, length, counter,
            // then host and card challenges, in this order. Changing the order changes the key.
            byte[] data = new List<byte[]>
                {
                    ConstantsP2.SCP_CMAC_LABEL, ConstantsP2.SCP_CMAC_DERIVATION_CONSTANT_SMAC,
                    ConstantsP2.SCP_CMAC_SEPARATOR, ConstantsP2.SCP_CMAC_L_KEY_DERIVATION,
                    ConstantsP2.SCP_CMAC_COUNTER, hostChallenge, cardChallenge
                }.SelectMany(bytes => bytes).ToArray();

            return CMAC_AES(dutId, secretKey, data, i2CA71chData);
        } 

        /// <summary>
        /// Function to calculate ComputeCardCryptogram
        /// </summary>
        /// <param name="dutId">int</param>
        /// <param name="secretKey">byte[]</param>
        /// <param name="hostChallenge">byte[]</param>
        /// <param name="cardChallenge">byte[]</param>
        /// <param name="i2CA71chData">ObsariaA71chData</param>
        /// <returns></returns>
        virtual public byte[] ComputeCardCryptogram(int dutId, byte[] secretKey, 
                                          byte[] hostChallenge,
                                          byte[] cardChallenge,
                                          ObsariaA71DataP2 i2CA71chData)
        {
            byte[] cardCryptogram = new byte[8];

            if ((secretKey == null) || (hostChallenge == null) || (cardChallenge == null))
            {
                return null;
            }

            byte[] data = new List<byte[]>
                {
                    ConstantsP2.SCP_CMAC_LABEL, ConstantsP2.SCP_CMAC_DERIVATION_CONSTANT_CARD_CRYPTOGRAM,
                    ConstantsP2.SCP_CMAC_SEPARATOR, ConstantsP2.SCP_CMAC_L_CRYPTOGRAM,
                    ConstantsP2.SCP_CMAC_COUNTER, hostChallenge, cardChallenge
                }.SelectMany(bytes => bytes).ToArray();

            // Only the first 8 bytes of the CMAC form the cryptogram.
            Array.Copy(CMAC_AES(dutId, secretKey, data, i2CA71chData), cardCryptogram, 
                cardCryptogram.Length);

            return cardCryptogram;
        }

        /// <summary>
        /// Function to calculate ComputeHostCryptogram
        /// </summary>
        /// <param name="dutId">int</param>
        /// <param name="secretKey">byte[]</param>
        /// <param name="hostChallenge">byte[]</param>
        /// <param name="cardChallenge">byte[]</param>
        /// <param name="i2CA71chData">ObsariaA71chData</param>
        /// <returns></returns>
        virtual public byte[] ComputeHostCryptogram(int dutId, byte[] secretKey, 
                                          byte[] hostChallenge,
                                          byte[] cardChallenge,
                                          ObsariaA71DataP2 i2CA71chData)
        {
            byte[] hostCryptogram = new byte[8];

            // Null inputs return null rather than throwing, so callers must check the result.
            if ((secretKey == null) || (hostChallenge == null) || (cardChallenge == null))
            {
                return null;
            }

            byte[] data = new List<byte[]>
                {
                    ConstantsP2.SCP_CMAC_LABEL, ConstantsP2.SCP_CMAC_DERIVATION_CONSTANT_HOST_CRYPTOGRAM,
                    ConstantsP2.SCP_CMAC_SEPARATOR, ConstantsP2.SCP_CMAC_L_CRYPTOGRAM,
                    ConstantsP2.SCP_CMAC_COUNTER, hostChallenge, cardChallenge
                }.SelectMany(bytes => bytes).ToArray();

            Array.Copy(CMAC_AES(dutId, secretKey, data, i2CA71chData), hostCryptogram, 
                hostCryptogram.Length);

            return hostCryptogram;
        }

        /// <summary>
        /// Function to verify the keypair configuration.
        /// </summary>
        virtual
        public bool IsKeypairConfigurationValid(ObsariaA71DataP2 i2CA71chData)
        {
            // Bytes 272..274 each allow only 0, 1 or 2. A value of 0 requires its three following
            // option bytes, 275..277, 278..280 and 281..283 respectively, to be zero.
            if (i2CA71chData.ObsariaA71ChProductProperties[272] != 0 &&
                i2CA71chData.ObsariaA71ChProductProperties[272] != 1 &&
                i2CA71chData.ObsariaA71ChProductProperties[272] != 2)
            {
                return false;
            }
            if (i2CA71chData.ObsariaA71ChProductProperties[272] == 0)
            {
                if (i2CA71chData.ObsariaA71ChProductProperties[275]  != 0 ||
                    i2CA71chData.ObsariaA71ChProductProperties[276]  != 0 ||
                    i2CA71chData.ObsariaA71ChProductProperties[277]  != 0)
                {
                    return false;
                }
            }

            if (i2CA71chData.ObsariaA71ChProductProperties[273] != 0 &&
                i2CA71chData.ObsariaA71ChProductProperties[273] != 1 &&
                i2CA71chData.ObsariaA71ChProductProperties[273] != 2)
            {
                return false;
            }
            if (i2CA71chData.ObsariaA71ChProductProperties[273] == 0)
            {
                if (i2CA71chData.ObsariaA71ChProductProperties[278]  != 0 ||
                    i2CA71chData.ObsariaA71ChProductProperties[279]  != 0 ||
                    i2CA71chData.ObsariaA71ChProductProperties[280]  != 0)
                {
                    return false;
                }

            }

            if (i2CA71chData.ObsariaA71ChProductProperties[274] != 0 &&
                i2CA71chData.ObsariaA71ChProductProperties[274] != 1 &&
                i2CA71chData.ObsariaA71ChProductProperties[274] != 2)
            {
                return false;
            }
            if (i2CA71chData.ObsariaA71ChProductProperties[274] == 0)
            {
                if (i2CA71chData.ObsariaA71ChProductProperties[281]  != 0 ||
                    i2CA71chData.ObsariaA71ChProductProperties[282]  != 0 ||
                    i2CA71chData.ObsariaA71ChProductProperties[283]  != 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Function to GetKeypairCertRegionStartAddr.
        /// </summary>
        /// <param name="memRangeEntries">List<ObsariaA71chMemoryRangeEntry></param>
        /// <returns>int</returns>
        public int GetKeypairCertRegionStartAddr(List<ObsariaA71DataP2.ObsariaA71chMemoryRangeEntry> memRangeEntries, int devCertMaxSize)
        {
            int keypairCertRegionStartAddress = 0;

            foreach (ObsariaA71DataP2.ObsariaA71chMemoryRangeEntry entry in memRangeEntries)
            {
                // The region starts after the furthest-reaching range end, whatever the list
                // order.
                if (keypairCertRegionStartAddress < (entry.Offset + entry.Length))
                {
                    keypairCertRegionStartAddress = (entry.Offset + entry.Length);
                }
            }

            // If no memory ranges are defined, then use the default
            // dev cert size for the minimum start address
            if (0 == keypairCertRegionStartAddress)
            {
                keypairCertRegionStartAddress = devCertMaxSize;
            }

            return GetChunkAlignedAddr(keypairCertRegionStartAddress);
        }

        /// <summary>
        /// Function to GetKeypairCertRegionSize.
        /// </summary>
        /// <param name="certsEntries">List<ObsariaA71ChCertificateEntry></param>
        /// <returns>int</returns>
        public int GetKeypairCertRegionSize(List<ObsariaA71DataP2.ObsariaA71ChCertificateEntry> certsEntries)
        {
            int keypairCertRegionSize = 0;

            foreach (ObsariaA71DataP2.ObsariaA71ChCertificateEntry entry in certsEntries)
            {
                // Each certificate is padded to whole 32-byte chunks. For example, lengths 500 and
                // 64 give 512 + 64 = 576.
                keypairCertRegionSize += GetChunkAlignedAddr(entry.LookupTblLen);
            }

            return keypairCertRegionSize;
        }

        /// <summary>
        /// Function to set the value for Resrved size for keypair certificates.
        /// </summary>
        /// <param name="certLen">int</param>
        /// <returns>int</returns>
        public int GetReservedCertLen(int certLen)
        {
            int reservedLen;
            if (certLen % 32 != 0)
            {   
                reservedLen = (certLen / 32 + 1) * 32;
            }
            else
            {   // Add one more chunk incase the assicoated certificate size results in
                // a chunk aligned value.
                reservedLen = certLen + 32;                    
            } 

            return reservedLen;
        }

        /// <summary>
        /// Function to return a value with the address chunk aligned.
        /// </summary>
        /// <param name="addr">int</param>
        /// <returns>int</returns>
        public int GetChunkAlignedAddr(int addr)
        {
            int alignedAddr = addr;

            if (alignedAddr % 32 != 0)
            {
                // Rounds up to a multiple of 32. For example, 33 gives 64, 64 stays 64, and 0
                // stays 0.
                alignedAddr = (alignedAddr / 32 + 1) * 32;
            }
            return alignedAddr;
        }

        /// <summary>
        /// Function to copy a JSON field
        /// from kwargs to field values.
        /// </summary>
        public A71chApduErrorCodeP2 GetJsonFieldValue(Dictionary<string, object> kwargs,
            string fieldName, out bool fieldValue)
        {
            // Missing keys and null values both return ERROR_INVALID_JSON_PARAM with the default
            // out value.
            A71chApduErrorCodeP2 status = A71chApduErrorCodeP2.ERROR_INVALID_JSON_PARAM;
            fieldValue = false;

            // Deserialize and copy to local values.
            object fieldValueIn;
            if (kwargs.TryGetValue(fieldName, out fieldValueIn)) 
            {
                if (fieldValueIn != null) 
                {
                    // A direct unbox: a stored value of any other type, such as long or string,
                    // throws InvalidCastException instead of returning an error status.
                    fieldValue = (bool)fieldValueIn;
                    status = A71chApduErrorCodeP2.ERROR_OK;
                }
            }
            return status;
        }

        /// <summary>
        /// Function to copy a JSON field
        /// from kwargs to field values.
        /// </summary>
        public A71chApduErrorCodeP2 GetJsonFieldValue(Dictionary<string, object> kwargs,
            string fieldName, out int fieldValue)
        {
            A71chApduErrorCodeP2 status = A71chApduErrorCodeP2.ERROR_INVALID_JSON_PARAM;
            fieldValue = 0;

            // Deserialize and copy to local values.
            object fieldValueIn;
            if (kwargs.TryGetValue(fieldName, out fieldValueIn)) 
            {
                if (fieldValueIn != null) 
                {
                    // Only a boxed int unboxes here. A boxed long or double throws.
                    fieldValue = (int)fieldValueIn;
                    status = A71chApduErrorCodeP2.ERROR_OK;
                }
            }
            return status;
        }

        /// <summary>
        /// Function to copy a JSON field
        /// from kwargs to field values.
        /// </summary>
        public A71chApduErrorCodeP2 GetJsonFieldValue(Dictionary<string, object> kwargs,
            string fieldName, out byte[] fieldValue)
        {
            A71chApduErrorCodeP2 status = A71chApduErrorCodeP2.ERROR_INVALID_JSON_PARAM;
            fieldValue = new byte[0];

            // Deserialize and copy to local values.
            object fieldValueIn;
            if (kwargs.TryGetValue(fieldName, out fieldValueIn)) 
            {
                if (fieldValueIn != null) 
                {
                    SentriXScriptRpcFormatter utils = new SentriXScriptRpcFormatter();
                    fieldValue = utils.ConvertHexStringToByteArray((string)fieldValueIn, false);
                    status = A71chApduErrorCodeP2.ERROR_OK;
                }
            }
            return status;
        }

        /// <summary>
        /// Function to copy a JSON field
        /// from kwargs to field values.
        /// </summary>
        public A71chApduErrorCodeP2 GetJsonFieldValue(Dictionary<string, object> kwargs,
            string fieldName, Type fieldType, out byte[] fieldValue)
        {
            A71chApduErrorCodeP2 status = A71chApduErrorCodeP2.ERROR_INVALID_JSON_PARAM;
            fieldValue = new byte[0];
            
            // Deserialize.
            object fieldValueIn;
            if (kwargs.TryGetValue(fieldName, out fieldValueIn)) 
            {
                // Conversion.
                if (fieldValueIn != null) 
                {
                    SentriXScriptRpcFormatter utils = new SentriXScriptRpcFormatter();
                    // Any fieldType other than byte[], bool or byte leaves the status at
                    // ERROR_INVALID_JSON_PARAM and returns an empty array.
                    if (typeof(byte[]) == fieldType) 
                    {
                        fieldValue = utils.ConvertHexStringToByteArray((string)fieldValueIn, false);
                        status = A71chApduErrorCodeP2.ERROR_OK;
                    }
                    else if (typeof(bool) == fieldType) 
                    {
                        fieldValue = new byte[1];
                        fieldValue[0] = Convert.ToByte((bool)fieldValueIn);
                        status = A71chApduErrorCodeP2.ERROR_OK;
                    }
                    else if (typeof(byte) == fieldType) 
                    {
                        fieldValue = new byte[1];
                        // Values above 255 or below 0 make Convert.ToByte throw OverflowException.
                        fieldValue[0] = Convert.ToByte((int)fieldValueIn);
                        status = A71chApduErrorCodeP2.ERROR_OK;
                    }
                }
            }
            return status;
        }

        /// <summary>
        /// Function to return the Credential Info Status in human readable format.
        /// </summary>
        /// <param name="credentialInfo">byte</param>
        /// <returns>string</returns>
        public string GetCredentialInfoStr(byte credentialInfo)
        {
            string credentialState = "";

            // Only the four exact lock and presence combinations are named. Any other byte,
            // including the 0xA0 or 0x50 presence forms, reads as "Unknown".
            if (credentialInfo == Convert.ToByte(
                A71chCredentialStateP2.CREDENTIAL_UNLOCKED | A71chCredentialStateP2.CREDENTIAL_ABSENT))
            {
                credentialState = "Unlocked And Absent";
            }
            else if (credentialInfo == Convert.ToByte(
                A71chCredentialStateP2.CREDENTIAL_UNLOCKED | A71chCredentialStateP2.CREDENTIAL_INITIALIZED))
            {
                credentialState = "Unlocked And Initialized";
            }
            else if (credentialInfo == Convert.ToByte(
                A71chCredentialStateP2.CREDENTIAL_LOCKED | A71chCredentialStateP2.CREDENTIAL_ABSENT))
            {
                credentialState = "Locked And Absent";
            }
            else if (credentialInfo == Convert.ToByte(
                A71chCredentialStateP2.CREDENTIAL_LOCKED | A71chCredentialStateP2.CREDENTIAL_INITIALIZED))
            {
                credentialState = "Locked And Initialized";
            }
            else
            {
                credentialState = "Unknown";
            }

            return credentialState;
        }

        /// <summary>
        /// Function to return the STR_DEV_ID Flag in human readable format.
        /// </summary>
        /// <param name="isCertGenerated">byte</param>
        /// <param name="uniqueDevId">byte</param>
        /// <returns>string</returns>
        public string GetStrDevCertIdStr(byte isCertGenerated, byte uniqueDevId)
        {
            // A zero isCertGenerated wins over uniqueDevId.
            if(isCertGenerated == 0)
            {
                return "Unused";
            }

            if(uniqueDevId != 0)
            {
                return "Device ID";
            }
            else
            {
                return "Serial Number File";
            }
        }

        /// <summary>
        /// Function to return the Sign Key event or
        /// an empty array if the signing key property is invalid
        /// Prevents writing empty signing keys to the settings file
        /// that are later parsed in the PNR/JTAGQs
        /// </summary>
        public byte[] GetSignKey(byte[] signKey)
        {
            // a sign key should have at least one byte that is not zero
            for (int ctr = 0; ctr < signKey.Length; ctr++)
            {
                if (signKey[ctr] != 0)
                {
                    return signKey;
                }
            }
            // An all-zero or empty key is replaced by a single zero byte, so a caller cannot tell
            // which case it was.
            return new byte[1];
        }

        /// <summary>
        /// Function to return the certificate or an empty
        /// array if the certificate is not found.
        /// Prevents writing empty certificates to the settings file
        /// Prevents crash when certificate is not found
        /// </summary>
        public byte[] GetCertificate(string certName, List<ObsariaA71DataP2.ObsariaA71ChCertificateEntry> certificatesEntries)
        {
            ObsariaA71DataP2.ObsariaA71ChCertificateEntry matchingCertEntry = certificatesEntries.Find(x => x.Name == certName);
            if (null == matchingCertEntry)
            {
                // A missing certificate gives a single zero byte, not null. Find returns the first
                // entry whose name matches.
                return new byte[1];
            }
            return matchingCertEntry.Data;
        }

        /// <summary>
        /// Function to return the number of user certificates stored
        /// in the SentriX
        /// Default value is 2: 0x09 device cert and 0x05 Keypair cert
        /// If the SentriX still has an active 0x05 second keypair, do not
        /// include it in the count
        /// </summary>
        public int GetNumberOfCerts(List<ObsariaA71DataP2.ObsariaA71ChCertificateEntry> certificatesEntries, bool ProvisionKeypair1AndDevcert)
        {
            if (ProvisionKeypair1AndDevcert)
            {
                // One certificate is added to the count when ProvisionKeypair1AndDevcert is set,
                // and two otherwise.
                return certificatesEntries.Count + 1;
            }
            return certificatesEntries.Count + 2;
        }

        /// <summary>
        /// Function to return the source of the keypair.
        /// </summary>
        /// <param name="eccKeypairSource">A71chEccKeyPairSource</param>
        /// <returns>string</returns>
        public string GetEccKeypairStatusStr(A71chEccKeyPairSource eccKeypairSource)
        {
            string keypairState = "";

            if(eccKeypairSource == A71chEccKeyPairSource.KEYPAIR_GENERATE_IN_DEVICE)
            {
                keypairState = "Generated by Device";
            }
            else if(eccKeypairSource == A71chEccKeyPairSource.KEYPAIR_GENERATE_IN_HSM_PER_DEVICE)
            {
                keypairState = "Generated by SentriX HSM and then Injected into Module";
            }
            else
            {
                keypairState = "Unprovisioned";
            }

            return keypairState;
        }

        /// <summary>
        /// Function to return the key provided by OEM.
        /// </summary>
        /// <param name="keyOption">byte</param>
        /// <returns>string</returns>
        public string GetEccPublicKeyProvidedByOemStr(byte keyOption)
        {
            // Any value other than 1 or 2 reads as unprovisioned.
            if (1 == keyOption)
            {
                return "Yes";
            }
            else if (2 == keyOption)
            {
                return "No and provisioned with random value";
            }

            return "No and unprovisioned";
        }

        /// <summary>
        /// Function to return the ECC public key.
        /// </summary>
        /// <param name="keyOption">byte</param>
        /// <param name="key">byte[]</param>
        /// <returns>byte[]</returns>
        public byte[] GetEccPublicKey(byte keyOption, byte[] key)
        {
            // Option 0 returns one zero byte. Options 1, 2 and any other value return the key as
            // given.
            if (0 == keyOption)
            {
                return new byte[1];
            }

            return key;
        }

        /// <summary>
        /// Function to Wrap the transport key in accordance with RFC3394
        /// @param plain_text -- 16 bytes array that will be wrapped
        /// @param key -- 16 bytes key to be used to wrap the plain_text
        /// @param cypher_text -- output cypher text array
        /// @return A71chApduErrorCodeP2
        /// </summary>
        /// <param name="key">byte[]</param>
        /// <param name="plainText">byte[]</param>
        /// <param name="cypherText">out byte[]</param>
        /// <param name="i2CA71chData">ObsariaA71chData</param>
        /// <returns>A71chApduErrorCodeP2</returns>
        public A71chApduErrorCodeP2 WrapTransportKeyRfc3394(int dutId, byte[] key, byte[] plainText, out byte[] cypherText, ObsariaA71DataP2 i2CA71ChData)
        {
            A71chApduErrorCodeP2 status = A71chApduErrorCodeP2.ERROR_OK;
            cypherText = new byte[24];
            
            // Only a 16-byte key and 16-byte plain text are accepted. Any other size, or null,
            // returns ERROR_INVALID_PARAMETER and leaves cypherText all zero.
            if (((null == plainText) || (plainText.Length != 16)) ||
                ((null == key) || (key.Length != 16)))
            {
                status = A71chApduErrorCodeP2.ERROR_INVALID_PARAMETER;
                return status;
            }

            // A starts at the RFC 3394 default initial value.
            byte[] A = { 0xa6, 0xa6, 0xa6, 0xa6, 0xa6, 0xa6, 0xa6, 0xa6 };
            byte[][] R = new byte[2][];
            R[0] = new byte[8];
            R[1] = new byte[8];

            // initialize 'R' with 16bytes of plain text (Break into blocks of 8)...
            Array.Copy(plainText, 0, R[0], 0, 8);
            Array.Copy(plainText, 8, R[1], 0, 8);

            // RFC 3394 wrap with n = 2 blocks: six rounds of two steps give t = 1..12, and the
            // result is A || R[0] || R[1], 24 bytes for a 16-byte input.
            for (long j = 0; j < 6; j++)
            {
                for (long i = 0; i < 2; i++)
                {
                    long t = (2 * j) + i + 1;

                    byte[] data = new byte[A.Length + R[i].Length];
                    A.CopyTo(data, 0);
                    R[i].CopyTo(data, A.Length);
                    byte[] B;                    
                    try 
                    {
                        // Each step encrypts the 16-byte block A || R[i] through the host service.
                        // Any exception stops the wrap and returns ERROR_INVOKE_PROVIDE_CHIP_DATA,
                        // leaving cypherText as 24 zero bytes.
                        B = AES_Encrypt( dutId,
                                        key,
                                        ConstantsP2.SCP_ALL_ONES,
                                        data,
                                        0,                                            
                                        1,i2CA71ChData
                                    );
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(" DUT{0}: Error while calling InvokeProvideChipData (AES_Encrypt TranspKey), {1}", dutId, ex.Message);
                        status = A71chApduErrorCodeP2.ERROR_INVOKE_PROVIDE_CHIP_DATA;
                        return status;
                    }

                    // Split the ciphertext into a upper and lower half
                    Array.Copy(B, 0, A, 0, 8);
                    Array.Copy(B, 8, R[i], 0, 8);

                    // Calculate the new A with xor of t (t = 8 * n + i for i = 1 to 48
                    // Need jank variables since arrays are passed by reference
                    byte[] newA = new byte[8];
                    byte[] bigEndianT;

                    Array.Copy(A, 0, newA, 0, 8);
                    Array.Reverse(newA);
                    // The 8-byte A is read as a big-endian 64-bit integer and XORed with t.
                    // BitConverter is little-endian here, so both reverses are needed; without
                    // them t would land in the first byte instead of the last.
                    bigEndianT = BitConverter.GetBytes(BitConverter.ToInt64(newA, 0) ^ t);
                    Array.Reverse(bigEndianT);
                    Array.Copy(bigEndianT, 0, A, 0, 8);
                }
            }

            Array.Copy(A, 0, cypherText, 0, 8);
            Array.Copy(R[0], 0, cypherText, 8, 8);
            Array.Copy(R[1], 0, cypherText, 16, 8);

            return status;
        }
    }
}
