/*
 * Declares two delegate types, one for switching log verbosity and one for passing a new CRM
 * connection.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Xrm.Tooling.Connector;
using Microsoft.Xrm.Tooling.CrmConnectControl;


namespace BraraVik.ViewModel
{
    public delegate void ChangeLogControl(object sender, bool showVerboseLog);

    public delegate void ConnectionChangedHandler(CrmServiceClient crmSvc);
}
