/*
 * Decides whether a license key stored in a CRM record is valid and unexpired for one organisation
 * and feature code. Each constructor records the organisation, service and lookup settings, then
 * GetStatus runs DetermineStatus under a static lock, or copies the last stored result when
 * another thread held the lock first. DetermineStatus trusts a registered result from the past ten
 * minutes; otherwise it reads the newest key record, checks an RSA signature over a SHA-512 hash
 * of the license data, and on failure asks a caller or a query for a new key. ConfirmRegistration
 * throws when the outcome is not registered.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;

namespace TelriNia.Xrm.PowerPack.Registration
{
	/// <summary>
	/// Only Success, Status and ErrorMessage are serialized, and their setters discard values, so a
	/// deserialized instance keeps default field values.
	/// </summary>
	[DataContract]
	public class LicenseKeyStatus
	{
		/// <summary>
		/// Status values; they are compared with C# string equality, so the literal "Registered"
		/// set in DetermineStatus equals REGISTERED.
		/// </summary>
		public static readonly string REGISTERED = "Registered";
		public static readonly string NOTREGISTERED = "NotRegistered";
		public static readonly string EXPIRED = "Expired";

		/// <summary>
		/// Success means the check finished without an exception, not that the key is valid: a
		/// missing key gives Success true with NOTREGISTERED.
		/// </summary>
		protected bool m_bSuccess = false;
		protected string m_strStatus = null;
		protected string m_strErrorMessage = null;

		/// <summary>
		/// Both statics are shared by every instance in the process: the lock serializes status
		/// checks, and the last result is reused by callers that waited.
		/// </summary>
		protected static object s_objDetermineStatusLock = new object();
		protected static LicenseKeyStatus s_lksLastResult = null;
		/// <summary>
		/// Builds a status from a plug-in service provider and throws
		/// NoCurrentRegistrationException, carrying StatusMessage, unless the outcome is both
		/// successful and REGISTERED.
		/// </summary>
		public static void ConfirmRegistration(ConfigEntityInfo ceinfoLicenseKey, String strFeatureCode, IServiceProvider pvdr)
		{
			LicenseKeyStatus lksThis = new LicenseKeyStatus(ceinfoLicenseKey, strFeatureCode, pvdr);

			if (!(lksThis.CurrentRegistrationConfirmed))
			{
				throw new NoCurrentRegistrationException(lksThis.StatusMessage);
			}
		}
        /// <summary>
        /// Same check as the provider overload, but the organisation id, unique name and service
        /// are passed in directly.
        /// </summary>
        public static void ConfirmRegistration(ConfigEntityInfo ceinfoLicenseKey, String strFeatureCode, Guid idOrg, String strUniqueOrgName, IOrganizationService svc)
        {
            LicenseKeyStatus lksThis = new LicenseKeyStatus(ceinfoLicenseKey, strFeatureCode, idOrg, strUniqueOrgName, svc);

            if (!(lksThis.CurrentRegistrationConfirmed))
            {
                throw new NoCurrentRegistrationException(lksThis.StatusMessage);
            }
        }
        /// <summary>
        /// Checks a key string without reading any stored record; a signature mismatch throws
        /// "Invalid license key." and a string that is not base64 throws a FormatException.
        /// </summary>
        public static DateTime ValidateKeyGetExpirationDate(string strLicenseKey, Guid idOrg, string strUniqueOrgName, string strFeatureCode)
        {
            return (LicenseKeyStatus.ValidateKeyGetExpirationDateBouncyCastle(strLicenseKey, idOrg, strUniqueOrgName, strFeatureCode));
        }

        /// <summary>
        /// Holds the key last checked; DetermineStatus compares the newly fetched key with it to
        /// avoid checking the same key twice.
        /// </summary>
        protected string m_strLicenseKey = null;
        protected ConfigEntityInfo m_ceinfoLicenseKey = null;
        protected String m_strFeatureCode = null;
        protected IPluginExecutionContext zm_ctxt = null;
        protected Guid m_idOrg = Guid.Empty;
        protected String m_strUniqueOrgName = null;
        protected IOrganizationService m_svc = null;
        /// <summary>
        /// Each constructor runs the full status check, so the object is complete once construction
        /// returns, and exceptions raised while fetching a new key surface from here.
        /// </summary>
        public LicenseKeyStatus(ConfigEntityInfo ceinfoLicenseKey, String strFeatureCode, IServiceProvider pvdr)
		{
			this.SetInternalVariables(
				ceinfoLicenseKey,
				strFeatureCode,
				pvdr,
				null);

			this.GetStatus();
		}
		public LicenseKeyStatus(ConfigEntityInfo ceinfoLicenseKey, String strFeatureCode, Guid idOrg, String strUniqueOrgName, IOrganizationService svc)
		{
			this.SetInternalVariables(
				ceinfoLicenseKey,
				strFeatureCode,
				idOrg,
				strUniqueOrgName,
				svc);

			this.GetStatus();
		}
		/// <summary>
		/// The caller, when given, supplies the replacement key used after the stored key fails.
		/// </summary>
		public LicenseKeyStatus(ConfigEntityInfo ceinfoLicenseKey, String strFeatureCode, IServiceProvider pvdr, IGetLicenseKeyFromCloud caller)
		{
			this.SetInternalVariables(
				ceinfoLicenseKey,
				strFeatureCode,
				pvdr,
				caller);

			this.GetStatus();
		}

		/// <summary>
		/// Modifies the ConfigEntityInfo passed in, setting a null NameFieldValue to "License", so
		/// the caller's object changes too. The provider must supply both services; a service of
		/// the wrong type makes the casts throw.
		/// </summary>
		protected void SetInternalVariables(ConfigEntityInfo ceinfoLicenseKey, String strFeatureCode, IServiceProvider pvdr, IGetLicenseKeyFromCloud caller)
		{
			this.m_ceinfoLicenseKey = ceinfoLicenseKey;
			if (this.m_ceinfoLicenseKey.NameFieldValue == null)
			{
				this.m_ceinfoLicenseKey.NameFieldValue = "License";
			}
			this.m_strFeatureCode = strFeatureCode;

			IOrganizationServiceFactory svcFactory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
			IPluginExecutionContext ctxt = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
			this.m_idOrg = ctxt.OrganizationId;
			this.m_strUniqueOrgName = ctxt.OrganizationName;
            this.m_svc = svcFactory.CreateOrganizationService(null);

			this.LicenseKeyCaller = caller;
		}
		/// <summary>
		/// Unlike the provider overload, this leaves a null NameFieldValue as it is, so the lookup
		/// condition compares the name field with null.
		/// </summary>
		protected void SetInternalVariables(ConfigEntityInfo ceinfoLicenseKey, string strFeatureCode, Guid idOrg, String strUniqueOrgName, IOrganizationService svc)
		{
			this.m_ceinfoLicenseKey = ceinfoLicenseKey;
			this.m_strFeatureCode = strFeatureCode;
			this.m_idOrg = idOrg;
			this.m_strUniqueOrgName = strUniqueOrgName;
            this.m_svc = svc;

			this.LicenseKeyCaller = null;
		}

		/// <summary>
		/// TryEnter returns at once: the thread that gets the lock computes the status and
		/// publishes it. A thread that finds the lock busy blocks in Enter until it is free, then
		/// copies the three values of whichever instance last stored a result, computing its own
		/// only if none exists. The finally block releases the lock only when it was taken,
		/// including when DetermineStatus throws.
		/// </summary>
		protected void GetStatus()
		{
			Boolean bLockAquired = false;
			try
			{
				Monitor.TryEnter(s_objDetermineStatusLock, ref bLockAquired);
				if (bLockAquired)
				{
					this.DetermineStatus();
					// Publishes this instance so callers that waited on the lock can copy its
					// outcome.
					s_lksLastResult = this;
				}
				else
				{
					Monitor.Enter(s_objDetermineStatusLock, ref bLockAquired);
					if (bLockAquired)
					{
						if (s_lksLastResult != null)
						{
							this.m_bSuccess = s_lksLastResult.Success;
							this.m_strStatus = s_lksLastResult.Status;
							this.m_strErrorMessage = s_lksLastResult.ErrorMessage;
						}
						else
						{
							this.DetermineStatus();
							s_lksLastResult = this;
						}
					}
					else
					{
						this.m_bSuccess = false;
						this.m_strErrorMessage = "Unexpected threading error.";
					}
				}
			}
			finally
			{
				if (bLockAquired)
				{
					Monitor.Exit(s_objDetermineStatusLock);
				}
			}
		}
		/// <summary>
		/// A registered result from any instance in the last ten minutes short-circuits everything,
		/// leaving m_strLicenseKey null. Otherwise the stored key is checked, and only when that is
		/// not REGISTERED is a new key fetched. Exceptions from fetching the new key are not caught
		/// here and leave the method.
		/// </summary>
		protected void DetermineStatus()
		{
			if (HadRecentPositiveResult())
			{
				this.m_bSuccess = true;
				this.m_strStatus = "Registered";
			}
			else
			{
				this.CheckLicenseKey(null);
				if (this.Status == LicenseKeyStatus.REGISTERED)
				{
					SetLastPositiveResult();
				}
				else
				{
					// The new key is checked only when it is non-null and differs from the one
					// just checked; otherwise the status from the stored key stands.
					string strLicenseKey = this.UpdateLicenseKeyFromCloud();
					if (strLicenseKey != null && strLicenseKey != this.m_strLicenseKey)
					{
						this.CheckLicenseKey(strLicenseKey);
					}

					if (this.m_strStatus == LicenseKeyStatus.REGISTERED)
					{
						SetLastPositiveResult();
					}
				}
			}
		}
		/// <summary>
		/// A non-null argument is checked directly. With null, the key is read from the most
		/// recently modified record whose name field matches. A missing record or value counts as a
		/// completed check with NOTREGISTERED. Every exception, from the query, the base64 decoding
		/// or the signature check, becomes Success false with its message and a null status.
		/// </summary>
		protected void CheckLicenseKey(string strLicenseKey)
		{
			try
			{
				DateTime dtExpirationDate;
				if (strLicenseKey != null)
				{
					this.m_strLicenseKey = strLicenseKey;
				}
				else
				{
					QueryExpression q = new QueryExpression(this.m_ceinfoLicenseKey.EntityName);
					q.ColumnSet = new ColumnSet(this.m_ceinfoLicenseKey.ValueField);
					q.Criteria.AddCondition(new ConditionExpression(this.m_ceinfoLicenseKey.NameField, ConditionOperator.Equal, this.m_ceinfoLicenseKey.NameFieldValue));
					// Newest first, so index 0 is the key used and any older duplicates follow it.
					q.AddOrder("modifiedon", OrderType.Descending);
					EntityCollection ec = m_svc.RetrieveMultiple(q);
					if (ec.Entities.Count == 0 || !ec.Entities[0].Contains(this.m_ceinfoLicenseKey.ValueField))
					{
						this.m_bSuccess = true;
						this.m_strStatus = LicenseKeyStatus.NOTREGISTERED;
						return;
					}
					this.m_strLicenseKey = ec.Entities[0].GetAttributeValue<string>(this.m_ceinfoLicenseKey.ValueField);
					if (this.m_strLicenseKey == null)
					{
						this.m_bSuccess = true;
						this.m_strStatus = LicenseKeyStatus.NOTREGISTERED;
						return;
					}
					// Starts at 1 to keep the newest record; older records are deleted one by one,
					// and a failed delete is ignored so it cannot change the outcome.
					for (int i = 1; i < ec.Entities.Count; i++)
					{
						try
						{
							m_svc.Delete(this.m_ceinfoLicenseKey.EntityName, ec.Entities[i].Id);
						}
						catch (Exception) { }
					}
				}

                dtExpirationDate = this.ValidateKeyGetExpirationDateBouncyCastle();

				this.m_bSuccess = true;
				// CompareTo compares ticks and ignores DateTime.Kind, so the key's date is treated
				// as UTC. An expiration equal to the current instant still counts as REGISTERED.
				this.m_strStatus = dtExpirationDate.CompareTo(DateTime.UtcNow) >= 0 ? LicenseKeyStatus.REGISTERED : LicenseKeyStatus.EXPIRED;
			}
			catch (Exception ex)
			{
				this.m_bSuccess = false;
				this.m_strErrorMessage = ex.Message;
				this.m_strStatus = null;
			}
		}

        /// <summary>
        /// Public RSA key (not private) built from base64 modulus and exponent bytes, each read as
        /// a positive big-endian number.
        /// </summary>
        private static readonly RsaKeyParameters s_keyPublicBC =
            new RsaKeyParameters(
                false,
                new BigInteger(
                    1,
                    Convert.FromBase64String("qhNwVHJpzTnjVHsZ7cPw6b0iyypQnL2svZJMh/2qX+zNrUl3vJRy1AKetXmtlFo/0/Q9CyWLdEfu4ihkyw8RF/pIpknHKqWoY08ZFzgXpYBaCQFDYP6NaGSvrZS67WnAizo7tZ18blzNPNdytIo7Eal2FkJYrXZRGFFngWoCHr0=")),
                new BigInteger(
                    1,
                    Convert.FromBase64String("AQAB")));
        /// <summary>
        /// How long a positive result is trusted before the key is checked again.
        /// </summary>
        protected static readonly TimeSpan s_tsTrustLastPositiveResult = new TimeSpan(0, 10, 0);
        /// <summary>
        /// MinValue means no positive result yet; the span from it to now far exceeds ten minutes,
        /// so the first check always runs in full.
        /// </summary>
        protected static DateTime s_dtLastPositiveResult = DateTime.MinValue;
        protected static object s_objLockLastPosResult = new object();

        /// <summary>
        /// Strict comparison: a result set at 10:00:00 is trusted at 10:09:59 but not at 10:10:00.
        /// The lock keeps the 64-bit read consistent with SetLastPositiveResult.
        /// </summary>
        protected static Boolean HadRecentPositiveResult()
        {
            TimeSpan tsSinceLastPositiveResult;
            lock (s_objLockLastPosResult)
            {
                tsSinceLastPositiveResult = DateTime.Now.Subtract(s_dtLastPositiveResult);
            }

            return (tsSinceLastPositiveResult < s_tsTrustLastPositiveResult);
        }
        protected static void SetLastPositiveResult()
        {
            lock (s_objLockLastPosResult)
            {
                s_dtLastPositiveResult = DateTime.Now;
            }
        }

        protected DateTime ValidateKeyGetExpirationDateBouncyCastle()
        {
            return (LicenseKeyStatus.ValidateKeyGetExpirationDateBouncyCastle(this.m_strLicenseKey, this.m_idOrg, this.m_strUniqueOrgName, this.m_strFeatureCode));
        }
        /// <summary>
        /// Rebuilds the signed data from the organisation, feature code and the key's own
        /// expiration date, hashes it with SHA-512, and recovers the signed bytes by running the
        /// signature through PKCS#1 RSA with the public key. Because the date is part of the hashed
        /// data, a changed date no longer matches the signature. Any exception propagates to the
        /// caller.
        /// </summary>
        protected static DateTime ValidateKeyGetExpirationDateBouncyCastle(string strLicenseKey, Guid idOrg, string strUniqueOrgName, string strFeatureCode)
        {
            LicenseKey k = new LicenseKey(strLicenseKey);

            LicenseInfo l = new LicenseInfo();
            l.OrgId = idOrg;
            l.OrgUniqueName = strUniqueOrgName;
            l.FeatureCode = strFeatureCode;
            l.ExpirationDate = k.ExpirationDate;

            byte[] bLicenseBytes = l.ToByteArray();

            Sha512Digest sha512 = new Sha512Digest();
            sha512.BlockUpdate(bLicenseBytes, 0, bLicenseBytes.Length);
            byte[] bDigest = new byte[sha512.GetDigestSize()];
            sha512.DoFinal(bDigest, 0);

            Org.BouncyCastle.Crypto.Encodings.Pkcs1Encoding pkcs1enc = new Org.BouncyCastle.Crypto.Encodings.Pkcs1Encoding(new Org.BouncyCastle.Crypto.Engines.RsaEngine());
            pkcs1enc.Init(false, s_keyPublicBC);
            byte[] bSignature = pkcs1enc.ProcessBlock(k.Signature, 0, k.Signature.Length);

            if (!DigestsAreEqual(bDigest, bSignature))
            {
                throw new Exception("Invalid license key.");
            }

            return (k.ExpirationDate);
        }
        /// <summary>
        /// Aligns the two arrays at their ends. With a 64-byte digest and a 62-byte recovered
        /// block, the offset is 2: digest bytes 0 and 1 must be zero, and digest[2..63] must equal
        /// block[0..61]. With a longer block the offset is negative and the digest is matched
        /// against the block's last bytes.
        /// </summary>
        protected static Boolean DigestsAreEqual(byte[] abytDigest, byte[] abytDecryptedSignature)
        {
            int nDecryptedSignatureOffset = abytDigest.Length - abytDecryptedSignature.Length;

            for (int i = 0; i < abytDigest.Length; i++)
            {
                if (i < nDecryptedSignatureOffset)
                {
                    if (abytDigest[i] != 0)
                    {
                        return (false);
                    }
                }
                else
                {
                    if (!(abytDigest[i] == abytDecryptedSignature[(i - nDecryptedSignatureOffset)]))
                    {
                        return (false);
                    }
                }
            }

            return (true);
        }

        /// <summary>
        /// When null, UpdateLicenseKeyFromCloud falls back to the query in
        /// UpdateKeyFromPOExtension.
        /// </summary>
        public IGetLicenseKeyFromCloud LicenseKeyCaller { get; set; }

        /// <summary>
        /// With a caller, the fetched key is saved before it is validated, whatever value it has,
        /// including null.
        /// </summary>
        protected String UpdateLicenseKeyFromCloud()
		{
			if (this.LicenseKeyCaller != null)
			{
				String strKey = this.LicenseKeyCaller.CloudCallGetLicenseKey();
				this.LicenseKeyCaller.SaveLicenseKey(strKey);
				return (strKey);
			}
			else
			{
				return (this.UpdateKeyFromPOExtension());
			}
		}
		/// <summary>
		/// Queries the same entity for the one record matching the given name and value. It throws
		/// when there are not exactly one, when the value field is absent, or when the JSON
		/// response reports failure. The returned LicenseKey may still be null.
		/// </summary>
		protected String UpdateKeyFromPOExtension()
		{
			QueryExpression q = new QueryExpression(this.m_ceinfoLicenseKey.EntityName);
			q.ColumnSet = new ColumnSet(this.m_ceinfoLicenseKey.ValueField);
			q.Criteria.AddCondition(new ConditionExpression(this.m_ceinfoLicenseKey.NameField, ConditionOperator.Equal, "{po}Registration{/po}"));
			q.Criteria.AddCondition(new ConditionExpression(this.m_ceinfoLicenseKey.ValueField, ConditionOperator.Equal, "Call=UpdateKey"));
			EntityCollection ec = this.m_svc.RetrieveMultiple(q);
			if (ec.Entities.Count != 1)
			{
				throw new Exception("Failed to update license key; PO Extension returned " + ec.Entities.Count.ToString() + " results.");
			}

			Entity eUpdateKey = ec.Entities[0];
			if (!eUpdateKey.Contains(this.m_ceinfoLicenseKey.ValueField))
			{
				throw new Exception("Failed to update license key; PO Extension returned null.");
			}

			UpdateKeyResponse ukrpnUpdateKey = UpdateKeyResponse.DeserializeJSON(eUpdateKey.GetAttributeValue<String>(this.m_ceinfoLicenseKey.ValueField));
			if (!(ukrpnUpdateKey.Success))
			{
				throw new Exception("Failed to update license key.  " + ukrpnUpdateKey.ErrorMessage);
			}

			return (ukrpnUpdateKey.LicenseKey);
		}

		/// <summary>
		/// The empty setters leave the three serialized properties read-only in effect.
		/// </summary>
		[DataMember]
		public Boolean Success
		{
			get
			{
				return (this.m_bSuccess);
			}
			set { }
		}
		[DataMember]
		public String Status
		{
			get
			{
				return (this.m_strStatus);
			}
			set { }
		}
		[DataMember]
		public String ErrorMessage
		{
			get
			{
				return (this.m_strErrorMessage);
			}
			set { }
		}

		/// <summary>
		/// Both parts are needed: Success true with EXPIRED, or Success false, yields false.
		/// </summary>
		public Boolean CurrentRegistrationConfirmed
		{
			get
			{
				return (this.m_bSuccess && this.m_strStatus == LicenseKeyStatus.REGISTERED);
			}
		}
		/// <summary>
		/// Turns the outcome into a message for the user. A REGISTERED status gives null.
		/// </summary>
		public String StatusMessage
		{
			get
			{
				if (!this.Success)
				{
					return (this.ErrorMessage);
				}
				else if (this.Status == LicenseKeyStatus.NOTREGISTERED)
				{
					return ("Please register this component with TelriNia.");
				}
				else if (this.Status == LicenseKeyStatus.EXPIRED)
				{
					return ("Your registration has expired.  Please update it.");
				}
				else
					return (null);
			}
		}
		/// <summary>
		/// Serializes with the runtime type, then rewinds the stream before reading it back as
		/// text.
		/// </summary>
		public String ToJSONString()
		{
			using (MemoryStream stream = new MemoryStream())
			{
				DataContractJsonSerializer json = new DataContractJsonSerializer(this.GetType());
				json.WriteObject(stream, this);
				stream.Position = 0;
				using (StreamReader streamReader = new StreamReader(stream))
				{
					return (streamReader.ReadToEnd());
				}
			}
		}
	}

	/// <summary>
	/// Thrown by ConfirmRegistration, carrying the StatusMessage of the failed check.
	/// </summary>
	public class NoCurrentRegistrationException : Exception
	{
		public NoCurrentRegistrationException(String strMessage)
			: base(strMessage)
		{
		}
	}
}
