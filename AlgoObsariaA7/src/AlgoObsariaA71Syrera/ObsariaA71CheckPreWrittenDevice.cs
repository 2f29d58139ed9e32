/*
 * Checks whether a device already holds a factory keypair at index 0 and, when it should, reads
 * that factory state into a shared data object before provisioning. Run picks the path from the
 * job process setting. It first decodes credential info through CheckKeypair1Status. When keypair
 * 1 is not to be provisioned, it then reads the one-byte entry count, fetches the lookup table
 * just below address 0x1000 and parses it. It also derives the device certificate limit and copies
 * both certificates and the factory public key. All results go into the ObsariaA71DataP2 instance
 * given to the constructor. Outside the provision-and-log job, a failure disables the module and
 * throws a ViperException.
 */
using AlgoFoundation;
using AlgoI2CPhy;
using AlgoObsariaA7;
using DataIO.Logger;
using System;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;
using System.Reflection;
using ViperExceptions;

namespace AlgoObsariaA71Syrera
{
    using static AlgoObsariaA7.ErrorMessages;
    using static AlgoObsariaA7.A7000Parameters;

    /// <summary>
    /// Acts on one DUT, identified by _parms.DutId, and sends every device command through the
    /// injected command object. All instance fields are references supplied to the constructor.
    /// </summary>
    public class ObsariaA71CheckPreWrittenDevice : IRun, IOperation
    {
        /// <summary>
        /// Static and shared by all instances. Errors are written here even when no exception
        /// follows, as in the provision-and-log job.
        /// </summary>
        protected readonly static DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        //members
        private AlgoObsariaA7.A7000Parameters _parms;
        private IAlgoI2CApi _api;
        protected AlgoObsariaA7.ObsariaA71CHApduCommandsP2 _obsariaA71chCommands;
        /// <summary>
        /// Shared result object. Run reads Features.ProvisionKeypair1AndDevcert and
        /// initialLookupTableNumEntries from it. Run writes the table copy, certificate offsets and
        /// sizes, entry counts, certificate bytes and public key into it.
        /// </summary>
        private AlgoObsariaA7.ObsariaA71DataP2 _i2CA71chData;
        private AlgoObsariaA7.ObsariaA71chSmartCardP2 _obsariaSmartCard;
        private AlgoObsariaA7.ObsariaA71CHHelperP2 _obsariaA71chHelper;

        /// <summary>
        /// Only stores references; no device command is sent until Run is called.
        /// </summary>
        public ObsariaA71CheckPreWrittenDevice(IAlgoI2CApi api, AlgoObsariaA7.A7000Parameters parameters, AlgoObsariaA7.ObsariaA71DataP2 i2CA71chData, AlgoObsariaA7.ObsariaA71chSmartCardP2 obsariaSmartCard, AlgoObsariaA7.ObsariaA71CHHelperP2 ObsariaA71chHelper, AlgoObsariaA7.ObsariaA71CHApduCommandsP2 commands)
        {
            _i2CA71chData = i2CA71chData;
            _parms = parameters;
            _api = api;
            // This assignment has no effect, because the Enabled setter discards the value.
            Enabled = true;
            _obsariaA71chCommands = commands;
            _obsariaSmartCard = obsariaSmartCard;
            _obsariaA71chHelper = ObsariaA71chHelper;
        }

        #region IOperation Implementation

        /// <summary>
        /// Gets the value indicating if the operation is optional.
        /// </summary>
        public bool Optional
        {
            get { return false; }
        }

        /// <summary>
        /// Gets and sets the value that enables/disables an operation.
        /// </summary>
        public bool Enabled
        {
            // The getter returns true whatever has been assigned.
            get { return true; }
            set { }
        }

        /// <summary>
        /// Gets the display name for the operation.
        /// </summary>
        public string Name
        {
            get { return "OBSARIA A71CH Check if the Device is Pre-Written."; }
        }

        /// <summary>
        /// Gets the value which determines if the operation changes the device state during execution.
        /// </summary>
        public bool ModifiesDevice
        {
            get { return false; }
        }
        #endregion

