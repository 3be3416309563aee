/*
 * Stand-in for CrmServiceClient of Microsoft.Xrm.Tooling.Connector, which can't be had here: it
 * holds the organization that ConnectionManager signed in to, an in-memory one, and has no
 * OrganizationServiceProxy.
 */
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.WebServiceClient;

namespace Microsoft.Xrm.Tooling.Connector
{
    public class CrmServiceClient
    {
        public CrmServiceClient(OrganizationWebProxyClient organizationWebProxyClient)
        {
            OrganizationWebProxyClient = organizationWebProxyClient;
        }

        public bool IsReady
        {
            get { return OrganizationWebProxyClient != null; }
        }

        public OrganizationWebProxyClient OrganizationWebProxyClient { get; private set; }

        public OrganizationServiceProxy OrganizationServiceProxy { get; private set; }
    }
}
