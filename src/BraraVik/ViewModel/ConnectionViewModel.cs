using BraraVik.Helper;
using BraraVikCti;
using Microsoft.Xrm.Tooling.Connector;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace BraraVik.ViewModel
{
    /// <summary>
    /// Backs the connection dialog: the phone system and line to use, the entered Application ID
    /// and Redirect URI, and the CRM connection that the sign-in made.
    /// </summary>
    public class ConnectionViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised with the service each time a connection becomes valid.
        /// </summary>
        public static event ConnectionChangedHandler OnConnectionChanged;

        private string _errorMessage = string.Empty;

        public ConnectionViewModel(ObservableCollection<Line> availableLines, ObservableCollection<PhoneSystem> phoneSystems)
        {
            AvailableLines = availableLines;
            AvailablePhoneSystems = phoneSystems;
            string phoneSystem = ConfigHelper.GetValue("PhoneSystem", ConfigHelper.GetConfig());
            SelectedPhoneSystem = phoneSystems.FirstOrDefault(p => p.Name == phoneSystem);
        }

        public ObservableCollection<Line> AvailableLines { get; private set; }

        public ObservableCollection<PhoneSystem> AvailablePhoneSystems { get; private set; }

        public PhoneSystem SelectedPhoneSystem { get; set; }

        public Line SelectedLine { get; set; }

        public string ClientId { get; set; }

        public string RedirectUri { get; set; }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            set
            {
                _errorMessage = value;
                NotifyPropertyChanged("ErrorMessage");
            }
        }

        public CrmServiceClient CrmSvc { get; set; }

        public string CrmUrl { get; set; }

        public bool IsValidConnection { get; private set; }

        /// <summary>
        /// Takes CrmSvc as the connection when it is ready, and then, when notify is true, tells
        /// OnConnectionChanged.
        /// </summary>
        public void Connect(bool notify)
        {
            IsValidConnection = CrmSvc != null && CrmSvc.IsReady;
            if (IsValidConnection && notify && OnConnectionChanged != null)
            {
                OnConnectionChanged(CrmSvc);
            }
        }

        /// <summary>
        /// Stores the dialog's entries: the phone system, Application ID and Redirect URI.
        /// </summary>
        public void SaveSelectedPhoneSystem()
        {
            ConfigHelper.UpdateConfig(new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("PhoneSystem", SelectedPhoneSystem == null ? null : SelectedPhoneSystem.Name),
                new KeyValuePair<string, string>("ClientId", ClientId),
                new KeyValuePair<string, string>("RedirectURI", RedirectUri)
            }, ConfigHelper.GetConfig());
        }

        /// <summary>
        /// Stores the CRM address of the valid connection.
        /// </summary>
        public void SaveSettings()
        {
            ConfigHelper.UpdateConfig("CrmUrl", CrmUrl, ConfigHelper.GetConfig());
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
