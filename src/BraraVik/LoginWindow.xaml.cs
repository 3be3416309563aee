using BraraVik.Helper;
using Microsoft.Xrm.Tooling.CrmConnectControl;
using System;
using System.Windows;

namespace BraraVik
{
    /// <summary>
    /// The modal CRM sign-in: signs in to the server URL entered (the stored CrmUrl at first) and
    /// raises ConnectionToCrmCompleted when the sign-in ends.
    /// </summary>
    public partial class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();
            txtServerUrl.Text = ConfigHelper.GetValue("CrmUrl", ConfigHelper.GetConfig());
        }

        public ConnectionManager CrmConnectionMgr { get; private set; }

        public event EventHandler ConnectionToCrmCompleted;

        private void btnSignIn_Click(object sender, RoutedEventArgs e)
        {
            Uri serverUrl;
            if (!Uri.TryCreate(txtServerUrl.Text, UriKind.Absolute, out serverUrl))
            {
                MessageBox.Show("Enter the CRM server URL.", "Sign in");
                return;
            }
            CrmConnectionMgr = new ConnectionManager();
            CrmConnectionMgr.ConnectToServer(serverUrl);
            ConnectionToCrmCompleted?.Invoke(this, EventArgs.Empty);
        }
    }
}
