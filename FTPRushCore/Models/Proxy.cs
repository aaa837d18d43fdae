/*
 * Describes one proxy for a site's connection and keeps its password in JSON only as Base64:
 * Password is ignored by the serializer, OnSerializingMethod fills PasswordBase64 before writing
 * and OnDeserializedMethod restores Password after reading.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;
using System.Text;

namespace FTPRushCore.Models
{
    public class Proxy
    {
        public string Name { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }

        [JsonIgnore]
        public string Password { get; set; }
        public string PasswordBase64 { get; set; }
        public ProxyType Type { get; set; }

        public Proxy()
        {
            Type = ProxyType.HTTP;
            Host = string.Empty;
            Port = 0;
            Username = string.Empty;
            Password = string.Empty;
        }

        /// <summary>
        /// Shallow copy: each property value is copied as it stands into a new object.
        /// </summary>
        public Proxy Clone()
        {
            return (Proxy)this.MemberwiseClone();
        }

        /// <summary>
        /// Compares Type, Host, Port and Username only, so entries that differ just in Name or
        /// Password count as the same; proxy must not be null.
        /// </summary>
        public bool IsSameProxy(Proxy proxy)
        {
            if(Type == proxy.Type
                && Host == proxy.Host && Port == proxy.Port
                && Username == proxy.Username)
            {
                return true;
            }

            return false;
        }

        [OnSerializing]
        internal void OnSerializingMethod(StreamingContext context)
        {
            try
            {
                // A null Password makes GetBytes throw, and the empty catch then keeps the earlier
                // PasswordBase64.
                Byte[] passwordBytes = System.Text.Encoding.Default.GetBytes(Password);
                PasswordBase64 = Convert.ToBase64String(passwordBytes);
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
                // A missing or malformed PasswordBase64 throws here, leaving Password as the
                // constructor set it, an empty string.
                Byte[] passwordBytes = Convert.FromBase64String(PasswordBase64);
                Password = System.Text.Encoding.Default.GetString(passwordBytes);
            }
            catch 
            {
                
            }
        }
    }
}