        /// <summary>
        /// Reads one byte at GP data offset 0xFFF and treats it as the number of lookup table
        /// entries, so the count lies between 0 and 255.
        /// </summary>
        private A71chApduErrorCodeP2 LkpTblNumberOfEntries(out uint numEntriesLkpTbl)
        {
            byte[] entriesToRead;
            var err = _obsariaA71chCommands.GetGpDataCommand(out entriesToRead, _parms.DutId, 0xFFF, 0x01);
            // The byte is taken before err is examined. Run discards the count whenever err is not
            // ERROR_OK.
            numEntriesLkpTbl = entriesToRead[0];

            return err;
        }

        //GETs the LookupTable
        private A71chApduErrorCodeP2 GetLookupTable(uint numEntriesLkpTbl, out byte[] lookupTable)
        {
            // Fewer than two entries cannot hold the two certificate entries that ParseLookupTable
            // checks for. No read is attempted, and lookupTable is left null.
            if (numEntriesLkpTbl < 2)
            {
                lookupTable = null;
                return A71chApduErrorCodeP2.ERROR_TOO_LESS_LOOKUP_TABLE_ENTRIES;
            }

            //calculate lookup table buffer size based on the number of FILE entries
            ushort bufferSize = (ushort)(2 + (numEntriesLkpTbl * 6));
            // The table ends at 0x1000 and holds six bytes per entry plus two trailing bytes.
            // Example: 3 entries give bufferSize = 2 + 18 = 20, and the read starts at 0x1000 - 20
            // = 0x0FEC.
            ushort lkpTableOffset = (ushort)(0x1000 - bufferSize);

            return _obsariaA71chCommands.GetGpDataCommand(out lookupTable, _parms.DutId, lkpTableOffset, bufferSize);
        }

        /// <summary>
        /// Sets DevCertMaxSize from the highest end address (offset plus length) among the first
        /// initialLookupTableNumEntries entries, so that shared count must be set beforehand. When
        /// keypair 1 is to be provisioned, it returns OK at once and leaves DevCertMaxSize
        /// unchanged. The numEntriesLkpTbl argument only guards the minimum of two; the loop count
        /// comes from the shared object.
        /// </summary>
        private A71chApduErrorCodeP2 UpdateDevCertMaxSize(byte[] lookupTable, ushort numEntriesLkpTbl)
        {
            int maxSpace = 0;
            int lttLen = lookupTable.Length;
            if (_i2CA71chData.Features.ProvisionKeypair1AndDevcert == true)
                return A71chApduErrorCodeP2.ERROR_OK;
            
            if (numEntriesLkpTbl < 2 || lookupTable == null)
            {
                return A71chApduErrorCodeP2.ERROR_TOO_LESS_LOOKUP_TABLE_ENTRIES;
            }
            byte offset = 3;
            for (int i = 0; i < _i2CA71chData.initialLookupTableNumEntries; i++)
            {
                // Each entry is 6 bytes, read backwards from the table end: offset 3 points at the
                // low byte of objOffset, and objLength sits two bytes further back.
                var objOffset = (lookupTable[lttLen - (offset)] + (lookupTable[lttLen - (offset + 1)] << 8));
                var objLength = (lookupTable[lttLen - (offset + 2)] + (lookupTable[lttLen - (offset + 3)] << 8));
                // objOffset and objLength are summed, not subtracted. The result is treated
                // as the highest address any initial entry reaches, so the device certificate
                // limit covers every entry.
                var spaceUsed = objLength + objOffset;
                // Example: entries at 0x0100 with length 0x0200 and at 0x0400 with length 0x0100
                // reach 0x0300 and 0x0500, so maxSpace ends at 0x0500 before alignment.
                if (maxSpace < (spaceUsed))
                {
                    maxSpace = spaceUsed;
                }
                // Moves six bytes back, to the entry nearer the start of the buffer.
                offset += 6;
            }
            // Alignment is left to the helper. Run later passes the resulting value to
            // IsCredentialInfoLocked.
            _i2CA71chData.DevCertMaxSize = _obsariaA71chHelper.GetChunkAlignedAddr(maxSpace);
            return A71chApduErrorCodeP2.ERROR_OK;
        }

