/*
 * Builds a lookup table that describes the device's memory ranges and certificates, writes it at
 * the top of the module's 4096-byte shared data area, reads it back to verify it, and in job mode
 * can freeze it. Run first checks the settings: the object type string must parse, it must give
 * one entry per memory range, and the range count must not exceed the maximum the helper allows.
 * It then works out the reserved device-certificate length, has the helper build the table bytes,
 * and rejects a table that would overlap the memory ranges or certificates. Each step stores its
 * result in one error code, and later steps run only while that code is ERROR_OK. If a step fails,
 * Run throws at the end, and in job mode it first tries to make the module unusable; a successful
 * freeze adds the table's offset and length to the shared chunk list.
 */
using System;
using System.Collections.ObjectModel;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

using AlgoI2CPhy;
using AlgoFoundation;

namespace AlgoObsariaA7
{
    //-------------------------------------------------------------------------
    //Class <ObsariaA71chProgramLookupTableP2>
    //---------------------------
    //-------------------------------------------------------------------------
    public class ObsariaA71chProgramLookupTableP2 : IRun
    {
        
        /// <summary>
        /// Sends the set, get and freeze commands for the shared data area, and the unusable-state
        /// command.
        /// </summary>
        private ObsariaA71CHApduCommandsP2 _obsariaA71ChCommands;
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        /// <summary>
        /// Shared per-device data: memory ranges, certificate entries, product properties,
        /// features, certificate sizes, the initial lookup table and its counts, and the chunk list
        /// that is extended after a freeze.
        /// </summary>
        private ObsariaA71DataP2 _i2CA71chData;
        private ObsariaA71chSmartCardP2 _obsariaSmartCard;
        /// <summary>
        /// Supplies the ObjectType setting string that is parsed into one object type per memory
        /// range.
        /// </summary>
        private readonly ObsariaA71chDataObjectOperationP2 _dataObjOperation;

        public ObsariaA71chProgramLookupTableP2(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71DataP2 i2CA71chData, ObsariaA71chSmartCardP2 obsariaSmartCard, ObsariaA71chDataObjectOperationP2 dataObjOperation, ObsariaA71CHApduCommandsP2 commands)
        {
            _i2CA71chData = i2CA71chData;
            _parms = parameters;
            _api = api;
            Enabled = true;
            _obsariaSmartCard = obsariaSmartCard;
            _dataObjOperation = dataObjOperation;
            _obsariaA71ChCommands = commands;
        }

        #region IOperation Members
      
        //---------------------------------------------------------------------
        //Attribute <Optional>        
        //-------------------------------
        //---------------------------------------------------------------------
        public bool Optional { get { return false; } }

        //---------------------------------------------------------------------
        //Attribute <Enabled>        
        //-------------------------------
        //---------------------------------------------------------------------
        public bool Enabled
        {
            // Enabled always reads true, and assignments are discarded, so this property never
            // switches the step off.
            get { return true; }
            set { }
        }


        //---------------------------------------------------------------------
        //Attribute <Name>        
        //-------------------------------
        //---------------------------------------------------------------------
        public string Name { get { return "OBSARIA A71CH Program Lookup Table"; } }

        //---------------------------------------------------------------------
        //Attribute <ModifiesDevice>        
        //-------------------------------
        //---------------------------------------------------------------------
        public bool ModifiesDevice { get { return true; } }

