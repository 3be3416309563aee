/*
 * Tests the sign-in path from ConnectionViewModel to MainWindowViewModel. The first test stores
 * the dialog's entries and connects through ConnectionManager. The others seed an in-memory
 * organization with configuration records, connect it, play calls on the provider and read back
 * the phonecall records the organization holds. The connection reaches the main view model through
 * the static OnConnectionChanged event that Connect(true) raises.
 */
using BraraVik.ViewModel;
using BraraVikTapiAsterisk;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Discovery;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;
using Microsoft.Xrm.Tooling.CrmConnectControl;
using System;
using System.Linq;
using Xunit;

namespace BraraVik.Tests
{
    public class ConnectionTests
    {
        /// <summary>
        /// Every test connects to this server URL. ConnectionManager publishes it as the web
        /// application endpoint, so the first test expects its text back as the stored CrmUrl.
        /// </summary>
        private static readonly Uri CrmServer = new Uri("https://crm.example.test/");

        /// <summary>
        /// Set by Connect. xUnit makes a new instance of this class for each test, so a test sees
        /// only the view model it connected itself.
        /// </summary>
        private MainWindowViewModel _mainViewModel;

        [Fact]
        public void ConnectionViewModel_StoresTheEntriesThenSignsInToAValidConnection()
        {
            // The ConnectionViewModel constructor looks up the stored PhoneSystem by Name.
            // Starting from Skype/Lync proves that lookup before the test switches to the first
            // system, whose Name is Tapi Compliant.
            TestConfig.Reset("PhoneSystem", "Skype/Lync");
            MainWindowViewModel main = new MainWindowViewModel();
            main.Initialize();
            ConnectionViewModel viewModel = new ConnectionViewModel(main.AvailableLines, main.AvailablePhoneSystems);
            Assert.Equal("Skype/Lync", viewModel.SelectedPhoneSystem.Name);

            viewModel.SelectedPhoneSystem = main.AvailablePhoneSystems[0];
            viewModel.ClientId = Guid.NewGuid().ToString();
            viewModel.RedirectUri = "app://braravik";
            viewModel.SaveSelectedPhoneSystem();
            Assert.Equal("Tapi Compliant", TestConfig.Get("PhoneSystem"));
            Assert.Equal(viewModel.ClientId, TestConfig.Get("ClientId"));
            Assert.Equal("app://braravik", TestConfig.Get("RedirectURI"));

            ConnectionManager connectionManager = new ConnectionManager();
            connectionManager.ConnectToServer(CrmServer);
            CrmServiceClient connected = null;
            // OnConnectionChanged is static, so the handler is removed right after Connect;
            // otherwise it would catch the connections that later tests make.
            ConnectionChangedHandler handler = crmSvc => connected = crmSvc;
            ConnectionViewModel.OnConnectionChanged += handler;
            viewModel.CrmSvc = connectionManager.CrmSvc;
            viewModel.CrmUrl = connectionManager.ConnectedOrgPublishedEndpoints[EndpointType.WebApplication];
            viewModel.Connect(true);
            ConnectionViewModel.OnConnectionChanged -= handler;

            Assert.True(viewModel.IsValidConnection);
            Assert.Same(connectionManager.CrmSvc, connected);
            Assert.Same(main.Connection, connected);
            viewModel.SaveSettings();
            Assert.Equal(CrmServer.ToString(), TestConfig.Get("CrmUrl"));
        }

        [Fact]
        public void IncomingCall_IsLoggedAsAPhoneCallActivityWhenCrmSaysSo()
        {
            Guid appId = Guid.NewGuid();
            InMemoryOrganization organization = Connect(Configuration("LogIncomingPhoneCall", "Yes"), Configuration("UCIAppID", appId.ToString()));

            Assert.True(_mainViewModel.LogIncomingPhoneCalls);
            Assert.False(_mainViewModel.OpenIncomingPhoneCallLogs);
            Assert.Equal(appId.ToString(), _mainViewModel.UCIAppID);

            // The call log handler that follows the Connected state needs WPF, which Mono lacks.
            Record.Exception(() => StubCtiProvider.Latest.Ring("5551234567", "100"));
            // Single also proves that Ring left exactly one phonecall, even though a later handler
            // threw inside Record.Exception.
            Entity phonecall = PhoneCalls(organization).Single();
            Assert.Equal("5551234567", phonecall["phonenumber"]);
            Assert.False((bool)phonecall["directioncode"]);
            Assert.Equal(organization.UserId, ((Entity[])phonecall["to"])[0].GetAttributeValue<EntityReference>("partyid").Id);
            Assert.False(phonecall.Contains("actualend"));

            StubCtiProvider.Latest.HangUp("5551234567");
            Assert.True(PhoneCalls(organization).Single().Contains("actualend"));

            // This number never rang, so there is no phonecall to close. HangUp runs outside
            // Record.Exception, so the main view model must report this in its trace rather than
            // throw.
            StubCtiProvider.Latest.HangUp("5559876543");
            Assert.Contains("Phone number activity with 5559876543 cannot be updated", _mainViewModel.CallTrace);
        }

        [Fact]
        public void IncomingCall_IsNotLoggedWhenLogIncomingPhoneCallIsNotYes()
        {
            InMemoryOrganization organization = Connect(Configuration("LogIncomingPhoneCall", "No"));

            Record.Exception(() => StubCtiProvider.Latest.Ring("5551234567", "100"));
            StubCtiProvider.Latest.HangUp("5551234567");

            Assert.False(_mainViewModel.LogIncomingPhoneCalls);
            Assert.Empty(PhoneCalls(organization));
        }

        private InMemoryOrganization Connect(params Entity[] configuration)
        {
            TestConfig.Reset("LogVerbose", "True");
            _mainViewModel = new MainWindowViewModel();
            _mainViewModel.LoadSettings();
            _mainViewModel.Initialize();
            InMemoryOrganization organization = new InMemoryOrganization(CrmServer);
            // The records are created before the connection is handed on. They are therefore
            // already in place when the connection reaches the main view model, whose flags the
            // tests then check.
            foreach (Entity entity in configuration)
            {
                organization.Create(entity);
            }
            ConnectionViewModel viewModel = new ConnectionViewModel(_mainViewModel.AvailableLines, _mainViewModel.AvailablePhoneSystems);
            // This wraps the organization directly in CrmServiceClient, skipping
            // ConnectionManager. IsReady is true because the organization is not null, so
            // Connect(true) raises the static event.
            viewModel.CrmSvc = new CrmServiceClient(organization);
            viewModel.Connect(true);
            return organization;
        }

        private static Entity Configuration(string name, string value)
        {
            Entity entity = new Entity("pocall_braravikconfiguration");
            entity["pocall_name"] = name;
            entity["pocall_value"] = value;
            return entity;
        }

        private static DataCollection<Entity> PhoneCalls(InMemoryOrganization organization)
        {
            // The query has no conditions, and an And filter with no conditions matches every
            // entity (All over nothing is true). So this returns all phonecall records with all
            // their columns.
            return organization.RetrieveMultiple(new QueryExpression("phonecall") { ColumnSet = new ColumnSet(true) }).Entities;
        }
    }
}
