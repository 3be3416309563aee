/*
 * Stand-in for the connection manager of Microsoft.Xrm.Tooling.CrmConnectControl, which can't be
 * had here: the sign-in asks for nothing and connects to a new in-memory organization at the
 * server URL given; that URL is also the organization's web application endpoint.
 */
using Microsoft.Xrm.Sdk.Discovery;
using Microsoft.Xrm.Tooling.Connector;
using System;

namespace Microsoft.Xrm.Tooling.CrmConnectControl
{
    public class ConnectionManager
    {
        public CrmServiceClient CrmSvc { get; private set; }

        public EndpointCollection ConnectedOrgPublishedEndpoints { get; private set; }

        public void ConnectToServer(Uri serverUrl)
        {
            CrmSvc = new CrmServiceClient(new InMemoryOrganization(serverUrl));
            ConnectedOrgPublishedEndpoints = new EndpointCollection();
            ConnectedOrgPublishedEndpoints.Add(EndpointType.WebApplication, serverUrl.ToString());
        }
    }
}
