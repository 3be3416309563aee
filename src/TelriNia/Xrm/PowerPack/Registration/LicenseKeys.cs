/*
 * Defines the two byte layouts behind license signing. LicenseInfo is the message that gets
 * hashed. LicenseKey is the stored key, made of an 8-byte binary expiration date followed by the
 * signature and exchanged as base64.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization.Json;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;

namespace TelriNia.Xrm.PowerPack.Registration
{
    public class LicenseInfo
    {
        public Guid OrgId { get; set; }
        public String OrgUniqueName { get; set; }
        public String FeatureCode { get; set; }
        public DateTime ExpirationDate { get; set; }

        /// <summary>
        /// Layout: 16 Guid bytes, then 8 bytes from ToBinary (which also encodes DateTime.Kind),
        /// then UTF-16 little-endian text "FeatureCode|OrgUniqueName". For "F1" and "org" the text
        /// "F1|org" adds 12 bytes, 36 in all. Null strings join as empty.
        /// </summary>
        public byte[] ToByteArray()
        {
            List<byte> lstbyBytes = new List<byte>();
            lstbyBytes.AddRange(this.OrgId.ToByteArray());
            lstbyBytes.AddRange(BitConverter.GetBytes(this.ExpirationDate.ToBinary()));
            System.Text.UnicodeEncoding u = new System.Text.UnicodeEncoding();
            lstbyBytes.AddRange(u.GetBytes(this.FeatureCode + "|" + this.OrgUniqueName));

            return (lstbyBytes.ToArray());
        }
    }

    public class LicenseKey
    {
        public LicenseKey()
        {
        }
        public LicenseKey(String strKey)
        {
            this.ParseByteArray(Convert.FromBase64String(strKey));
        }

        public DateTime ExpirationDate { get; set; }
        public byte[] Signature { get; set; }
        public String KeyString
        {
            get
            {
                return (Convert.ToBase64String(this.ToByteArray()));
            }
            set
            {
                this.ParseByteArray(Convert.FromBase64String(value));
            }
        }

        /// <summary>
        /// Mirrors ParseByteArray; a null Signature makes AddRange throw.
        /// </summary>
        public byte[] ToByteArray()
        {
            List<byte> lstbyBytes = new List<byte>();
            lstbyBytes.AddRange(BitConverter.GetBytes(this.ExpirationDate.ToBinary()));
            lstbyBytes.AddRange(this.Signature);

            return (lstbyBytes.ToArray());
        }
        /// <summary>
        /// The first 8 bytes give the date and the rest the signature. Input under 8 bytes throws,
        /// and exactly 8 gives an empty signature.
        /// </summary>
        public void ParseByteArray(byte[] bytes)
        {
            this.ExpirationDate = DateTime.FromBinary(BitConverter.ToInt64(bytes, 0));
            this.Signature = new byte[bytes.Length - 8];
            Array.Copy(bytes, 8, this.Signature, 0, (bytes.Length - 8));
        }
    }
}