        /// <summary>
        /// This function retrieves the required information, using GetGpDataCommand and GetCredentialInfo commands, from a pre-provisioned device. 
        /// In this function the "InitialLookupTable" contents are recorded! This information is required, during provisioning, to delete all entries on the provision Lookup Table.
        /// </summary>
        /// <param name="lookupTable">The lookup table byte array</param>
        /// <param name="certSize">The total size of the DevCert</param>
        /// <param name="certOffset">The offset (from the start of the device) of the DevCert</param>
        /// <param name="gwCertSize">The total size of the GwCert</param>
        /// <param name="gwCertOffset">The offset (from the start of the device) of the GwCert</param>
        /// <param name="certEntries">Returns the number of cert entries in the lookup table</param>
        /// <param name="dataEntries">Returns the number of lkp entries in the lookuptable</param>
        /// <param name="firstTwoEntriesAreCerts">Indicates if the first two entries in the LookupTable are certificates</param>
        /// <returns>An A71CHApduErrorCodeP2</returns>
        private A71chApduErrorCodeP2 ParseLookupTable(byte[] lookupTable, out uint certSize, out uint certOffset, out uint gwCertSize, out uint gwCertOffset, out int certEntries, out int dataEntries, out bool firstTwoEntriesAreCerts)
        {
            int i;
            int lttLen = lookupTable.Length;
            gwCertOffset = gwCertOffset = certOffset = certSize = gwCertSize = 0;
            certEntries = dataEntries = 0;
            firstTwoEntriesAreCerts = false;
            byte offset = 3;

            //We need at least 14 bytes to read DevCert and GwCert Size and Offset
            if (lookupTable == null || lttLen < 14)
                return A71chApduErrorCodeP2.ERROR_TOO_LESS_LOOKUP_TABLE_ENTRIES;

            // Byte len-8 is the type byte of the last entry and len-14 that of the entry before
            // it. Both must be 0x09, the value the loop below counts as a certificate. Because the
            // table is walked from its end, these are the entries this method calls the first two.
            firstTwoEntriesAreCerts = (((lookupTable[lttLen - 8]) == 0x09) && ((lookupTable[lttLen - 14]) == 0x09));

            // Find CertOffset
            certOffset = lookupTable[(lookupTable.Length) - 0x03];
            certOffset = certOffset + (((uint)(lookupTable[(lookupTable.Length) - 0x04])) << 8);

            // Find CertSize
            certSize = lookupTable[(lookupTable.Length) - 0x05];
            certSize = certSize + (((uint)(lookupTable[(lookupTable.Length) - 0x06])) << 8);

            // Find GwCert Offset
            gwCertOffset = lookupTable[(lookupTable.Length) - 0x09];
            gwCertOffset = gwCertOffset + (((uint)(lookupTable[(lookupTable.Length) - 0x0A])) << 8);

            // Find GwCert Size
            gwCertSize = lookupTable[(lookupTable.Length) - 0x0B];
            gwCertSize = gwCertSize + (((uint)(lookupTable[(lookupTable.Length) - 0x0C])) << 8);

            //Count the number of certificates and LookupTableEntries (LST) that are present on the pre-provisioned device's LUT
            offset = 3;
            for (i = 0; i < _i2CA71chData.initialLookupTableNumEntries; i++)
            {   //if it's a certificate
                if ((lookupTable[lttLen - (offset + 5)]) == 0x09)
                {
                    certEntries++;
                }
                else if ((lookupTable[lttLen - (offset + 5)]) == 0x0A)
                {
                    dataEntries++;
                }
                else
                {
                    return A71chApduErrorCodeP2.ERROR_INCORRECT_LOOKUP_TABLE;
                }
                offset += 6;
            }
            return A71chApduErrorCodeP2.ERROR_OK;
        }

        /// <summary>
        /// Decodes byte 1 of the credential info. Low nibble 0xF means keypair 1 is locked; high
        /// nibble 0x5 means it is initialized. Example: 0x5F sets both flags, 0x50 only
        /// initialized, 0x0F only locked. On command failure, both outputs stay false and the error
        /// is returned.
        /// </summary>
        private A71chApduErrorCodeP2 CheckKeypair1Status(out bool keypair1Locked, out bool keypair1Initialized)
        {
            keypair1Locked = keypair1Initialized = false;
            var err = A71chApduErrorCodeP2.ERROR_OK;

            err = _obsariaA71chCommands.GetCredentialInfoCommand(out var creInfoParams, _parms.DutId);
            if (err != A71chApduErrorCodeP2.ERROR_OK)
            {
                return err;
            }
            keypair1Locked = ((creInfoParams[1] & 0x0F) == 0x0F ? true : false);
            keypair1Initialized = ((creInfoParams[1] & 0xF0) == 0x50 ? true : false);

            return err;
        }

