using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using AlgoI2C;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Driver.SpecialFeature;
using SecureAppliance;
using SoftHsm;

namespace HostRun
{
    /// <summary>
    /// The host's part for a driver that hands the host its own operation queue: the security data
    /// of the job's operations, the HSM, the memory ranges of the region files, and the run of the
    /// queue.
    /// </summary>
    public partial class HostRunner
    {
        /// <summary>
        /// After Init: hands the driver the HSM (for a driver that defines its PKCS#11 use cases)
        /// and the memory ranges of its region files, then sets the settings the driver itself does
        /// not offer on the operations and memory regions that offer them as (security) settings. A certificate template
        /// or certificate setting names a file whose bytes become its value; a key setting names a
        /// PEM file (EC key) or a raw key file, which is put into the HSM, and the feature gets the
        /// key's handle and the file's bytes; the appliance gets an HSM user's certificate.
        /// </summary>
        private static void SetSecurityData(BasicI2CAlgo driver, HostOptions options, IEnumerable<KeyValuePair<string, string>> settings)
        {
            var definitions = driver as IDriverUseCaseDefinitions;
            SoftHsmCall hsm = definitions == null ? null : new SoftHsmCall(definitions);
            if (hsm != null)
            {
                driver.HsmCall = hsm;
                var appliance = driver.ChipDataProvider as Appliance;
                if (appliance != null)
                {
                    // The appliance checks device certificates against the signing keys the HSM holds.
                    appliance.HostSigningKeys = hsm.EcPublicKeys;
                }
            }

            foreach (MemoryRegionV3 region in driver.MemoryRegions.OfType<MemoryRegionV3>())
            {
                string file;
                if (driver is IDriverOperationQueue && options.RegionFiles.TryGetValue(region.Name.Trim(), out file))
                {
                    RegionRange range = RegionRange.Parse(file);
                    driver.MemoryRanges.Add(new MemoryRange(range.Offset, range.Length));
                }
            }

            List<object> operations = driver.PreRegionOperations.Concat(driver.PreRegionOperationsSet2)
                .Concat(driver.PostRegionOperations).Concat(driver.PostRegionOperationsSet2).Cast<object>()
                .Concat(driver.MemoryRegions).ToList();
            foreach (var setting in settings)
            {
                var offering = operations.Select(o => o.GetType().GetProperty(setting.Key))
                    .Zip(operations, (property, operation) => new { property, operation })
                    .Where(p => p.property != null && (p.property.GetCustomAttributes(typeof(SecurityConfigurableAttribute), true).Any() ||
                        p.property.GetCustomAttributes(typeof(ConfigurableAttribute), true).Any()))
                    .ToList();
                if (offering.Count == 0)
                {
                    throw new ArgumentException(string.Format("the driver offers no job setting '{0}'", setting.Key));
                }

                foreach (var target in offering)
                {
                    SetSecurityValue(target.property, target.operation, setting.Value, hsm, driver.ChipDataProvider as Appliance);
                }
            }
        }

        private static void SetSecurityValue(PropertyInfo property, object operation, string value, SoftHsmCall hsm, Appliance appliance)
        {
            object feature = property.GetValue(operation);
            var template = feature as CertificateTemplateSpecialFeature;
            var certificate = feature as CertificateSpecialFeature;
            var key = feature as KeySpecialFeature;
            if (template != null)
            {
                template.Value = File.ReadAllBytes(value);
            }
            else if (certificate != null)
            {
                certificate.Value = File.ReadAllBytes(value);
                if (appliance != null && certificate.User == SecurityDataUser.HsmUser)
                {
                    // The HSM user's certificate, the intermediate CA, goes on to the appliance.
                    appliance.IntermediateCaCertificate = (byte[])certificate.Value;
                }
            }
            else if (key != null)
            {
                key.EncryptedData = File.ReadAllBytes(value);
                key.Handle = hsm.ImportKey(key.UseCaseTemplateKey, key.EncryptedData);
            }
            else
            {
                property.SetValue(operation, ConvertValue(value, property.PropertyType));
            }
        }

