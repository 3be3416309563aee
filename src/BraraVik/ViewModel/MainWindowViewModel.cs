/*
 * Backs the main window: it keeps settings read from and written to the exe's appSettings, creates
 * a CTI provider for the configured phone system and reacts to that provider's events. Call logs
 * raised by the provider are added to CallLogList on the dispatcher thread, and incoming ones open
 * a CRM web resource in the browser with the caller's number in its query string. When CRM
 * configuration turns on incoming-call logging, a connected call creates a phonecall activity and
 * its disconnect sets the end time, with lstCallData pairing the two. LoadSettings fills the
 * ignore filters that Initialize passes on, and Initialize sets the provider that
 * InitializeWCFService hands to the service.
 */
using BraraVik.Helper;
using BraraVikCti;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Reflection;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using BraraVik._code;
using BraraVik.WCF;
using Microsoft.Xrm.Tooling.Connector;

namespace BraraVik.ViewModel
{
    public class MainWindowViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Created once by Initialize and then reused; it stays null when no phone system is
        /// configured, and every caller checks for that.
        /// </summary>
        private ICtiProvider _ctiProvider;
        private BraraVikService _braraVikSvc = null;
        /// <summary>
        /// Unformatted digits of the number being dialled; the keypad methods edit this value, and
        /// MakePhoneCall and OpenUriTest dial it.
        /// </summary>
        private string _originalPhoneNumber = string.Empty;
        /// <summary>
        /// The string as last assigned to PhoneNumber, possibly already formatted; the getter
        /// formats it again for display.
        /// </summary>
        private string _phoneNumber = string.Empty;
        /// <summary>
        /// Set by ClearLog so that the next empty string given to CallTrace empties the trace
        /// instead of appending nothing.
        /// </summary>
        private bool ClearLogEnteries = false;
        public string sectionName = "appSettings";
        public MainWindowViewModel()
        {
            //Populate CallType combo for Manual Testing
            this.CallType.Add(new Helper.ComboBoxItem { DisplayedText = "Asterisk", Key = 1 });
            this.CallType.Add(new Helper.ComboBoxItem { DisplayedText = "Cisco", Key = 2 });
            this.SelectedCallType = CallType[0];
            //Populate LogType combo
            this.LogType.Add(new Helper.ComboBoxItem { DisplayedText = "All", Key = 1 });
            this.SelectedLogType = LogType[0];
            // ConnectionViewModel raises a static event, so this subscription keeps the instance
            // reachable for as long as that event exists.
            ConnectionViewModel.OnConnectionChanged += OnConnectionChanged;

            // Holds incoming calls that have connected and are waiting for their disconnect, so
            // the end time can be written to the right CRM activity.
            lstCallData = new List<CallData>();
        }

        private ObservableCollection<Line> _availableLines = new ObservableCollection<Line>();
        public ObservableCollection<Line> AvailableLines
        {
            get { return _availableLines; }
        }

        private List<CallData> lstCallData;

        private Line _selectedLine;
        public Line SelectedLine
        {
            set
            {
                // The provider is told about the new line before listeners are notified, so
                // bindings that react to the change see the provider already switched.
                _selectedLine = value;
                SetCtiActiveLine();
                NotifyPropertyChanged("SelectedLine");
            }
            get
            {
                return _selectedLine;
            }
        }

        private ComboBoxLineItems _isLineOpened = new ComboBoxLineItems();
        public ComboBoxLineItems IsLineOpened
        {
            get
            {
                return _isLineOpened;
            }
            set
            {
                _isLineOpened = value;
                NotifyPropertyChanged("IsLineOpened");
            }

        }

        private ObservableCollection<PhoneSystem> _availablePhoneSystems = new ObservableCollection<PhoneSystem>();
        public ObservableCollection<PhoneSystem> AvailablePhoneSystems
        {
            get
            {
                return _availablePhoneSystems;
            }
        }
        private PhoneSystem _selectedPhoneSystem;
        public PhoneSystem SelectedPhoneSystem
        {
            set
            {
                _selectedPhoneSystem = value;
                NotifyPropertyChanged("SelectedPhoneSystem");
            }
            get
            {
                return _selectedPhoneSystem;
            }
        }

        private ObservableCollection<ComboBoxItem> _callType = new ObservableCollection<ComboBoxItem>();
        public ObservableCollection<ComboBoxItem> CallType
        {
            get
            {
                return this._callType;
            }
            set
            {
                this._callType = value;
                NotifyPropertyChanged("CallType");
            }
        }