        public void Run()
        {
            ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Entering {1}.", _parms.DutId, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name);
            
            // In the provision-and-log job these flags are forced. The keypair check below then
            // demands an existing initialized and locked keypair, and the lookup table read path
            // runs.
            if (_parms.JobProcess == (int)JobProcessStatus.PROVISION_AND_LOG)
            {
                //Assume that keypair1 could not be provisioned at first.
                _i2CA71chData.Features.ProvisionKeypair1AndDevcert = false;
                //Any previously provisioned device needs to have both of its certificates read out.
                _i2CA71chData.Features.LogAndReadDevice = true;
            }

            // Any other job process value makes Run return without sending any command.
            if (_parms.JobProcess == (int)JobProcessStatus.CHECK_PREVIOUSLY_PROV_DEVICE
                || _parms.JobProcess == (int)JobProcessStatus.PROVISION_AND_LOG)
            {
                A71chApduErrorCodeP2 err = A71chApduErrorCodeP2.ERROR_OK;

                bool kp1_locked, kp1_initialized;
                err = CheckKeypair1Status(out kp1_locked, out kp1_initialized);
                if (err != A71chApduErrorCodeP2.ERROR_OK)
                {
                    // The specific command error is replaced by ERROR_UNEXPECTED_COMMAND_RESPONSE,
                    // so the thrown message does not carry the original code.
                    err = A71chApduErrorCodeP2.ERROR_UNEXPECTED_COMMAND_RESPONSE;
                    Logger.Error(" DUT{0}: ObsariaA71chCheckPreWrittenDevice - GetCredentialInfoCommand command failure! ", _parms.DutId);
                }
                else if (_i2CA71chData.Features.ProvisionKeypair1AndDevcert == true
                    && (kp1_initialized == true || kp1_locked == true))
                {
                    //Error device already written.
                    err = A71chApduErrorCodeP2.ERROR_DEVICE_KEYPAIR1_ALREADY_WRITTEN;
                    Logger.Error(" DUT{0}: ObsariaA71chCheckPreWrittenDevice - The Device comes already written with Keypair at index 0, or Keypair is Locked at index 0. kp1Provisioned={1} kp1Locked={2} ", _parms.DutId, kp1_initialized, kp1_locked);
                }
                else if (_i2CA71chData.Features.ProvisionKeypair1AndDevcert == false
                    && (kp1_initialized == false || kp1_locked == false))
                {
                    //Error device not written.
                    err = A71chApduErrorCodeP2.ERROR_DEVICE_KEYPAIR1_NOT_WRITTEN;
                    Logger.Error(" DUT{0}: Keypair at index 0 is missing or is not Locked! kp1Provisioned={1} kp1Locked={2} ", _parms.DutId, kp1_initialized, kp1_locked);
                }
                else
                {
                    byte[] creInfoParams;
                    
                    // Factory data is read only on the pre-provisioned path. With
                    // ProvisionKeypair1AndDevcert true, execution goes straight to the credential
                    // lock check.
                    if (_i2CA71chData.Features.ProvisionKeypair1AndDevcert == false)
                    {
                        uint numOfEntriesRead;
                        err = LkpTblNumberOfEntries(out numOfEntriesRead);
                        if (err != A71chApduErrorCodeP2.ERROR_OK)
                        {
                            err = A71chApduErrorCodeP2.ERROR_UNEXPECTED_COMMAND_RESPONSE;
                            Logger.Error(" DUT{0}: ObsariaA71chCheckPreWrittenDevice ERROR executing LkpTblNumberOfEntries ", _parms.DutId);
                            goto exit;
                        }

                        if (numOfEntriesRead < 2)
                        {
                            err = A71chApduErrorCodeP2.ERROR_TOO_LESS_LOOKUP_TABLE_ENTRIES;
                            Logger.Error(" DUT{0}: LookupTable has less than 2 entries! DevCert and GwCert must be present on Watson device. ", _parms.DutId);
                            goto exit;
                        }

                        // Stored before the table is fetched, because ParseLookupTable and
                        // UpdateDevCertMaxSize both loop over this shared count rather than a
                        // parameter.
                        _i2CA71chData.initialLookupTableNumEntries = (ushort)numOfEntriesRead;

                        // Run the GetGpData comand to get LUT data on the device.
                        byte[] lookupTable;
                        err = GetLookupTable(numOfEntriesRead, out lookupTable);
                        if (err != A71chApduErrorCodeP2.ERROR_OK)
                        {
                            Logger.Error(" DUT:{0} ObsariaA71chCheckPreWrittenDevice ERROR executing GetLookupTable ", _parms.DutId);
                            goto exit;
                        }

                        //variable that will hold the cert and its respective offset
                        uint certSize;
                        uint certOffset;
                        uint gwCertSize;
                        uint gwCertOffset;
                        int certEntries;
                        int dataEntries;
                        bool firstTwoEntriesAreCerts;

                        // GetLookupTable has reported OK at this point, so a null buffer is
                        // treated as an empty table.
                        if (lookupTable == null)
                        {
                            err = A71chApduErrorCodeP2.ERROR_TOO_LESS_LOOKUP_TABLE_ENTRIES;
                            Logger.Error(" DUT{0}: Pre-Provisined Device - Empty LookupTable! ", _parms.DutId);
                            goto exit;
                        }

                        err = ParseLookupTable(lookupTable, out certSize, out certOffset, out gwCertSize, out gwCertOffset, out certEntries, out dataEntries, out firstTwoEntriesAreCerts);
                        if (err != A71chApduErrorCodeP2.ERROR_OK)
                        {
                            Logger.Error(" DUT{0}: ObsariaA71chCheckPreWrittenDevice ERROR executing GetLookupTable.", _parms.DutId);
                            goto exit;
                        }

                        if (firstTwoEntriesAreCerts == false)
                        {
                            err = A71chApduErrorCodeP2.ERROR_INCORRECT_LOOKUP_TABLE;
                            Logger.Error(" DUT{0}: Pre-Provisined Device - LookupTable doesn't have certificates into its firts 2 entries! ", _parms.DutId);
                            goto exit;
                        }

                        //save contents to the global lookup table host buffer
                        _i2CA71chData.InitialLookupTable = new byte[lookupTable.Length];
                        // The shared object gets its own array with the full table, including the
                        // two trailing bytes.
                        System.Array.Copy(lookupTable, _i2CA71chData.InitialLookupTable, lookupTable.Length);

                        // Each value was built from two bytes, so the int casts cannot overflow.
                        _i2CA71chData.CertSize = (int)certSize;
                        _i2CA71chData.CertOffset = (int)certOffset;

                        _i2CA71chData.GwCertSize = (int)gwCertSize;
                        _i2CA71chData.GwCertOffset = (int)gwCertOffset;

                        _i2CA71chData.initialCertNumEntries = certEntries;

                        _i2CA71chData.initialDataNumEntries = dataEntries;

                        // Must come after initialLookupTableNumEntries is set. On this path
                        // ProvisionKeypair1AndDevcert is false, so the maximum is actually
                        // computed.
                        err = UpdateDevCertMaxSize(lookupTable, _i2CA71chData.initialLookupTableNumEntries);
                        if (err != A71chApduErrorCodeP2.ERROR_OK)
                        {
                            Logger.Error(" DUT{0}: ObsariaA71chCheckPreWrittenDevice Error! UpdateDevCertMaxSize Failed! ", _parms.DutId);
                            goto exit;
                        }

                        //  Read factory Device Certificate
                        var certData = new byte[certSize];
                        // Uses the offset and size parsed from the last table entry. The ushort
                        // casts lose nothing, because both values came from two bytes.
                        err = _obsariaA71chCommands.GetGpDataCommand(out certData, _parms.DutId, (ushort)certOffset, (ushort)certSize);
                        if (err != A71chApduErrorCodeP2.ERROR_OK)
                        {
                            Logger.Error(" DUT{0}: ObsariaA71chCheckPreWrittenDevice Error! GetGpDataCommand Failed for Device Certificate! ", _parms.DutId);
                            goto exit;
                        }

                        _i2CA71chData.ObsariaFactoryDevCertData = new byte[certSize];
                        // Array.Copy throws, instead of returning an error code, if the returned
                        // buffer is shorter than certSize.
                        Array.Copy(certData, _i2CA71chData.ObsariaFactoryDevCertData, certSize);

                        //  Read Gateway Certificate:
                        var gwCertData = new byte[gwCertSize];
                        err = _obsariaA71chCommands.GetGpDataCommand(out gwCertData, _parms.DutId, (ushort)gwCertOffset, (ushort)gwCertSize);
                        if (err != A71chApduErrorCodeP2.ERROR_OK)
                        {
                            Logger.Error(" DUT{0}: ObsariaA71chCheckPreWrittenDevice Error! GetGpDataCommand Failed for Gateway Certificate! ", _parms.DutId);
                            goto exit;
                        }

                        _i2CA71chData.ObsariaFactoryGwCertData = new byte[gwCertSize];
                        Array.Copy(gwCertData, _i2CA71chData.ObsariaFactoryGwCertData, gwCertSize);

                        // Read the public key part of key pair #0 so that during the actual provisioning the same keypair can be reused as key pair #1
                        byte[] factoryKeypair;
                        // Requests key pair index 0, the slot the log messages in Run call keypair
                        // 1.
                        err = _obsariaA71chCommands.GetKeyPairCommand(out factoryKeypair, _parms.DutId, 0);
                        if (A71chApduErrorCodeP2.ERROR_OK != err)
                        {
                            Logger.Error(" DUT{0}: Reading public key portion of keypair #0 failed.", _parms.DutId);
                            goto exit;
                        }

                        _i2CA71chData.ObsariaFactoryDevPublicKey = new byte[64];
                        // The first byte of the returned key data is skipped and the next 64 are
                        // kept, so the response must be at least 65 bytes long.
                        Array.Copy(factoryKeypair, 1, _i2CA71chData.ObsariaFactoryDevPublicKey, 0, 64);
                    }

                    // In the provision-and-log job the credential lock check is skipped
                    // completely.
                    if (_parms.JobProcess != (int)JobProcessStatus.PROVISION_AND_LOG)
                    {
                        // Start Credential Information checks
                        err = _obsariaA71chCommands.GetCredentialInfoCommand(out creInfoParams, _parms.DutId);
                        if (err != A71chApduErrorCodeP2.ERROR_OK)
                        {
                            Logger.Error(" DUT{0}: ObsariaA71chCheckPreWrittenDevice Error! GetCredentialInfoCommand Failed! ", _parms.DutId);
                            goto exit;
                        }
                        // On the pre-provisioned path, DevCertMaxSize was just computed. Otherwise
                        // it holds whatever the shared object already carried.
                        if (_obsariaA71chHelper.IsCredentialInfoLocked(creInfoParams, _parms.DutId, _i2CA71chData.Features.ProvisionKeypair1AndDevcert, _i2CA71chData.DevCertMaxSize))
                        {
                            Logger.Error(" DUT{0}: ObsariaA71chCheckPreWrittenDevice Error! Cannot proceed with provisioning. One of the Security Objects is locked", _parms.DutId);
                            err = A71chApduErrorCodeP2.ERROR_SECURITY_OBJECT_IS_LOCKED;
                            goto exit;
                        }
                    }
                }
                // Every failure above reaches this point, by goto or by falling through the first
                // branches. In the provision-and-log job, an error is only logged and Run returns
                // normally. Otherwise the module is disabled and an exception naming err is
                // thrown.
                exit:
                if ((A71chApduErrorCodeP2.ERROR_OK != err)
                    && (_parms.JobProcess != (int)JobProcessStatus.PROVISION_AND_LOG))
                {
                    // A failure to disable the module is only logged; the exception below is
                    // thrown either way.
                    if (A71chApduErrorCodeP2.ERROR_OK != _obsariaA71chCommands.PutModuleInUnsableState(_parms.DutId))
                        Logger.Error(" DUT{0}: Error! Failed to put module in unsuable state after an error has been detected during ObsariaA71chCheckPreWrittenDevice.", _parms.DutId);
                    throw new ViperException(ErrorCodes.OperationFailed, string.Format("DUT{0}: ObsariaA71chCheckPreWrittenDevice failed with error code {1}", _parms.DutId, err));
                }
            }
        }


        #region Not implemented Methods

        /// <summary>
        /// Returns false without inspecting or adding to the errors collection; Test below behaves
        /// the same.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Put and Get return null, and PutData and GetData return empty arrays, whatever their
        /// input.
        /// </summary>
        public string Put(string cmd)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public byte[] PutData(byte[] data)
        {
            return new byte[0];
        }

        public byte[] GetData(byte[] data)
        {
            return new byte[0];
        }

        /// <summary>
        /// Reports that this operation is run serially.
        /// </summary>
        public bool RunSerial
        {
            get { return true; }
        }
        #endregion

    }
}
