/*
 * Builds and parses JSON messages for script calls and converts between byte arrays and hex
 * strings. Call arguments become ASCII JSON bytes, and call flags become a JSON object with a
 * context number and three booleans. A binary response is split into a 4-byte context and a JSON
 * body, and both end up merged into one dictionary.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;

namespace AlgoObsariaA7
{
    class SentriXScriptRpcFormatter
    {
        private readonly JavaScriptSerializer _jss;

        public SentriXScriptRpcFormatter()
        {
            _jss = new JavaScriptSerializer();
        }

        /// <summary>
        /// BitConverter produces "0A-1B", and removing the dashes gives "0A1B".
        /// </summary>
        public string ConvertByteArrayToHexString(byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", "");
        }

        /// <summary>
        /// Parses two hex digits at a time. "0A1B" gives 0A 1B, or 1B 0A when reversed. An
        /// odd-length string throws at its last single digit.
        /// </summary>
        public byte[] ConvertHexStringToByteArray(string data, bool reverse)
        {
            int length = data.Length;
            byte[] hexValue = new byte[length / 2];

            for (int i = 0; i < length; i += 2)
            {
                hexValue[i / 2] = Convert.ToByte(data.Substring(i, 2), 16);
            }

            if (reverse)
            {
                Array.Reverse(hexValue);
            }

            return hexValue;
        }

        /// <summary>
        /// Produces {"script":name} with an "args" array added only when arguments are given. ASCII
        /// encoding turns any non-ASCII character into '?'.
        /// </summary>
        public byte[] FormatScriptCallArgs(string scriptName, object[] args = null)
        {
            Dictionary<string, object> scriptCallArgs = new Dictionary<string, object>()
            {
                { "script", scriptName }
            };

            if (args != null)
                scriptCallArgs.Add("args", args);

            return Encoding.ASCII.GetBytes(_jss.Serialize(scriptCallArgs));
        }

        /// <summary>
        /// With the defaults this gives {"context":65535,"flags":[false,false,false]}. The flags
        /// array is ordered alloc, free, production.
        /// </summary>
        public string FormatScriptCallFlags(bool allocDeviceContext, bool freeDeviceContext, bool productionMode, uint deviceContext = 65535)
        {
            bool[] flags = new bool[] { allocDeviceContext, freeDeviceContext, productionMode };
            var callFlags = new Dictionary<string, object>();
            callFlags.Add("context", deviceContext);
            callFlags.Add("flags", flags);
            return _jss.Serialize(callFlags);
        }

        public string DefaultScriptCallFlags()
        {
            // Default flags (i.e. defined but empty string provided)
            return FormatScriptCallFlags(false, false, false);
        }

        /// <summary>
        /// The cast throws when the JSON is not an object.
        /// </summary>
        public Dictionary<string, object> ParseScriptCallFlagsString(string flagsString)
        {
            return (Dictionary<string, object>)_jss.DeserializeObject(flagsString);
        }

        /// <summary>
        /// Treats the first four bytes as a uint context in machine byte order and the rest as
        /// ASCII JSON. A body that fails to parse or is not an object yields an empty dictionary.
        /// Responses shorter than four bytes throw, and a body that already has a "context" key
        /// makes the final Add throw.
        /// </summary>
        public Dictionary<string, object> FormatScriptResponse(byte[] response)
        {
            uint context = BitConverter.ToUInt32(response, 0);
            string responseData = Encoding.ASCII.GetString(response, 4, response.Length - 4);
            Dictionary<string, object> deserializedResponse;
            try
            {
                deserializedResponse = _jss.DeserializeObject(responseData) as Dictionary<string, object>;
            } 
            catch (Exception)
            {
                deserializedResponse = null;
            }
            if (deserializedResponse == null)
            {
                deserializedResponse = new Dictionary<string, object>();
            }
            deserializedResponse.Add("context", context);
            return deserializedResponse;
        }
    }
}
