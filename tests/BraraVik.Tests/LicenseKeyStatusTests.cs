/*
 * Tests LicenseKeyStatus against an in-memory organization with one special case: a query holding
 * a Call=UpdateKey condition gets a preset JSON response. Every other query reads the stored
 * configuration records. The cases cover no key at all, a cloud lookup through mocked plug-in
 * services that returns nothing, stored keys that fail validation, and an update response that
 * fails.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;
using Moq;
using System;
using System.Linq;
using TelriNia.Xrm.PowerPack.Registration;
using Xunit;

namespace BraraVik.Tests
{
    public class LicenseKeyStatusTests
    {
        private static readonly Guid OrgId = Guid.NewGuid();
        private const string OrgName = "contoso";
        private const string Feature = "BraraVik";

        private static ConfigEntityInfo KeyInfo()
        {
            // NameFieldValue License is the same record name that StoreKey writes, so the keys the
            // tests store are read as the license.
            return new ConfigEntityInfo { EntityName = "pocall_braravikconfiguration", NameField = "pocall_name", ValueField = "pocall_value", NameFieldValue = "License" };
        }

        /// <summary>
        /// Plays the PO Extension plug-in, which answers the UpdateKey query with its JSON response.
        /// </summary>
        private class PoExtensionOrganization : InMemoryOrganization
        {
            public PoExtensionOrganization(string updateKeyResponse)
                : base(new Uri("https://crm.example.test/"))
            {
                UpdateKeyResponse = updateKeyResponse;
            }

            public string UpdateKeyResponse { get; private set; }

            protected override EntityCollection RetrieveMultipleCore(QueryBase query)
            {
                // A query with any condition whose values include Call=UpdateKey gets the preset
                // response as one record carrying only pocall_value. A null response sends that
                // query to the stored records like any other; with no records there, the status
                // reports 0 results, as the theory's null case expects.
                if (UpdateKeyResponse == null || !((QueryExpression)query).Criteria.Conditions.Any(c => c.Values.Contains("Call=UpdateKey")))
                {
                    return base.RetrieveMultipleCore(query);
                }
                Entity response = new Entity("pocall_braravikconfiguration");
                response["pocall_value"] = UpdateKeyResponse;
                return new EntityCollection(new[] { response });
            }

            public void StoreKey(string key)
            {
                Entity entity = new Entity("pocall_braravikconfiguration");
                entity["pocall_name"] = "License";
                entity["pocall_value"] = key;
                // Create adds a new record on each call, so storing two keys leaves two License
                // records side by side.
                Create(entity);
            }
        }

        private static string ForgedKey()
        {
            // Traced: 136 random bytes, then bytes 0 to 7 are replaced by the binary form of a
            // date one year ahead and byte 8 is set to 1, and the result is returned as Base64.
            // Each call gives different bytes, and validation is expected to reject the result.
            byte[] key = new byte[8 + 128];
            new Random().NextBytes(key);
            BitConverter.GetBytes(DateTime.UtcNow.AddYears(1).ToBinary()).CopyTo(key, 0);
            key[8] = 1;
            return Convert.ToBase64String(key);
        }

        [Fact]
        public void NoKeyStoredAndNoneFromThePoExtension_IsNotRegistered()
        {
            // The update succeeds but carries no key, and nothing is stored. The status is
            // therefore a successful not-registered one, not a failure.
            PoExtensionOrganization organization = new PoExtensionOrganization("{\"Success\":true,\"ErrorMessage\":null,\"LicenseKey\":null}");

            LicenseKeyStatus status = new LicenseKeyStatus(KeyInfo(), Feature, OrgId, OrgName, organization);

            Assert.True(status.Success);
            Assert.Equal(LicenseKeyStatus.NOTREGISTERED, status.Status);
            Assert.False(status.CurrentRegistrationConfirmed);
            Assert.Equal("Please register this component with TelriNia.", status.StatusMessage);
            Assert.Contains("\"Status\":\"NotRegistered\"", status.ToJSONString());
            NoCurrentRegistrationException refused = Assert.Throws<NoCurrentRegistrationException>(() => LicenseKeyStatus.ConfirmRegistration(KeyInfo(), Feature, OrgId, OrgName, organization));
            Assert.Equal(status.StatusMessage, refused.Message);
        }

        [Fact]
        public void NoKeyStoredAndACloudCallThatRefuses_IsNotRegistered()
        {
            PoExtensionOrganization organization = new PoExtensionOrganization(null);
            Mock<IPluginExecutionContext> context = new Mock<IPluginExecutionContext>();
            context.Setup(c => c.OrganizationId).Returns(OrgId);
            context.Setup(c => c.OrganizationName).Returns(OrgName);
            Mock<IOrganizationServiceFactory> factory = new Mock<IOrganizationServiceFactory>();
            // Moq matches this setup only when the user id argument is null; for any other
            // argument the loose mock returns null instead of the organization.
            factory.Setup(f => f.CreateOrganizationService(null)).Returns(organization);
            Mock<IServiceProvider> provider = new Mock<IServiceProvider>();
            provider.Setup(p => p.GetService(typeof(IPluginExecutionContext))).Returns(context.Object);
            provider.Setup(p => p.GetService(typeof(IOrganizationServiceFactory))).Returns(factory.Object);
            // With no setups, this loose mock returns default values (null for any reference) from
            // every call, which is why the test can verify SaveLicenseKey(null).
            Mock<IGetLicenseKeyFromCloud> cloud = new Mock<IGetLicenseKeyFromCloud>();

            LicenseKeyStatus status = new LicenseKeyStatus(new ConfigEntityInfo { EntityName = "pocall_braravikconfiguration", NameField = "pocall_name", ValueField = "pocall_value" }, Feature, provider.Object, cloud.Object);

            Assert.Equal(LicenseKeyStatus.NOTREGISTERED, status.Status);
            cloud.Verify(c => c.SaveLicenseKey(null));
        }

        [Fact]
        public void AStoredKeyThatIsNotValidlySigned_FailsAndOnlyTheNewestIsKept()
        {
            string forged = ForgedKey();
            PoExtensionOrganization organization = new PoExtensionOrganization("{\"Success\":true}");
            organization.StoreKey(ForgedKey());
            organization.StoreKey(forged);

            LicenseKeyStatus status = new LicenseKeyStatus(KeyInfo(), Feature, OrgId, OrgName, organization);

            Assert.False(status.Success);
            Assert.Null(status.Status);
            Assert.NotEmpty(status.ErrorMessage);
            Assert.Equal(status.ErrorMessage, status.StatusMessage);
            // This query has no UpdateKey condition, so it reaches the stored records and counts
            // every configuration record. One of the two License records is gone once the status
            // has run.
            Assert.Single(organization.RetrieveMultiple(new QueryExpression("pocall_braravikconfiguration")).Entities);
            Assert.ThrowsAny<Exception>(() => LicenseKeyStatus.ValidateKeyGetExpirationDate(forged, OrgId, OrgName, Feature));
        }

        [Theory]
        [InlineData(null, "Failed to update license key; PO Extension returned 0 results.")]
        [InlineData("{\"Success\":false,\"ErrorMessage\":\"No subscription.\"}", "Failed to update license key.  No subscription.")]
        public void TheUpdateFromThePoExtension_FailsWithItsOwnMessage(string updateKeyResponse, string expected)
        {
            PoExtensionOrganization organization = new PoExtensionOrganization(updateKeyResponse);

            // Assert.Throws requires exactly System.Exception, not a subclass. In the second case
            // the response's ErrorMessage follows the fixed text after two spaces.
            Exception failure = Assert.Throws<Exception>(() => new LicenseKeyStatus(KeyInfo(), Feature, OrgId, OrgName, organization));

            Assert.Equal(expected, failure.Message);
        }
    }
}