        private ComboBoxItem _selectedCallType = new ComboBoxItem();
        public ComboBoxItem SelectedCallType
        {
            get
            {
                return _selectedCallType;
            }
            set
            {
                _selectedCallType = value;
                NotifyPropertyChanged("SelectedCallType");
            }
        }

        private ObservableCollection<ComboBoxItem> _logType = new ObservableCollection<ComboBoxItem>();
        public ObservableCollection<ComboBoxItem> LogType
        {
            get
            {
                return this._logType;
            }
            set
            {
                this._logType = value;
                this.NotifyPropertyChanged("LogType");
            }
        }
        private ComboBoxItem _selectedLogType = new ComboBoxItem();
        public ComboBoxItem SelectedLogType
        {
            get { return _selectedLogType; }
            set
            {
                _selectedLogType = value;
                NotifyPropertyChanged("SelectedLogType");
            }
        }

        private ObservableCollection<CallLog> _callLogList = new ObservableCollection<CallLog>();
        public ObservableCollection<CallLog> CallLogList
        {
            get { return _callLogList; }
        }

        private string _version = "Version: " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
        public string AssemblyVersion
        {
            get { return _version; }
        }

        private string _callTrace = "";
        public string CallTrace
        {
            get { return _callTrace; }
            // Every assignment appends to the trace, so a caller adds text by assigning it.
            // Assigning an empty string empties the trace only when ClearLogEnteries is set; that
            // clears the flag, and otherwise the empty string appends nothing.
            set
            {
                if (value == "" && ClearLogEnteries)
                {
                    _callTrace = "";
                    ClearLogEnteries = false;
                }
                else
                    _callTrace += value;
                NotifyPropertyChanged("CallTrace");

            }
        }

        private string _CRMUrl = string.Empty;

        public string CRMUrl
        {
            get { return _CRMUrl; }
            set
            {
                _CRMUrl = value;
                NotifyPropertyChanged("CRMUrl");
            }
        }

        private string _callerIDQueryName = string.Empty;

        public CrmServiceClient Connection { get; set; }
        public bool LogIncomingPhoneCalls { get; set; }
        public bool OpenIncomingPhoneCallLogs { get; set; }
        public string UCIAppID { get; set; }

        public string CallerIDQueryName
        {
            get { return _callerIDQueryName; }
            set
            {
                _callerIDQueryName = value;
                NotifyPropertyChanged("CallerIDQueryName");
            }
        }

        private string _defaultFileLocation = string.Empty;

        public string DefaultFileLocation
        {
            get { return _defaultFileLocation; }
            set
            {
                _defaultFileLocation = value;
                NotifyPropertyChanged("DefaultFileLocation");
            }
        }

        private string _ignoreNumberLessThan = string.Empty;
        public string IgnoreNumberLessThan
        {
            get { return _ignoreNumberLessThan; }
            set
            {
                _ignoreNumberLessThan = value;
                NotifyPropertyChanged("IgnoreNumberLessThan");
            }
        }

        private string _ignoreNumberStartsWith = string.Empty;
        public string IgnoreNumberStartsWith
        {
            get { return _ignoreNumberStartsWith; }
            set
            {
                _ignoreNumberStartsWith = value;
                NotifyPropertyChanged("IgnoreNumberStartsWith");
            }
        }

        private string _ignoreNumberContaining = string.Empty;
        public string IgnoreNumberContaining
        {
            get { return _ignoreNumberContaining; }
            set
            {
                _ignoreNumberContaining = value;
                NotifyPropertyChanged("IgnoreNumberContaining");
            }
        }

        private bool _logVerbose = false;

        public bool LogVerbose
        {
            get { return _logVerbose; }
            set
            {
                _logVerbose = value;
                NotifyPropertyChanged("LogVerbose");
            }
        }

        private string _extraQuery = string.Empty;

        public string ExtraQuery
        {
            get { return _extraQuery; }
            set
            {
                _extraQuery = value;
                NotifyPropertyChanged("ExtraQuery");
            }
        }