        //---------------------------------------------------------------------
        //Function <Run>       
        //-------------------------------
        /// <summary>
        /// Run the provisioning step
        /// </summary>        
        //---------------------------------------------------------------------
        public void Run()
        {
            // The work runs in job mode only when the LOOKUP_TABLE_LENGTH product property is
            // nonzero, and it always runs in enrollment mode; in any other mode Run does nothing.
            if ((_parms.JobProcess == (int)A7000ProvisioningModeP2.E_PROVISIONING_MODE_JOB && _i2CA71chData.ObsariaA71ChProductProperties[(int)ObsariaA71ChProductPropertiesIndexP2.LOOKUP_TABLE_LENGTH] != 0) || _parms.JobProcess == (int)A7000ProvisioningModeP2.E_PROVISIONING_MODE_ENROLLMENT)
            {
                // The code starts as ERROR_OK and is changed only on failure paths or by command
                // results, so the final check throws only when some step failed.
                A71chApduErrorCodeP2 retApduError = A71chApduErrorCodeP2.ERROR_OK;
                ObsariaA71CHHelperP2 helper = new ObsariaA71CHHelperP2();
                A71chObjectTypeP2[] objectTypeArray;

                // The parsed array is read further down only when parsing returned ERROR_OK, which
                // the else-if order below guarantees.
                retApduError = helper.ParseObjectTypeString(out objectTypeArray, _dataObjOperation.ObjectType);

                if (A71chApduErrorCodeP2.ERROR_OK != retApduError)
                {
                    // The parser's own code is replaced by one setting error, so the exception
                    // reports an invalid object type setting.
                    retApduError = A71chApduErrorCodeP2.ERROR_INVALID_SETTING_OBJECT_TYPE;
                    Logger.Error("DUT{0}: Wrong format of 'Object Type' settings. Please update DMS job.", _parms.DutId);
                }//if (A71chApduErrorCodeP2.ERROR_OK != retApduError)
                else if (_i2CA71chData.MemoryRangeEntries.Count != objectTypeArray.Length)
                {
                    // Example: three memory ranges with an object type string that parses into two
                    // entries fail here.
                    retApduError = A71chApduErrorCodeP2.ERROR_INVALID_SETTING_OBJECT_TYPE;
                    Logger.Error("DUT{0}: Number of 'Static Data' and 'Serialized Data' not equal to number of memory ranges from 'Object Type' setting. Please update DMS job.", _parms.DutId);
                }//else if (_i2CA71chData.MemoryRangeEntries.Count != objectTypeArray.Length)
                else if (_i2CA71chData.MemoryRangeEntries.Count > helper.GetMaxNumberOfMemoryRanges(_parms.JobProcess, _i2CA71chData.CertificatesEntries.Count, _i2CA71chData.Features.ProvisionKeypair1AndDevcert, _i2CA71chData.initialLookupTableNumEntries))
                {
                    // The helper's maximum depends on the job mode, the number of certificate
                    // entries, the key pair 1 and device certificate feature, and the number of
                    // initial lookup table entries.
                    retApduError = A71chApduErrorCodeP2.ERROR_MAX_NUMBER_OF_MEMORY_RANGES;
                    Logger.Error("DUT{0}: Exceeded maximum number of 'Static Data' and 'Serialized data'. Please update DMS job.", _parms.DutId);
                }//else if (_i2CA71chData.MemoryRangeEntries.Count > helper.GetMaxNumberOfMemoryRanges(...))
                else
                {
                    // Size of the shared data area; the table is placed so that it ends exactly at
                    // this boundary.
                    const int MAX_SHARED_DATA_LENGTH = 4096;
                    // Accepted values of the RESERVED_DEV_CERT_MEM_LENGTH property: 1 takes the
                    // helper's reserved length for CertSize, 2 takes CertSize as it is, and any
                    // other value is an invalid setting.
                    const byte DEVICE_CERT_LENGTH_RESERVED_INDEX = 1;
                    const byte DEVICE_CERT_LENGTH_NON_RESERVED_INDEX = 2;
                    byte[] Contents;
                    // Stays 0 unless the device-certificate block below sets it.
                    int reservedAreaLength = 0;
                    // The reserved certificate length only matters when the device certificate is
                    // provisioned in job mode. Otherwise it stays 0 when the table is built.
                    // The table lists the certificates in the job that writes them, which the
                    // helper knows as job mode: the Program job of the driver.
                    int certificateJob = _parms.JobProcess == ProductionJob.Program ? (int)A7000ProvisioningModeP2.E_PROVISIONING_MODE_JOB : _parms.JobProcess;
                    // In enrollment mode, or with the device-certificate feature off, this block
                    // is skipped, so the length stays 0 and the code stays OK.
                    if (certificateJob == (int)A7000ProvisioningModeP2.E_PROVISIONING_MODE_JOB && _i2CA71chData.Features.ProvisionKeypair1AndDevcert == true)
                    {
                        Byte deviceCertReservedAreaLengthProperty = _i2CA71chData.ObsariaA71ChProductProperties[(int)ObsariaA71ChProductPropertiesIndexP2.RESERVED_DEV_CERT_MEM_LENGTH];

                        if (DEVICE_CERT_LENGTH_RESERVED_INDEX == deviceCertReservedAreaLengthProperty)
                        {
                            // The reserved length is derived from CertSize by the helper and must
                            // not exceed DevCertMaxSize.
                            reservedAreaLength = helper.GetReservedCertLen(_i2CA71chData.CertSize);
                            if (reservedAreaLength > _i2CA71chData.DevCertMaxSize)
                            {
                                retApduError = A71chApduErrorCodeP2.ERROR_INVALID_CERT_SIZE;
                                Logger.Error(" DUT{0}: Out of boundary device certificate length {1} due to reserved length " , _parms.DutId, reservedAreaLength);
                            }//if (reservedAreaLength > _i2CA71chData.DevCertMaxSize)
                        }//if (DEVICE_CERT_LENGTH_RESERVED_INDEX == deviceCertReservedAreaLengthProperty)
                        else if (DEVICE_CERT_LENGTH_NON_RESERVED_INDEX == deviceCertReservedAreaLengthProperty)
                        {
                            // Here the table records the actual certificate size, with no reserved
                            // padding.
                            reservedAreaLength = _i2CA71chData.CertSize;
                        }//else if (DEVICE_CERT_LENGTH_NON_RESERVED_INDEX == deviceCertReservedAreaLengthProperty)
                        else
                        {
                            // The property held neither 1 nor 2, so no certificate length can be
                            // chosen.
                            retApduError = A71chApduErrorCodeP2.ERROR_INVALID_PARAMETER;
                            Logger.Error(" DUT{0}: Invalid configuration for lookup table length {1} of device identity certificate", _parms.DutId, deviceCertReservedAreaLengthProperty);
                        }//else 
                    }//if (_parms.JobProcess == (int)A7000ProvisioningModeP2.E_PROVISIONING_MODE_JOB && _i2CA71chData.Features.ProvisionKeypair1AndDevcert == true)

                    // The table is built and written only if the certificate length step
                    // succeeded.
                    if(retApduError == A71chApduErrorCodeP2.ERROR_OK)
                    {
                        // Fills Contents from the memory ranges, their object types, the reserved
                        // length, the certificate entries and the initial table data;
                        // certificateJob decides whether certificates are listed. The initial
                        // counts are cast to byte, so values above 255 keep only their low 8 bits.
                        helper.SetGpStorageLookupTable(out Contents, _i2CA71chData.MemoryRangeEntries, objectTypeArray, reservedAreaLength, _i2CA71chData.CertificatesEntries, certificateJob, _i2CA71chData.Features.ProvisionKeypair1AndDevcert, _i2CA71chData.initialLookupTableNumEntries, (byte)_i2CA71chData.initialCertNumEntries, (byte)_i2CA71chData.initialDataNumEntries, _i2CA71chData.InitialLookupTable);

                        // The table's start address, 4096 minus its length, is passed so the
                        // helper can check that no memory range or certificate area sized by
                        // DevCertMaxSize reaches into it.
                        if (helper.IsLookupTableOverlap(MAX_SHARED_DATA_LENGTH - Contents.Length, _i2CA71chData.MemoryRangeEntries, _i2CA71chData.CertificatesEntries,_i2CA71chData.DevCertMaxSize))
                        {
                            Logger.Error(" DUT{0}: Overlap detected between memory ranges and lookup table ", _parms.DutId);
                            retApduError = A71chApduErrorCodeP2.ERROR_OFFSET_OUT_OF_BOUND;
                        }//if (helper.IsLookupTableOverlap(MAX_SHARED_DATA_LENGTH - Contents.Length, _i2CA71chData.MemoryRangeEntries, _i2CA71chData.CertificatesEntries,_i2CA71chData.DevCertMaxSize))
                        else
                        {
                            ushort Length = (ushort)Contents.Length;
                            // Example: a 200-byte table gives offset 4096 - 200 = 3896, so it
                            // fills bytes 3896 to 4095.
                            ushort offset = (ushort)(MAX_SHARED_DATA_LENGTH - Length);
                            
                            // Offset and length are sent as 16-bit values together with the table
                            // bytes.
                            retApduError = _obsariaA71ChCommands.SetGpDataCommand(_parms.DutId, Contents, offset, Length);

                            // Filled only by the read-back below.
                            byte[] setGpDataContent;

                            if (A71chApduErrorCodeP2.ERROR_OK != retApduError)
                            {
                                Logger.Error(" DUT{0}: Error! Filling in GP lookup table array failed with error {1} ", _parms.DutId, retApduError);
                            }//if (A71chApduErrorCodeP2.ERROR_OK != retApduError)
                            else
                            {
                                // Reads back the same offset and length that were just written.
                                retApduError = _obsariaA71ChCommands.GetGpDataCommand(out setGpDataContent, _parms.DutId, offset, Length);

                                if(A71chApduErrorCodeP2.ERROR_OK == retApduError)
                                {
                                    // A mismatch means the device does not hold the intended
                                    // table, even though the write returned OK.
                                    if(helper.CompareArrays(setGpDataContent,Contents) == false)
                                    {
                                        retApduError = A71chApduErrorCodeP2.ERROR_GP_DATA_VALIDATION_FAILED;

                                        Logger.Error(" DUT{0}: Verify lookup table content failed",_parms.DutId);
                                    }
                                    else
                                    {
                                        // Freezing happens only in job mode and only when the
                                        // LOCK_LOOKUP_TABLE property is nonzero; enrollment never
                                        // freezes the table.
                                        if (_parms.JobProcess == (int)A7000ProvisioningModeP2.E_PROVISIONING_MODE_JOB && _i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.LOCK_LOOKUP_TABLE)] != 0)
                                        {                                    
                                            // This command takes offset and length before the DUT
                                            // id, an argument order that differs from the set and
                                            // get calls.
                                            retApduError = _obsariaA71ChCommands.FreezeGPDataCommand(offset,Length, _parms.DutId);
                                            if(A71chApduErrorCodeP2.ERROR_OK != retApduError)
                                            {
                                                 Logger.Error(" DUT{0}: Freezing Lookup Table failed", _parms.DutId);
                                            }
                                            else
                                            {
                                                 // The frozen region is recorded only after the
                                                 // freeze succeeded, as an offset and length in the
                                                 // shared chunk list.
                                                 _i2CA71chData.gpStorageChunksOffsetAndLength.Add( new ObsariaA71DataP2.ObsariaA71ChGpStorageChunksOffsetAndLength{offset = offset, length = Length});
                                            }
                                        }//if (_parms.JobProcess == (int)A7000ProvisioningModeP2.E_PROVISIONING_MODE_JOB && _i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.LOCK_LOOKUP_TABLE)] != 0)

                                    }//else
                                }//if(A71chApduErrorCodeP2.ERROR_OK == retApduError)
                                else
                                {
                                    // The read command's own error code is kept, so the exception
                                    // reports it.
                                    Logger.Error(" DUT{0}: Failed reading back lookup table content", _parms.DutId);
                                }//else
                   
                            }//if (A71chApduErrorCodeP2.ERROR_OK != retApduError)//else
                 
                        }//else
                    
                    }//if(retApduError == A71chApduErrorCodeP2.ERROR_OK)

                }//else

