/*
 * Stores an SFTP key file path and its password, which reaches JSON only as Base64Password:
 * serialization encodes Password into it and deserialization decodes it back.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;
using System.Text;

namespace FTPRushCore.Models
{
    public class SFTPKeyFile
    {
        public string Path { get; set; }

        [JsonIgnore]
        public string Password { get; set; }
        public string Base64Password { get; set; }

        [OnSerializing]
        internal void OnSerializingMethod(StreamingContext context)
        {
            try
            {
                // Cleared first, so an empty or null Password writes an empty Base64Password
                // instead of an older value.
                Base64Password = String.Empty;
                if (!String.IsNullOrEmpty(Password))
                {
                    Byte[] passwordBytes = System.Text.Encoding.Default.GetBytes(Password);
                    Base64Password = Convert.ToBase64String(passwordBytes);
                }
            }
            catch (Exception ex)
            {

            }
        }

        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            try
            {
                // With no saved value, Password keeps whatever it held, which is null for a new
                // instance.
                if (!String.IsNullOrEmpty(Base64Password))
                {
                    Byte[] passwordBytes = Convert.FromBase64String(Base64Password);
                    Password = System.Text.Encoding.Default.GetString(passwordBytes);
                }
            }
            catch(Exception ex)
            {

            }
        }
    }
}