        private string _dialNumberForOutgoingCalls = string.Empty;
        public string DialNumberForOutgoingCalls
        {
            get { return _dialNumberForOutgoingCalls; }
            set
            {
                _dialNumberForOutgoingCalls = value;
                NotifyPropertyChanged("DialNumberForOutgoingCalls");
            }
        }
        /// <summary>
        /// Returns the same dial prefix the property exposes.
        /// </summary>
        private string returnNumberForOutgoingCalls()
        {
            return this._dialNumberForOutgoingCalls;

        }
        private bool _singleInstance = false;

        public bool SingleInstance
        {
            get { return _singleInstance; }
            set
            {
                _singleInstance = value;
                NotifyPropertyChanged("SingleInstance");
            }
        }

        private string _phoneSystem = string.Empty;
        public string PhoneSystem
        {
            get { return _phoneSystem; }
            set
            {
                _phoneSystem = value;
                NotifyPropertyChanged("PhoneSystem");
            }
        }

        private string _callLogTabText = "CALL LOG";

        public string CallLogTabText
        {
            get { return _callLogTabText; }
            set
            {
                _callLogTabText = value;
                NotifyPropertyChanged("CallLogTabText");
            }
        }

        /// <summary>
        /// The setter keeps the given text and also strips its formatting into
        /// _originalPhoneNumber, so assigning "(555) 123-4567" stores "5551234567" as the digits to
        /// dial.
        /// </summary>
        public string PhoneNumber
        {
            set
            {
                _phoneNumber = value;
                _originalPhoneNumber = RemovePhoneNumberFormatting(value);
                NotifyPropertyChanged("PhoneNumber");
            }
            get { return FormatPhoneNumber(_phoneNumber); }
        }



        /// <summary>
        /// Picks a layout by trimmed length: 7 gives "5551234" → "555-1234", 10 gives "5551234567"
        /// → "(555) 123-4567", 11 gives "15551234567" → "1-555-123-4567". Other lengths, and
        /// strings the patterns don't match, come back unchanged. The regex runs on the untrimmed
        /// string, while only the length check uses the trimmed one.
        /// </summary>
        private string FormatPhoneNumber(string phoneNumber)
        {
            string formattedNumber = string.Empty;
            switch (phoneNumber.Trim().Length)
            {
                case 7:
                    formattedNumber = Regex.Replace(phoneNumber, @"(\d{3})(\d{4})", @"$1-$2");
                    break;
                case 10:
                    formattedNumber = Regex.Replace(phoneNumber, @"(\d{3})(\d{3})(\d{4})", @"($1) $2-$3");
                    break;
                case 11:
                    formattedNumber = Regex.Replace(phoneNumber, @"(\d{1})(\d{3})(\d{3})(\d{4})", @"$1-$2-$3-$4");
                    break;
                default:
                    formattedNumber = phoneNumber;
                    break;
            }
            return formattedNumber;
        }

        /// <summary>
        /// Removes the dashes, parentheses and spaces that FormatPhoneNumber inserts, so formatting
        /// and stripping give back the same digits.
        /// </summary>
        private string RemovePhoneNumberFormatting(string phoneNumber)
        {
            phoneNumber = phoneNumber.Replace("-", "");
            phoneNumber = phoneNumber.Replace("(", "");
            phoneNumber = phoneNumber.Replace(")", "");
            phoneNumber = phoneNumber.Replace(" ", "");
            return phoneNumber;
        }

        /// <summary>
        /// Appends to the unformatted digits and assigns the formatted result to PhoneNumber. The
        /// setter strips it again, so _originalPhoneNumber ends as the old digits plus the new
        /// digit.
        /// </summary>
        public void SetPhoneNumberDigit(string phoneNumberNewDigit)
        {
            _originalPhoneNumber = _originalPhoneNumber + phoneNumberNewDigit;
            PhoneNumber = FormatPhoneNumber(_originalPhoneNumber);
        }

