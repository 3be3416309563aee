/*
 * A connection dialog that wraps the phone lines and phone systems in a view model and uses it as
 * the binding source. On load it pre-fills the application ID and redirect URI from configuration.
 * On Connect it checks both fields and compares the entries with the stored configuration. If
 * anything differs, it saves the phone-system choice and asks for a restart. If everything
 * matches, it runs a modal CRM login and passes the resulting service and web URL to the view
 * model. It closes with a true DialogResult only when the view model reports a valid connection.
 */
using BraraVik.Helper;
using BraraVik.ViewModel;
using BraraVikCti;
using System;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Windows;
using System.Windows.Controls;

namespace BraraVik
{
    /// <summary>
    /// Interaction logic for ConnectionWindow.xaml
    /// </summary>
    public partial class ConnectionWindow : Window 
    {
        private ConnectionViewModel _viewModel;

        public ConnectionWindow(ObservableCollection<Line> availableLines, ObservableCollection<PhoneSystem> phoneSystems)
        {
            InitializeComponent();

            // The view model must exist before it is set as DataContext so that bindings such as
            // ErrorMessage find it.
            _viewModel = new ConnectionViewModel(availableLines, phoneSystems);
            DataContext = _viewModel;
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Exposes the viewmodel to consumers of the view should they need to interact with it.
        /// </summary>
        public ConnectionViewModel ViewModel
        {
            get { return _viewModel; }
        }

        private  void OnLoaded(object sender, RoutedEventArgs e)
        {
            Configuration config = ConfigHelper.GetConfig();
            SetFieldFocus();

            var ClientId = ConfigHelper.GetValue("ClientId", config);
            var RedirectURI = ConfigHelper.GetValue("RedirectURI", config);
            // Both text boxes are filled only when both stored values are non-empty. If only one
            // is set, both boxes stay as they are.
            if((ClientId != "") && (RedirectURI != ""))
            {
                this.txtClientId.Text = ClientId;
                this.txtRedirectURI.Text = RedirectURI;
            }
        }
       
        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            // These are the stored values that the entered ones are compared against below.
            Configuration config = ConfigHelper.GetConfig();
            var PhoneSystem = ConfigHelper.GetValue("PhoneSystem", config);
            var ClientId    = ConfigHelper.GetValue("ClientId", config);
            var RedirectURI = ConfigHelper.GetValue("RedirectURI", config);

            Guid guid;
            // A value such as "abc" fails the parse, which sets the error and stops the handler.
            if (  !Guid.TryParse(this.txtClientId.Text ,out guid) || string.IsNullOrEmpty(this.txtClientId.Text))
            {
                _viewModel.ErrorMessage = "Application ID is empty or in invalid GUID format";
                return;
            }
            if ( !Uri.IsWellFormedUriString(this.txtRedirectURI.Text, UriKind.Absolute) || string.IsNullOrEmpty(this.txtRedirectURI.Text))
            {
                _viewModel.ErrorMessage = "Redirect URI is empty or invalid URI format";
                return;
            }

            // Sign-in only happens when the phone system, ID and URI exactly match the stored
            // values. Any change returns early after saving.
            if ( this.cboPhoneSystem.Text != PhoneSystem || this.txtClientId.Text != ClientId || this.txtRedirectURI.Text != RedirectURI ) 
            {
                _viewModel.SaveSelectedPhoneSystem();
                _viewModel.ErrorMessage = "Please restart for changes to take effect.";
                return;
            }
            
            LoginWindow loginWindow = new LoginWindow();
            loginWindow.ConnectionToCrmCompleted += LoginWindow_ConnectionToCrmCompleted;
            // ShowDialog blocks until the login window closes, which the completion handler below
            // does.
            loginWindow.ShowDialog();

            // The checks run left to right, so each later member is read only when the earlier
            // objects exist and the service is ready.
            if (loginWindow.CrmConnectionMgr != null && loginWindow.CrmConnectionMgr.CrmSvc != null && loginWindow.CrmConnectionMgr.CrmSvc.IsReady && loginWindow.CrmConnectionMgr.ConnectedOrgPublishedEndpoints[Microsoft.Xrm.Sdk.Discovery.EndpointType.WebApplication] != null)
            {
                _viewModel.CrmSvc = loginWindow.CrmConnectionMgr.CrmSvc;
                _viewModel.CrmUrl = loginWindow.CrmConnectionMgr.ConnectedOrgPublishedEndpoints[Microsoft.Xrm.Sdk.Discovery.EndpointType.WebApplication];

                _viewModel.Connect(true);
                
            }
            else
            {
                MessageBox.Show("Cannot connect; try again!", "Connection Status");
            }
            // This check runs even after a failed login, so the dialog stays open unless the view
            // model reports a valid connection.
            if (_viewModel.IsValidConnection)
            {
                _viewModel.SaveSettings();
                DialogResult = true;
                Close();
            }
        }

        private void LoginWindow_ConnectionToCrmCompleted(object sender, EventArgs e)
        {
            if (sender is LoginWindow)
            {
                // Dispatcher.Invoke runs the close on this window's UI thread, whichever thread
                // raised the event.
                Dispatcher.Invoke(() => ((LoginWindow)sender).Close());
            }
        }

        private void txtUrl_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBoxSelectAll(sender as TextBox);
        }

        private void txtUserName_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBoxSelectAll(sender as TextBox);
        }

        private void TextBoxSelectAll(TextBox tb)
        {
            // The focus handlers cast with "as", so a sender that is not a TextBox arrives here as
            // null.
            if (tb != null)
                tb.SelectAll();
        }

        private void SetFieldFocus()
        {
            // Focus goes to the line box only when no line is selected yet.
            if (this.cboPhoneLine.SelectedIndex == -1)
            {
                this.cboPhoneLine.Focus();
            }

        }

        private void pwbPassword_GotFocus(object sender, RoutedEventArgs e)
        {
            ((PasswordBox)sender).SelectAll();
        }
    }
}
