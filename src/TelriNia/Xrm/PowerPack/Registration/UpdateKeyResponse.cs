/*
 * Data contract for a JSON answer carrying a success flag, an error message and a new license key.
 */
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;

namespace TelriNia.Xrm.PowerPack.Registration
{
    [DataContract]
    public class UpdateKeyResponse
    {
        [DataMember]
        public bool Success { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }

        [DataMember]
        public string LicenseKey { get; set; }

        /// <summary>
        /// Encodes the string as UTF-8 and reads it with the data-contract JSON serializer; members
        /// absent from the JSON keep their defaults, and null input throws.
        /// </summary>
        public static UpdateKeyResponse DeserializeJSON(string strJSON)
        {
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(strJSON)))
            {
                DataContractJsonSerializer json = new DataContractJsonSerializer(typeof(UpdateKeyResponse));

                return (UpdateKeyResponse)(json.ReadObject(stream));
            }
        }
    }
}