                // The block is entered only in job or enrollment mode, so every failure reaches
                // one of these two branches; only job mode tries to make the module unusable
                // first.
                if (A71chApduErrorCodeP2.ERROR_OK != retApduError && _parms.JobProcess == (int)A7000ProvisioningModeP2.E_PROVISIONING_MODE_JOB)
                {
                    // Whether this recovery succeeds only affects logging; the exception below is
                    // thrown either way.
                    if(A71chApduErrorCodeP2.ERROR_OK != _obsariaA71ChCommands.PutModuleInUnsableState(_parms.DutId))
                    {
                        Logger.Error(" DUT{0}: Error! Failed to put module in unsuable state after an error has been detected during ObsariaA71chProgramLookupTableP2.",_parms.DutId);
                    }

                    // All failures use the data block corruption code; the message carries the
                    // specific error code.
                    throw new ViperException(ErrorCodes.AlgoErr_DataBlockCorruption, string.Format(" DUT{0}: Programming lookup table failed with error code {1}", _parms.DutId, retApduError));
                }//if (A71chApduErrorCodeP2.ERROR_OK != retApduError)
                else if (A71chApduErrorCodeP2.ERROR_OK != retApduError && _parms.JobProcess == (int)A7000ProvisioningModeP2.E_PROVISIONING_MODE_ENROLLMENT)
                {
                    // In enrollment mode the module is left as it is before the exception is
                    // thrown.
                    throw new ViperException(ErrorCodes.AlgoErr_DataBlockCorruption, string.Format(" DUT{0}: Programming lookup table failed with error code {1}", _parms.DutId, retApduError));
                }//if (A71chApduErrorCodeP2.ERROR_OK != retApduError)
            }//if ( (_parms.JobProcess == (int)A7000ProvisioningModeP2.E_PROVISIONING_MODE_JOB && _i2CA71chData.ObsariaA71ChProductProperties[(int)ObsariaA71ChProductPropertiesIndexP2.LOOKUP_TABLE_LENGTH] != 0) || _parms.JobProcess == (int)A7000ProvisioningModeP2.E_PROVISIONING_MODE_ENROLLMENT)
        }

        //---------------------------------------------------------------------
        //Function <Validate>        
        //-------------------------------
        //---------------------------------------------------------------------
        public bool Validate(Collection<DriverValidationError> errors) { return false; }
        //-------------------------------

        //---------------------------------------------------------------------
        //Function <Test>        
        //-------------------------------
        //---------------------------------------------------------------------
        public bool Test(Collection<DriverValidationError> errors) { return false; }
        //-------------------------------

        //---------------------------------------------------------------------
        //Function <Put>        
        //-------------------------------
        //---------------------------------------------------------------------
        public string Put(string cmd) { return null; }
        //-------------------------------

        //---------------------------------------------------------------------
        //Function <Get>        
        //-------------------------------
        //---------------------------------------------------------------------
        public string Get(string msg) { return null; }

        //---------------------------------------------------------------------
        //Function <PutData>        
        //-------------------------------
        //---------------------------------------------------------------------        
        public byte[] PutData(byte[] data) { return new byte[0]; }

        //---------------------------------------------------------------------
        //Function <GetData>        
        //-------------------------------
        //---------------------------------------------------------------------        
        public byte[] GetData(byte[] data) { return new byte[0]; }

        //---------------------------------------------------------------------
        //Function <RunSerial>        
        //-------------------------------
        //---------------------------------------------------------------------        
        public bool RunSerial { get { return true; } }

        #endregion

        /// <summary>
        /// One static logger is shared by all instances of this class.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }//class
}//namespace
