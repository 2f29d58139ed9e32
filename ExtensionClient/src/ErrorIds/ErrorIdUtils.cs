namespace ExtensionClient.ErrorIds
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Converts FlashCORE error codes to and from an Int32, and to and from a string containing the type test and the
    /// enumeration value emitted as text.
    /// </summary>
    /// <remarks>
    /// Recommend NOT using this in application code. Use .Enum.ToString() instead to get the test and error description as a string.
    /// Use ErrorIdUtils only for interpreting results where the test and error code are emitted as a string, as they are,
    /// conveniently, in SMARTS_FC.Messages.ErrorId.StatusText.
    /// </remarks>
    public static class ErrorIdUtils
    {
        /// <summary>
        /// The number of bits allocated for the error code, which is the lower 12 bits of the number.
        /// The bits above hold the facility.
        /// </summary>
        public const byte ERROR_CODE_BIT_COUNT = 12;

        // Two-way facility mapping tables
        private static readonly Dictionary<string, Type> _facilityTypesFromFacilityName = new Dictionary<string, Type>();
        /// <summary>
        /// Facility values and names must be unique across every enum in this namespace. The Add
        /// calls below throw on a duplicate.
        /// </summary>
        private static readonly Dictionary<byte, Type> _facilityTypesFromFacilityValue = new Dictionary<byte, Type>();
        private static readonly Dictionary<string, byte> _facilityValuesFromFacilityName = new Dictionary<string, byte>();
        private static readonly Dictionary<byte, string> _facilityNamesFromFacilityValue = new Dictionary<byte, string>();

        /// <summary>
        /// Any failure here, a missing attribute or a duplicate key, fails the type initializer, so
        /// every later use of ErrorIdUtils throws.
        /// </summary>
        static ErrorIdUtils()
        {
            // Discover all Facilities and build the two-way mapping tables
            foreach (var facilityType in typeof(ErrorIdUtils).Assembly.GetTypes().Where(t => t.IsEnum && t.Namespace == typeof(ErrorIdUtils).Namespace))
            {
                // Every enum in this namespace must carry FacilityAttribute. Enums meant to stay
                // outside this scheme, such as AlbeRoOperationStatus, must live in another
                // namespace.
                var facilityAttr = facilityType.GetCustomAttributes(typeof(FacilityAttribute), false).FirstOrDefault() as FacilityAttribute;

                if (facilityAttr == null)
                {
                    throw new InvalidErrorIdException(string.Format("'{0}' does not have a Facility attribute", facilityType.FullName));
                }

                // The name key comes from ErrorCodeDeclarationAttribute when present, otherwise
                // from the enum's type name. The numeric key always comes from FacilityAttribute.
                var facilityName = GetFacility(facilityType);
                byte facilityValue = facilityAttr.Value;
                _facilityTypesFromFacilityName.Add(facilityName, facilityType);
                _facilityTypesFromFacilityValue.Add(facilityValue, facilityType);
                _facilityValuesFromFacilityName.Add(facilityName, facilityValue);
                _facilityNamesFromFacilityValue.Add(facilityValue, facilityName);
            }
        }

        /// <summary>
        /// Convert an enumeration value to the corresponding Int32 error code.
        /// </summary>
        /// <param name="e">Enumeration value.</param>
        /// <returns>Error code Int32 corresponding to lower 12 bits of argument.</returns>
        public static int ToInt(this Enum e)
        {
            var facility = GetFacility(e.GetType());

            if (!_facilityValuesFromFacilityName.ContainsKey(facility))
            {
                throw new InvalidErrorIdException(string.Format("'{0}' is not a valid error ID", e));
            }

            // Facility goes in the bits above 12 and the member's value in the low 12. Example:
            // ManagedSystems.SystemNotManaged is facility 1, member 6, so (1 << 12) | 6 = 4102. A
            // member value above 4095 would spill into the facility bits.
            return (_facilityValuesFromFacilityName[facility] << ERROR_CODE_BIT_COUNT) | Convert.ToInt32(e);
        }

        /// <summary>
        /// Convert an enumeration value to string: FacilityName.EnumValueName for use in cultivating error translations.
        /// </summary>
        /// <param name="e">Enumeration value.</param>
        /// <returns>String corresponding to the enumeration value.</returns>
        public static string ToErrorString(this Enum e)
        {
            // Gives e.g. "ManagedSystems.SystemNotManaged", which FromString parses back. Throws
            // on a null argument.
            return string.Format("{0}.{1}", GetFacility(e), e);
        }

        /// <summary>
        /// Converts an enum literal name to an Enum.
        /// </summary>
        /// <param name="errorIdStr">
        /// The string containing the facility name and the enumeration name.
        /// e.g., "FlashCORE.AdapterMaintenance".
        /// </param>
        /// <returns>The enumeration value corresponding to the string.</returns>
        /// <remarks> Exceptions are squelched in favor of returning null </remarks>
        public static Enum ToErrorId(this string errorIdStr)
        {
            if (string.IsNullOrWhiteSpace(errorIdStr))
            {
                return null;
            }

            // Surrounding whitespace is dropped so padded status text still parses.
            errorIdStr = errorIdStr.Trim();

            try
            {
                return FromString(errorIdStr);
            }
            catch (Exception)
            {
                // No logging, no spitting exceptions back at you, we just try to convert and return null on failure.
            }

            return null;
        }

        /// <summary>
        /// Converts an Int32 back to the corresponding enumeration value.
        /// </summary>
        /// <param name="val">Input int to interpret.</param>
        /// <returns>Enumeration corresponding to passed-in int.</returns>
        public static Enum FromInt(int val)
        {
            // Only 8 facility bits are read, matching the byte facility value. Example: 4102 >> 12
            // = 1, and 4102 & 0xFFF = 6.
            byte facilityValue = (byte)((val >> ERROR_CODE_BIT_COUNT) & 0xFF);
            int errorValue = val & ((1 << ERROR_CODE_BIT_COUNT) - 1);

            if (!_facilityNamesFromFacilityValue.ContainsKey(facilityValue))
            {
                throw new InvalidErrorIdException(string.Format("Failed to convert from int: {0}", val));
            }

            // Enum.ToObject does not check that the member exists, so an unknown low part returns
            // an undefined value of the right type.
            return (Enum)Enum.ToObject(_facilityTypesFromFacilityValue[facilityValue], errorValue);
        }

        /// <summary>
        /// The counterpart to ErrorIdUtils.ToErrorString.
        /// Can convert any valid error code into an enumeration that exactly matches the type and title of the enumeration.
        /// </summary>
        /// <param name="val">The string to convert.</param>
        /// <returns>Enumeration value.</returns>
        public static Enum FromString(string val)
        {
            return FromStringHelper(null, val);
        }

        /// <summary>
        /// Can convert any valid error code into an enumeration that exactly matches the type and title of the enumeration
        /// provided it is provided the enumeration type.
        /// For code requiring a specific enumeration, this is preferred, as
        /// the literal description won't drift in the enumeration and cause issues.
        /// </summary>
        /// <typeparam name="T">Error ID enumeration type</typeparam>
        /// <param name="val">Value to convert.</param>
        /// <returns>Enumeration value corresponding to input string.</returns>
        public static Enum FromStringToType<T>(string val)
        {
            // The facility text before the dot is ignored and only the name is parsed against T.
            return FromStringHelper(typeof(T), val);
        }

        /// <summary>
        /// Obtain the facility of the specified enum value.
        /// </summary>
        /// <param name="literal">Label to obtain facility for.</param>
        /// <returns>Facility string (or enum type name if type unattributed).</returns>
        public static string GetFacility(Enum literal)
        {
            if (literal == null)
            {
                throw new InvalidErrorIdException("Null literal");
            }

            return GetFacility(literal.GetType());
        }

        public static string GetFacility(Type type)
        {
            var facility = GetFacilityAttribute(type);

            if (facility != null)
            {
                return facility.FacilityName;
            }

            return type.Name;
        }

        public static ErrorCodeDeclarationAttribute GetFacilityAttribute(Type type)
        {
            return type.GetCustomAttributes(typeof(ErrorCodeDeclarationAttribute), false).FirstOrDefault() as ErrorCodeDeclarationAttribute;
        }

        /// <summary>
        /// Throws InvalidErrorIdException for every failure. ToErrorId relies on this to return
        /// null.
        /// </summary>
        private static Enum FromStringHelper(Type preferredType, string val)
        {
            if (string.IsNullOrEmpty(val))
            {
                throw new InvalidErrorIdException("Cannot convert from blank error id");
            }

            // Protect against string inputs like nonsense enmpty strings
            // e.g. "" or " " or ".A" or "B."
            string[] parts = val.Split('.', '+');

            // Splitting on '.' or '+' means anything after the second segment is ignored, e.g.
            // "A.B.C" parses B.
            if (parts.Length < 2)
            {
                throw new InvalidErrorIdException(string.Format("Expected dotted enum string value (e.g. FlashCORE.None), but was: '{0}'", val));
            }

            string facility = parts[0];
            string code = parts[1];
            // The facility lookup is case-sensitive, and so is Enum.Parse below. Enum.Parse also
            // accepts numeric text such as "FlashCORE.3".
            var type = preferredType ?? (_facilityTypesFromFacilityName.ContainsKey(facility) ? _facilityTypesFromFacilityName[facility] : null);

            if (type == null)
            {
                throw new InvalidErrorIdException(string.Format("Unknown facility '{0}', failed to convert from '{1}'", facility, val));
            }

            try
            {
                return (Enum)Enum.Parse(type, code);
            }
            catch (Exception)
            {
                throw new InvalidErrorIdException(string.Format("Error code literal '{0}' not found in type '{1}', failed to convert from '{2}'", code, facility, val));
            }
        }
    }
}