        /// <summary>
        /// Reads the dial prefix straight from the config file each time rather than from
        /// DialNumberForOutgoingCalls, so only a value already saved is used. With prefix "9" and
        /// digits "5551234" the provider dials "95551234".
        /// </summary>
        public void MakePhoneCall()
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            string DialNumber = config.AppSettings.Settings["DialNumberForOutgoingCalls"].Value.ToString();
            string number = _originalPhoneNumber;
            if (DialNumber != null)
            {
                number = DialNumber + number;
            }
            // Only dialling errors from the provider are shown to the user; with no provider the
            // call is skipped without a message.
            try
            {
                if (_ctiProvider != null)
                {
                    _ctiProvider.MakeCall(number);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("There is some problem in dialing the number. Please retry.\n\r\n\rError Detail:\n\r" + ex.Message);
            }
        }
        /// <summary>
        /// Hosts the local service on a port the OS reports as free and writes the resulting
        /// address to config under the key "URI". The static CtiProvider is set from _ctiProvider
        /// at this moment, so it is null unless Initialize has already created the provider.
        /// </summary>
        public void InitializeWCFService()
        {
            try
            {
                _braraVikSvc = new BraraVikService();
                BraraVikService.CtiProvider = _ctiProvider;
                _braraVikSvc.Uri = "http://localhost:" + FreeTcpPort();
                ConfigHelper.UpdateConfig(new List<KeyValuePair<string, string>>() { new KeyValuePair<string, string>("URI", _braraVikSvc.Uri) }, ConfigHelper.GetConfig());
                _braraVikSvc.OpenConnection();
            }
            catch (Exception ex)
            {
                AddToVerboseLog("Exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Errors here, including a call made before InitializeWCFService created the service, go
        /// only to the verbose log.
        /// </summary>
        public void ShutdownWCFService()
        {
            try
            {
                _braraVikSvc.CloseConnection();
            }
            catch (Exception ex)
            {
                AddToVerboseLog("Exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Binding to port 0 on loopback makes the OS pick an unused port; the listener is stopped
        /// right away, so only the number is kept and the port is left unbound.
        /// </summary>
        private static int FreeTcpPort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// The provider is created only on the first call, when it is still null. That first call
        /// resets the phone-system choices, fills AvailableLines and subscribes the event handlers
        /// if the provider reports itself initialized. Later calls, such as the one from
        /// UpdateSettings, only push the current ignore filters.
        /// </summary>
        public void Initialize()
        {
            try
            {
                if (_ctiProvider == null)
                {
                    Configuration config = ConfigHelper.GetConfig();
                    string phoneSystem = ConfigHelper.GetValue("PhoneSystem", config);
                    // An empty PhoneSystem setting leaves the provider null, which falls through
                    // to the failure message below.
                    if (phoneSystem != string.Empty)
                    {
                        _ctiProvider = CtiProviderCreator.Create(phoneSystem);
                    }

                    _availablePhoneSystems.Clear();
                    _availablePhoneSystems.Add(new BraraVikCti.PhoneSystem { Name = "Tapi Compliant" });
                    _availablePhoneSystems.Add(new BraraVikCti.PhoneSystem { Name = "Skype/Lync" });

                    // A provider that exists but is not initialized keeps _ctiProvider set, so
                    // later calls go to the else branch and neither add lines nor subscribe
                    // handlers.
                    if (_ctiProvider != null && _ctiProvider.IsInitialized)
                    {
                        foreach (Line l in _ctiProvider.AvailableLines)
                        {
                            _availableLines.Add(l);
                        }

                        // A blank or non-numeric minimum length becomes 0; for example "7" gives 7
                        // and "" gives 0.
                        _ctiProvider.IgnoreCallCallIdLength = int.TryParse(IgnoreNumberLessThan, out int ignoreLength) ? ignoreLength : 0;
                        _ctiProvider.IgnoreCallCallIdStartsWith = IgnoreNumberStartsWith;
                        _ctiProvider.NewCallLog += _ctiProvider_NewCallLog;
                        _ctiProvider.NewCallTrace += _ctiProvider_NewCallTrace;
                        _ctiProvider.NewCallStateChanged += _ctiProvider_CallStateChanged;
                    }
                    else
                    {
                        AddToVerboseLog("CTI Provider initialization failed!");
                    }
                }
                else
                {
                    _ctiProvider.IgnoreCallCallIdLength = int.TryParse(IgnoreNumberLessThan, out int ignoreLength) ? ignoreLength : 0;
                    _ctiProvider.IgnoreCallCallIdStartsWith = IgnoreNumberStartsWith;
                }
            }
            catch (Exception ex)
            {
                AddToVerboseLog("Exception: " + ex.ToString());
            }
        }



        /// <summary>
        /// The provider may raise this event off the UI thread, so the entry is added through the
        /// dispatcher; Invoke waits until it is added. Only incoming calls then open the CRM page,
        /// on the provider's thread.
        /// </summary>
        private void _ctiProvider_NewCallLog(object sender, NewCallLogEventArgs e)
        {
            var callLog = e.CallLog;
            Application.Current.Dispatcher.Invoke(() =>
            {
                _callLogList.Add(new CallLog
                {
                    CallId = callLog.CallId,
                    CalledID = callLog.CalledId,
                    CallName = callLog.CallName,
                    TimeStamp = callLog.TimeStamp,
                    Type = callLog.Type.ToString()
                });
            });

            if (callLog.Type == BraraVikCti.CallType.Incoming)
            {
                OpenUri(callLog);
            }
        }

        public event ChangeLogControl changeLogControl;

        private void _ctiProvider_NewCallTrace(object sender, NewCallTraceEventArgs e)
        {
            AddToVerboseLog(e.Text);
        }

        /// <summary>
        /// Acts only on incoming calls and only when the CRM configuration turned
        /// LogIncomingPhoneCalls on. Connected creates an activity and Disconnected closes one.
        /// </summary>
        private void _ctiProvider_CallStateChanged(object sender, NewCallStateChangedEventArgs e)
        {
            if (e.IsIncomingCallDirection)
            {
                if (LogIncomingPhoneCalls)
                {
                    if (e.CallState == PhoneCallState.Connected)
                    {
                        CreatePhoneActivity(e.CallId, e.TimeStamp);
                    }
                    if (e.CallState == PhoneCallState.Disconnected)
                    {
                        // Matches by number and takes the earliest start, so two overlapping calls
                        // from the same number are closed in the order they connected. A
                        // disconnect with no recorded connect, for example because the create
                        // failed, is only logged.
                        CallData callData = lstCallData.FindAll(c => c.PhoneNumber == e.CallId).OrderBy(c => c.StartTime).FirstOrDefault();
                        if (callData != null)
                        {
                            UpdatePhoneActivity(callData, e.TimeStamp);
                            // Removing the pair stops a later call from the same number from
                            // updating an activity that is already closed.
                            lstCallData.Remove(callData);
                        }
                        else
                        {
                            AddToVerboseLog(string.Format("Exception: Phone number activity with {0} cannot be updated", e.CallId));
                        }
                    }
                }
            }
        }
        public void ShutdownTapiMgr()
        {
            if (_ctiProvider != null)
            {
                _ctiProvider.ShutDown();
            }
        }

        private void SetCtiActiveLine()
        {
            if (_ctiProvider != null)
            {
                _ctiProvider.ActiveLine = _selectedLine;
            }
        }

        /// <summary>
        /// With callLogDetail true the raw trace is written; otherwise each call log entry becomes
        /// two lines, its call id and then "Type, time". The result is reported with a message box.
        /// </summary>
        public void Save(string fileName, bool callLogDetail)
        {
            LogPayload logPayload = new LogPayload();
            bool resultFlag = false;
            if (callLogDetail)
                resultFlag = logPayload.WriteLog(this.CallTrace, fileName);
            else
            {
                StringBuilder stringBuilder = new StringBuilder();
                foreach (CallLog callLog in this._callLogList)
                {
                    stringBuilder.AppendLine(callLog.CallId);
                    stringBuilder.AppendLine(callLog.Type + ", " + callLog.TimeStampText);
                }
                resultFlag = logPayload.WriteLog(stringBuilder.ToString(), fileName);
            }
            if (resultFlag)
                MessageBox.Show("Log Saved");
            else
                MessageBox.Show("Log cannot be Saved");
        }

        /// <summary>
        /// The emptiness check uses the trimmed value, but the last character of the untrimmed
        /// value is removed; the display is then refreshed through PhoneNumber.
        /// </summary>
        public void RemovePhoneNumberDigit()
        {
            if (_originalPhoneNumber.Trim().Length > 0)
            {
                _originalPhoneNumber = _originalPhoneNumber.Remove(_originalPhoneNumber.Length - 1);
                PhoneNumber = FormatPhoneNumber(_originalPhoneNumber);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Clearing the trace goes through AddToVerboseLog, so it takes effect only when LogVerbose
        /// is on; if it is off the flag stays set until the next empty string reaches CallTrace.
        /// </summary>
        public void ClearLog(bool callLogDetail)
        {
            if (callLogDetail)
            {
                ClearLogEnteries = true;
                AddToVerboseLog(string.Empty);
            }
            else
                _callLogList.Clear();
        }

        /// <summary>
        /// Reads each appSettings key in turn; a missing key has a null entry, so the Value access
        /// throws. That error is logged and false is returned, and properties set before it keep
        /// their new values. Convert.ToBoolean needs "True" or "False" in any letter case.
        /// </summary>
        public bool LoadSettings()
        {
            try
            {
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                CRMUrl = config.AppSettings.Settings["CrmUrl"].Value;
                CallerIDQueryName = config.AppSettings.Settings["CallerIdQueryName"].Value;
                DefaultFileLocation = config.AppSettings.Settings["LogFilePath"].Value;
                IgnoreNumberLessThan = config.AppSettings.Settings["IgnoreCallNumberLengthLessThan"].Value;
                IgnoreNumberStartsWith = config.AppSettings.Settings["IgnoreCallNumberStartsWith"].Value;
                LogVerbose = Convert.ToBoolean(config.AppSettings.Settings["LogVerbose"].Value);
                ExtraQuery = config.AppSettings.Settings["ExtraQuery"].Value;
                IgnoreNumberContaining = config.AppSettings.Settings["IgnoreNumberContaining"].Value;
                DialNumberForOutgoingCalls = config.AppSettings.Settings["DialNumberForOutgoingCalls"].Value;
                SingleInstance = Convert.ToBoolean(config.AppSettings.Settings["SingleInstance"].Value);
                PhoneSystem = config.AppSettings.Settings["PhoneSystem"].Value;
                ChangeCallLogTabText();
                return true;
            }
            catch (Exception ex)
            {
                AddToVerboseLog("Exception: " + ex.ToString());
                return false;
            }
        }

        //ConnectionViewModel on change, change the logging fields
        private void OnConnectionChanged(CrmServiceClient crmSvc)
        {
            // Called through ConnectionViewModel's event each time the CRM connection changes, so
            // the flags below are reloaded for every new connection.
            Connection = crmSvc;
            InitializeLoggingSettings();
        }

        private void InitializeLoggingSettings()
        {
            try
            {
                // Uses the web proxy client when the connection has one and falls back to the
                // service proxy otherwise; the activity methods below choose the same way.
                IOrganizationService orgService = (Connection.OrganizationWebProxyClient != null) ? Connection.OrganizationWebProxyClient : Connection.OrganizationServiceProxy;
                // The flags are reset before the query, so a failed query or a missing row leaves
                // both off rather than keeping values from an earlier connection.
                LogIncomingPhoneCalls = false;
                OpenIncomingPhoneCallLogs = false;

                QueryExpression query = new QueryExpression("pocall_braravikconfiguration");
                query.ColumnSet = new ColumnSet("pocall_name", "pocall_value");
                // One OR query fetches all three configuration rows in a single call; they are
                // then split by name in memory.
                query.Criteria = new FilterExpression(LogicalOperator.Or);
                query.Criteria.Conditions.Add(new ConditionExpression("pocall_name", ConditionOperator.Equal, "LogIncomingPhoneCall"));
                query.Criteria.Conditions.Add(new ConditionExpression("pocall_name", ConditionOperator.Equal, "OpenIncomingPhoneCallLog"));
                query.Criteria.Conditions.Add(new ConditionExpression("pocall_name", ConditionOperator.Equal, "UCIAppID"));

                EntityCollection entityCollection = orgService.RetrieveMultiple(query);

                IEnumerable<Entity> entitiesLogInPhoneCall = entityCollection.Entities.Where(e => e.GetAttributeValue<string>("pocall_name") == "LogIncomingPhoneCall");
                IEnumerable<Entity> entitiesOpenIncomingPhoneCallLog = entityCollection.Entities.Where(e => e.GetAttributeValue<string>("pocall_name") == "OpenIncomingPhoneCallLog");
                IEnumerable<Entity> entitiesUCIAppID = entityCollection.Entities.Where(e => e.GetAttributeValue<string>("pocall_name") == "UCIAppID");

                // Only the exact value "Yes" turns a flag on; any other value, or no row, leaves
                // it off.
                if (entitiesLogInPhoneCall.FirstOrDefault() != null)
                    if (entitiesLogInPhoneCall.FirstOrDefault().GetAttributeValue<string>("pocall_value") == "Yes")
                        LogIncomingPhoneCalls = true;

                if (entitiesOpenIncomingPhoneCallLog.FirstOrDefault() != null)
                    if (entitiesOpenIncomingPhoneCallLog.FirstOrDefault().GetAttributeValue<string>("pocall_value") == "Yes")
                        OpenIncomingPhoneCallLogs = true;

                // UCIAppID is replaced only when the stored value parses as a GUID; otherwise the
                // previous value is kept. The GUID is written back in its standard hyphenated
                // form.
                if (entitiesUCIAppID.FirstOrDefault() != null)
                {
                    Guid _UCIAppID;
                    bool retVal = Guid.TryParse(entitiesUCIAppID.FirstOrDefault().GetAttributeValue<string>("pocall_value"), out _UCIAppID);
                    if (retVal)
                        UCIAppID = _UCIAppID.ToString();
                }

            }
            catch (Exception ex)
            {
                AddToVerboseLog("Exception: " + ex.ToString());
            }
        }


        /// <summary>
        /// Keeps the tab caption in line with LogVerbose and tells the changeLogControl subscriber
        /// the new mode.
        /// </summary>
        private void ChangeCallLogTabText()
        {
            if (LogVerbose)
                CallLogTabText = "CALL LOG - VERBOSE";
            else
                CallLogTabText = "CALL LOG";

            if (changeLogControl != null)
                changeLogControl(this, LogVerbose);
        }

        /// <summary>
        /// Writes the editable settings back to the config file; PhoneSystem and ExtraQuery are not
        /// written. RefreshSection drops the cached appSettings, LoadSettings reads the values
        /// back, and Initialize pushes the ignore filters to an existing provider. Any error is
        /// logged and returns false.
        /// </summary>
        public bool UpdateSettings()
        {
            try
            {
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                config.AppSettings.Settings["LogFilePath"].Value = DefaultFileLocation;
                config.AppSettings.Settings["IgnoreCallNumberLengthLessThan"].Value = IgnoreNumberLessThan;
                config.AppSettings.Settings["IgnoreCallNumberStartsWith"].Value = IgnoreNumberStartsWith;
                config.AppSettings.Settings["CallerIdQueryName"].Value = CallerIDQueryName;
                config.AppSettings.Settings["CrmUrl"].Value = CRMUrl;
                config.AppSettings.Settings["LogVerbose"].Value = LogVerbose.ToString();
                config.AppSettings.Settings["IgnoreNumberContaining"].Value = IgnoreNumberContaining;
                config.AppSettings.Settings["DialNumberForOutgoingCalls"].Value = DialNumberForOutgoingCalls;
                config.AppSettings.Settings["SingleInstance"].Value = SingleInstance.ToString();
                config.Save(ConfigurationSaveMode.Full);
                ChangeCallLogTabText();
                ConfigurationManager.RefreshSection("appSettings");
                LoadSettings();
                Initialize();
                return true;
            }
            catch (Exception ex)
            {
                AddToVerboseLog("Exception: " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Nothing is recorded while LogVerbose is off, and no line break is added, so callers'
        /// text joins the trace as given.
        /// </summary>
        private void AddToVerboseLog(string logMessage)
        {
            if (LogVerbose)
                CallTrace = logMessage;
        }

        /// <summary>
        /// Builds the CRM web-resource address for a call and opens it with the shell, which starts
        /// the default browser. A missing "&amp;" is added in front of ExtraQuery and a missing "/"
        /// at the end of the base URL.
        /// </summary>
        private void OpenUri(BraraVikCti.CallLog callLog)
        {
            string crmUrl = CRMUrl;
            string callerIdQuerystringName = CallerIDQueryName.Trim();
            string extraQuery = ExtraQuery;

            if (extraQuery != "")
            {
                if (!extraQuery.StartsWith("&"))
                {
                    extraQuery = "&" + extraQuery;
                }
            }

            if (!crmUrl.EndsWith("/"))
            {
                crmUrl += "/";
            }

            // The whole query string is escaped into a single data parameter. With
            // CallerIDQueryName "phone", CallId "5551234", CalledId "200" and ExtraQuery "x=1",
            // data becomes "phone%3D5551234%26calledid%3D200%26appid%3D…%26x%3D1".
            string queryString = callerIdQuerystringName + "=" + callLog.CallId + "&calledid=" + callLog.CalledId + "&appid=" + UCIAppID + extraQuery;
            crmUrl = crmUrl + "WebResources/pocall_/BraraVik.html?data=" + Uri.EscapeDataString(queryString);

            //Get current foreground window
            IntPtr currentWindow = GetForegroundWindow();

            //Open CRM preview
            Process.Start(crmUrl);

            //Wait for CRM preview page to grab the focus
            Thread.Sleep(300);

            //Restore the focus back to previous window
            SetForegroundWindow(currentWindow);
        }

        /// <summary>
        /// Follows the same steps as OpenUri, but with a fixed base URL, called id and app id, and
        /// with the digits currently entered as the caller.
        /// </summary>
        public void OpenUriTest()
        {
            string crmUrl = "https://crm-test.example/";
            string callerIdQuerystringName = CallerIDQueryName.Trim();
            string extraQuery = ExtraQuery;

            if (extraQuery != "")
            {
                if (!extraQuery.StartsWith("&"))
                {
                    extraQuery = "&" + extraQuery;
                }
            }

            if (!crmUrl.EndsWith("/"))
            {
                crmUrl += "/";
            }
            string uciAppId = "YOUR-UCI-APP-ID";
            string queryString = callerIdQuerystringName + "=" + _originalPhoneNumber + "&calledid="+ "5550100000" +"&appid=" + uciAppId + extraQuery;
            crmUrl = crmUrl + "WebResources/pocall_/BraraVik.html?data=" + Uri.EscapeDataString(queryString);

            //Get current foreground window
            IntPtr currentWindow = GetForegroundWindow();

            //Open CRM preview
            Process.Start(crmUrl);

            //Wait for CRM preview page to grab the focus
            Thread.Sleep(300);

            //Restore the focus back to previous window
            SetForegroundWindow(currentWindow);
        }


        /// <summary>
        /// Creates a CRM phonecall activity for a connected incoming call and records it in
        /// lstCallData so the disconnect can set its end time. WhoAmI returns the signed-in user,
        /// who is placed in the "to" party list.
        /// </summary>
        private void CreatePhoneActivity(string callId, DateTime timeStamp)
        {
            try
            {
                IOrganizationService orgService = (Connection.OrganizationWebProxyClient != null) ? Connection.OrganizationWebProxyClient : Connection.OrganizationServiceProxy;
                Guid UserId = ((WhoAmIResponse)orgService.Execute(new WhoAmIRequest())).UserId;
                Entity from = new Entity("activityparty");
                from["partyid"] = new EntityReference("systemuser", UserId);
                Entity phonecall = new Entity("phonecall");
                // CRM date values are stored in UTC, so the local timestamp from the provider is
                // converted first.
                phonecall["actualstart"] = timeStamp.ToUniversalTime();
                phonecall["phonenumber"] = callId;
                phonecall["to"] = new Entity[] { from };
                // In CRM a directioncode of false marks the phone call as incoming.
                phonecall["directioncode"] = false;
                Guid activityId = orgService.Create(phonecall);
                lstCallData.Add(new CallData { PhoneNumber = callId, PhoneCallActivityId = activityId, StartTime = timeStamp });
                if (OpenIncomingPhoneCallLogs)
                {
                    string crmUrl = CRMUrl;
                    if (!crmUrl.EndsWith("/"))
                    {
                        crmUrl += "/";
                    }
                    // Braces around the record id are URL-encoded as %7b and %7D, giving for
                    // example "…&id=%7b<guid>%7D".
                    crmUrl = crmUrl + "main.aspx?etn=phonecall&pagetype=entityrecord&id=%7b" + activityId.ToString() + "%7D";
                    Process.Start(crmUrl);
                }
            }
            catch (Exception ex)
            {
                AddToVerboseLog("Exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// An entity that carries only its id and actualend makes Update change just that column on
        /// the existing activity.
        /// </summary>
        private void UpdatePhoneActivity(CallData callData, DateTime endTime)
        {
            try
            {
                IOrganizationService orgService = (Connection.OrganizationWebProxyClient != null) ? Connection.OrganizationWebProxyClient : Connection.OrganizationServiceProxy;
                Entity phonecall = new Entity("phonecall");
                phonecall.Id = callData.PhoneCallActivityId;
                phonecall["actualend"] = endTime.ToUniversalTime();
                orgService.Update(phonecall);
            }
            catch (Exception ex)
            {
                AddToVerboseLog("Exception: " + ex.ToString());
            }
        }
        #region Skype integration
        /// <summary>
        /// Win32 calls used by the URI openers to note which window has focus and return focus to
        /// it after the browser opens.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        #endregion
    }
}
