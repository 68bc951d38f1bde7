/*
 * Maps the timeStamp element of a configuration section to typed properties for a timestamp
 * service URL, user name and password. The password lives in one of two attributes: a plain one
 * filled in by hand, and an encrypted one holding the AES ciphertext as Base64. Reading
 * TimestampPassword prefers the plain attribute and otherwise decrypts the encrypted one. Writing
 * it encrypts the value into the encrypted attribute and blanks the plain one, so assigning the
 * property to itself moves a hand-entered password into encrypted form.
 */
using Quatenix.Log;
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;

namespace Configuration
{
    /// <summary>
    /// TimeStamp configuration form the application configuration file.
    /// </summary>
    public class TimeStampConfiguration : ConfigurationElement
    {
        /// <summary>
        /// Both accessors of TimestampPassword decode these from Base64 as the AES key and IV, so
        /// encryption and decryption use the same pair; changing either one leaves already stored
        /// encrypted passwords unreadable.
        /// </summary>
        private const string passwordKey = "nuI1jDLC1i1o/VCYPx2ynGmKLb/YeSYEfPEYaqhJEMw=";
        private const string passwordIV = "tGNAPuMsJqO8gxjBmyqBrE==";

        /// <summary>
        /// Help message
        /// </summary>
        [ConfigurationProperty("help", DefaultValue = 
            "BITTE FÜLLEN SIE DIE FELDER timestampUser UND timeStampPassword " + 
            "MIT DEN WERTEN GEMÄß IHRES BESTÄTIGUNGSSCHREIBENS AUS. " + 
            "DAS PASSWORT WIRD DANN IN FOLGE NACH DER ERSTMALIGEN " +
            "BENUTZUNG AUTOMATISCH VERSCHLÜSSELT")]
        public string Help { get;  private set; }

        /// <summary>
        /// Store the user timestamp.
        /// </summary>
        [ConfigurationProperty("timestampUrl", IsRequired = true, DefaultValue = "https://timestamp.example:10318")]
        [RegexStringValidator(@"\w+:\/\/[\w.]+\S*")]
        public string TimestampUrl
        {
            get { return (string)this["timestampUrl"]; }
            set { this["timestampUrl"] = value; }
        }
        

        /// <summary>
        /// Store the user name associated with the timestamp service.
        /// </summary>
        [ConfigurationProperty("timestampUser", IsRequired = true)]
        public string TimestampUser
        {
            get { return (string)this["timestampUser"]; }
            set { this["timestampUser"] = value; }
        }

        /// <summary>
        /// Store the plain password for the timestamp user.
        /// </summary>
        [ConfigurationProperty("timestampPassword", IsRequired = true)]
        public string TimestampPasswordPlain
        {
            get { return (string)this["timestampPassword"]; }
            private set { this["timestampPassword"] = value; }
        }

        [ConfigurationProperty("timestampPasswordEncrypted", IsRequired = true)]
        public string TimestampPasswordEncrypted
        {
            get { return (string)this["timestampPasswordEncrypted"]; }
            private set { this["timestampPasswordEncrypted"] = value; }
        }

        public string TimestampPassword
        {
            get
            {
                // A non-empty plain value wins, even if an encrypted value is also present.
                if (TimestampPasswordPlain != null && TimestampPasswordPlain != "")
                {
                    return TimestampPasswordPlain;
                }
                if (TimestampPasswordEncrypted != "")
                {
                    var encrypted = System.Convert.FromBase64String(TimestampPasswordEncrypted);
                    var aes = System.Security.Cryptography.Aes.Create();
                    aes.Key = System.Convert.FromBase64String(passwordKey);
                    aes.IV = System.Convert.FromBase64String(passwordIV);
                    using (var memoryStream = new System.IO.MemoryStream(encrypted))
                    {
                        using (var cryptoStream = new CryptoStream(memoryStream, aes.CreateDecryptor(), CryptoStreamMode.Read))
                        {
                            using (var reader = new StreamReader(cryptoStream))
                            {
                                // The StreamReader turns the decrypted bytes back into text,
                                // mirroring the StreamWriter used by the setter.
                                return reader.ReadToEnd();
                            }
                        }
                    }
                }
                return "";
            }

            set 
            {
                // Null or empty clears both attributes, and the getter then returns an empty
                // string.
                if (value == "" || value == null)
                {
                    TimestampPasswordEncrypted = "";
                    TimestampPasswordPlain = "";
                    return;
                }
                var aes = System.Security.Cryptography.Aes.Create();
                aes.Key = System.Convert.FromBase64String(passwordKey);
                aes.IV = System.Convert.FromBase64String(passwordIV);
                using (var memoryStream = new System.IO.MemoryStream())
                {
                    using (var cryptoStream = new CryptoStream(memoryStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        using (var writer = new StreamWriter(cryptoStream))
                        {
                            // Disposing the writer also closes the CryptoStream, which writes the
                            // final padded block. Only after that does ToArray hold the complete
                            // ciphertext. With the default PKCS7 padding, an 8-character ASCII
                            // password becomes 16 bytes, which is 24 Base64 characters.
                            writer.Write(value);
                        }
                        TimestampPasswordEncrypted = System.Convert.ToBase64String(memoryStream.ToArray());
                        // Blanking the plain value makes later reads go through decryption.
                        TimestampPasswordPlain = "";
                    }
                }
            }
        }
    }
}
