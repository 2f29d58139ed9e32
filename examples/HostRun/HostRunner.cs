using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using AlgoI2C;
using AlgoI2CPhy;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using EmulatedChip;
using SecureAppliance;
using ViperExceptions;

namespace HostRun
{
    /// <summary>
    /// The host's part of a job, and no more: creates the driver, sets its job settings, hands it
    /// the socket and the appliance, then runs Init, Validate and the job's operations in the
    /// host's order. Each run prints the operations it runs; a failure ends it with exit code 1
    /// and the driver's own message.
    /// </summary>
    public partial class HostRunner
    {
        /// <summary>
        /// I2C address of the A70; the other drivers' part is the A71CH (0x92).
        /// </summary>
        private const byte A70ChipId = 0x90;

        private readonly TextWriter _out;

        public HostRunner(TextWriter output)
        {
            _out = output;
        }

        /// <summary>
        /// Runs the job the options describe on the socket and appliance they name; 0 on success,
        /// 1 on a validation error or a failure.
        /// </summary>
        public int Run(HostOptions options)
        {
            IProvideChipData appliance = options.ApplianceFile == null ? new Appliance() : new Appliance(options.ApplianceFile);
            return Run(options, options.NoChip ? new EmptySocket() : null, appliance);
        }

        /// <summary>
        /// Runs the job the options describe on the given socket, or with null on the emulated
        /// chip of the driver's part (by its ChipId) in the options' chip file, and the given
        /// appliance.
        /// </summary>
        public int Run(HostOptions options, IAlgoI2CApi socket, IProvideChipData appliance)
        {
            BasicI2CAlgo driver = null;
            bool powered = false;
            try
            {
                driver = CreateDriver(options.DriverClass);
                ApplySettings(driver, options.Settings.Where(s => driver.GetType().GetProperty(s.Key) != null));
                driver.I2CApi = socket ?? (driver.ChipId[0] == A70ChipId ? (IAlgoI2CApi)new A70Chip(options.ChipFile) : new A71chChip(options.ChipFile));
                driver.ChipDataProvider = appliance;

                driver.Init();
                SetSecurityData(driver, options, options.Settings.Where(s => driver.GetType().GetProperty(s.Key) == null));

                bool readJob = false;
                if (options.PutCommand != null)
                {
                    string answer = driver.Put(options.PutCommand);
                    _out.WriteLine("Put({0}): {1}", options.PutCommand, answer);
                    readJob = answer == "ok";
                }

                var errors = new Collection<DriverValidationError>();
                bool failed = driver.Validate(ref errors);
                foreach (DriverValidationError error in errors)
                {
                    _out.WriteLine("Validation error: {0}", error);
                }
                if (failed || errors.Count > 0)
                {
                    return 1;
                }
                _out.WriteLine("Validate: no errors");

                if (options.EmptySocketTest)
                {
                    _out.WriteLine("Empty socket: {0}", driver.DoEmptySocketTest());
                    return 0;
                }

                if (driver is IDriverOperationQueue)
                {
                    return RunQueue(driver, options, readJob, ref powered);
                }

                RunOperation(driver.PowerUp);
                powered = true;
                RunOperations(driver.PreRegionOperations);
                RunOperations(driver.PreRegionOperationsSet2);
                foreach (MemoryRegionV3 region in driver.MemoryRegions.OfType<MemoryRegionV3>())
                {
                    string file;
                    if (options.RegionFiles.TryGetValue(region.Name.Trim(), out file))
                    {
                        RunRegion(region, file, readJob);
                    }
                }
                RunOperations(driver.PostRegionOperations);
                RunOperations(driver.PostRegionOperationsSet2);
                powered = false;
                RunOperation(driver.PowerDown);

                _out.WriteLine("Device info: {0}", driver.CollectDeviceInfo());
                return 0;
            }
            catch (ViperException e)
            {
                _out.WriteLine("FAILED: {0}: {1}", e.ErrorCode, e.Message.Trim());
                return 1;
            }
            catch (Exception e) when (e is ArgumentException || e is IOException || e is TargetInvocationException)
            {
                _out.WriteLine("FAILED: {0}", (e.InnerException ?? e).Message);
                return 1;
            }
            finally
            {
                if (powered && driver.PowerDown != null)
                {
                    driver.PowerDown.Run();
                }
            }
        }