        /// <summary>
        /// Runs the driver's queue as the host does: power up, each entry's operation or, for an
        /// entry without one, the enabled regions' programming, verifying or reading operations,
        /// power down, then the device info. A write job runs the Program flow, a read job the
        /// Verify flow; a region is enabled when it has a data file.
        /// </summary>
        private int RunQueue(BasicI2CAlgo driver, HostOptions options, bool readJob, ref bool powered)
        {
            List<MemoryRegionV3> regions = driver.MemoryRegions.OfType<MemoryRegionV3>().ToList();
            int[] enabledRegions = Enumerable.Range(0, regions.Count).Where(i => options.RegionFiles.ContainsKey(regions[i].Name.Trim())).ToArray();
            Queue<DriverOperation> queue = ((IDriverOperationQueue)driver)
                .ConstructOperationQueue(readJob ? ExecutionFlowType.Verify : ExecutionFlowType.Program, enabledRegions);

            RunOperation(driver.PowerUp);
            powered = true;
            foreach (DriverOperation entry in queue)
            {
                if (entry.Operation != null)
                {
                    RunOperation(entry.Operation);
                    continue;
                }

                foreach (int index in entry.EnabledRegions)
                {
                    MemoryRegionV3 region = regions[index];
                    RunQueueRegion(region, RegionRange.Parse(options.RegionFiles[region.Name.Trim()]), entry.OperationType);
                }
            }

            powered = false;
            RunOperation(driver.PowerDown);
            _out.WriteLine("Device info: {0}", driver.CollectDeviceInfo());
            return 0;
        }

        /// <summary>
        /// Runs one region's operations of one kind over the file's range: programming is the
        /// region's first consuming operation, verifying its later ones, reading its producing
        /// operations, which write the range into the file.
        /// </summary>
        private void RunQueueRegion(MemoryRegionV3 region, RegionRange range, DriverOperationType type)
        {
            List<ISliceOperationV3> operations = region.Operations.Where(o => o.Enabled).ToList();
            List<IConsumeData> consumers = operations.OfType<IConsumeData>().ToList();
            IEnumerable<ISliceOperation> selected =
                type == DriverOperationType.Programming ? consumers.Take(1) :
                type == DriverOperationType.Verifying ? consumers.Skip(1) :
                operations.OfType<IProduceData>().Cast<ISliceOperation>();
            long startSlice = range.Offset / region.SliceSizeBytes;
            foreach (ISliceOperation operation in selected)
            {
                var consumer = operation as IConsumeData;
                byte[] data = consumer != null ? File.ReadAllBytes(range.File) : new byte[range.Length];
                var slice = new Slice(data.Length / region.SliceSizeBytes, data);
                _out.WriteLine("Run: {0} {1} ({2} bytes at {3})", region.Name.Trim(), operation.Name, data.Length, range.Offset);
                operation.BeginRange(region, startSlice);
                if (consumer != null)
                {
                    consumer.BeginWrite(slice);
                    consumer.EndWrite(slice);
                }
                else
                {
                    ((IProduceData)operation).Read(slice);
                    File.WriteAllBytes(range.File, slice.Data);
                }

                operation.EndRange(new int[0]);
            }
        }

        /// <summary>
        /// A region file and the range it fills: "FILE@OFFSET" is the file's length from OFFSET,
        /// "FILE@OFFSET:LENGTH" (for a file a read job writes) LENGTH bytes from OFFSET; a bare FILE
        /// starts at 0. Numbers are decimal or 0x-prefixed hexadecimal.
        /// </summary>
        private sealed class RegionRange
        {
            public string File;
            public long Offset;
            public long Length;

            public static RegionRange Parse(string text)
            {
                int at = text.LastIndexOf('@');
                var range = new RegionRange { File = at < 0 ? text : text.Substring(0, at) };
                string[] numbers = at < 0 ? new string[0] : text.Substring(at + 1).Split(':');
                range.Offset = numbers.Length > 0 ? Number(numbers[0]) : 0;
                range.Length = numbers.Length > 1 ? Number(numbers[1]) : new FileInfo(range.File).Length;
                return range;
            }

            private static long Number(string text)
            {
                return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                    ? long.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                    : long.Parse(text, CultureInfo.InvariantCulture);
            }
        }
    }
}
