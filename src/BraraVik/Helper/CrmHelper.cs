/*
 * Declares CrmHelper, a class with no members, beside imports for the CRM SDK, windowing and
 * licensing namespaces.
 */
using System.Windows;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using BraraVik.Properties;
using BraraVik.WCF;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.WebServiceClient;
using TelriNia.Xrm.PowerPack.BraraVik.Extensions.FrontEnd;
using TelriNia.Xrm.PowerPack.Registration;

namespace BraraVik.Helper
{
    public class CrmHelper
    {
    }
}