        /// <summary>
        /// Creates the driver class of the given full name from the drivers' assembly.
        /// </summary>
        private static BasicI2CAlgo CreateDriver(string className)
        {
            Type type = typeof(AlgoObsariaA7.ObsariaA71chAlgo).Assembly.GetType(className);
            if (type == null || type.IsAbstract || !typeof(BasicI2CAlgo).IsAssignableFrom(type))
            {
                throw new ArgumentException(string.Format("'{0}' is not a driver class", className));
            }
            return (BasicI2CAlgo)Activator.CreateInstance(type);
        }

        /// <summary>
        /// Sets the job settings: JobProcessEnum (a member name of the driver's job enum) and the
        /// properties the driver marks configurable or offers in its job process selection.
        /// </summary>
        private static void ApplySettings(BasicI2CAlgo driver, IEnumerable<KeyValuePair<string, string>> settings)
        {
            foreach (var setting in settings)
            {
                PropertyInfo property = driver.GetType().GetProperty(setting.Key);
                bool offered = property != null && property.CanWrite &&
                    (property.Name == "JobProcessEnum" || property.GetCustomAttributes(typeof(ConfigurableAttribute), true).Any() ||
                    property.GetCustomAttributes(typeof(ProcessAttributesAttribute), true).Any());
                if (!offered)
                {
                    throw new ArgumentException(string.Format("the driver offers no job setting '{0}'", setting.Key));
                }

                Type valueType = property.PropertyType == typeof(Enum) ? property.GetValue(driver).GetType() : property.PropertyType;
                property.SetValue(driver, ConvertValue(setting.Value, valueType));
            }
        }

        private static object ConvertValue(string text, Type type)
        {
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            if (type == typeof(byte[]))
            {
                return Enumerable.Range(0, text.Length / 2).Select(i => Convert.ToByte(text.Substring(i * 2, 2), 16)).ToArray();
            }
            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
        }

        private void RunOperations(IEnumerable<IRun> operations)
        {
            foreach (IRun operation in operations)
            {
                RunOperation(operation);
            }
        }

        private void RunOperation(IRun operation)
        {
            if (operation != null && operation.Enabled)
            {
                _out.WriteLine("Run: {0}", operation.Name);
                operation.Run();
            }
        }

        /// <summary>
        /// Runs a region's operations on its data: in a write job the consuming operations get the
        /// file's bytes, in a read job the producing operations read the whole region into the file.
        /// </summary>
        private void RunRegion(MemoryRegionV3 region, string file, bool readJob)
        {
            foreach (ISliceOperationV3 operation in region.Operations.Where(o => o.Enabled))
            {
                var consumer = operation as IConsumeData;
                var producer = operation as IProduceData;
                if (!readJob && consumer != null)
                {
                    byte[] data = File.ReadAllBytes(file);
                    var slice = new Slice(data.Length / region.SliceSizeBytes, data);
                    _out.WriteLine("Run: {0} {1} ({2} bytes)", region.Name.Trim(), operation.Name, data.Length);
                    consumer.BeginRange(region, 0);
                    consumer.BeginWrite(slice);
                    consumer.EndWrite(slice);
                    consumer.EndRange(new int[0]);
                }
                else if (readJob && producer != null)
                {
                    var slice = new Slice(region.NumSlices, new byte[region.NumSlices * region.SliceSizeBytes]);
                    _out.WriteLine("Run: {0} {1} ({2} bytes)", region.Name.Trim(), operation.Name, slice.Length);
                    producer.BeginRange(region, 0);
                    producer.Read(slice);
                    producer.EndRange(new int[0]);
                    File.WriteAllBytes(file, slice.Data);
                }
            }
        }

        /// <summary>
        /// A run of slices from the start of a region.
        /// </summary>
        private class Slice : IMultiSlice
        {
            public Slice(long numberOfSlices, byte[] data)
            {
                NumberOfSlices = numberOfSlices;
                Data = data;
            }

            public long NumberOfSlices { get; }

            public long Length => Data.Length;

            public long SliceOffset => 0;

            public byte[] Data { get; }
        }
    }
}
