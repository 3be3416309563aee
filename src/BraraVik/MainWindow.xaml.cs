/*
 * Drives the main phone window: keypad, call log and settings actions are passed to the
 * MainWindowViewModel taken from the DataContext, while the window itself only swaps panel
 * visibility, styles and images. A Windows Forms tray icon built in the constructor can restore
 * the window or exit the application. Window_Loaded must run before any handler that uses
 * _mainViewModel. It fetches the view model, loads settings, optionally hooks the message loop for
 * the single-instance restore message, starts the view model services and asks for a connection
 * when the stored one is not valid. The close and exit paths call ShutdownTapiMgr on the view
 * model before the application shuts down.
 */
using BraraVik.Helper;
using BraraVik.ViewModel;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BraraVik
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

        //Notifyicon
        private System.Windows.Forms.NotifyIcon BraraVikNotifyIcon;
        /// <summary>
        /// The tray menu holds a single exit item and uses the Windows Forms type because
        /// NotifyIcon.ContextMenu accepts only that type.
        /// </summary>
        private System.Windows.Forms.ContextMenu contextMenu1;
        private System.Windows.Forms.MenuItem exitMenuItem_tray;
        /// <summary>
        /// Passing this container to the NotifyIcon constructor registers the tray icon with it.
        /// </summary>
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Stays null until Window_Loaded reads it from the DataContext that MainWindow.xaml
        /// creates, so the handlers that use it rely on Loaded having already run.
        /// </summary>
        MainWindowViewModel _mainViewModel = null;

        public MainWindow()
        {
            InitializeComponent();
            components = new Container();
            this.contextMenu1 = new System.Windows.Forms.ContextMenu();
            this.exitMenuItem_tray = new System.Windows.Forms.MenuItem();

            this.contextMenu1.MenuItems.AddRange(
                        new System.Windows.Forms.MenuItem[] { this.exitMenuItem_tray });

            // Initialize exitMenuItem_tray
            this.exitMenuItem_tray.Index = 0;
            // The ampersand makes x the access key of this menu item.
            this.exitMenuItem_tray.Text = "E&xit PowerCTI";
            this.exitMenuItem_tray.Click += new System.EventHandler(this.exitMenuItem_tray_Click);

            BraraVikNotifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            // Takes the icon Windows shows for the running executable, so the tray icon matches
            // the program file.
            System.Drawing.Icon icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
            BraraVikNotifyIcon.Icon = icon;

            BraraVikNotifyIcon.ContextMenu = this.contextMenu1;
            BraraVikNotifyIcon.Text = "PowerCTI";
            BraraVikNotifyIcon.BalloonTipText = "PowerCTI";
            // The icon is visible from launch, not only after minimizing to the tray, so its exit
            // item can be clicked before Window_Loaded has run.
            BraraVikNotifyIcon.Visible = true;
            // Double-clicking the icon restores the window through the same ActivateWindow path as
            // the single-instance message.
            BraraVikNotifyIcon.DoubleClick += new EventHandler(BraraVikNotifyIcon_DoubleClick);
            
        }

        // This is a window process handling method that is used to listen for messages sent from Windows to the app.
        // This is required for being able to restore the single instance of the app if multiple instances are launched.
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Only this message is acted on. Returning zero without setting handled leaves every
            // message, this one included, to the window's normal processing.
            if (msg == Interop.WM_SHOWBRARAVIK)
            {
                ActivateWindow();
            }
            return IntPtr.Zero;
        }

        private void ActivateWindow()
        {
            // MinimizeToTray both hides and minimizes the window, so a minimized window may also
            // be hidden and needs Show before it is set back to Normal. A window that is merely
            // behind others only needs Activate.
            if (this.WindowState == System.Windows.WindowState.Minimized)
            {
                this.Show();
                this.WindowState = System.Windows.WindowState.Normal;
            }
            this.Activate();
        }

        private void BraraVikNotifyIcon_DoubleClick(Object Sender, System.EventArgs e)
        {
            ActivateWindow();
        }

        private void exitMenuItem_tray_Click(Object Sender, System.EventArgs e)
        {
            ExitApplication();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Each keypad button's content is a StackPanel whose first TextBlock holds its symbol,
            // so clicking btnSeven sends "7" and btnHash sends "#". A button whose panel has no
            // children sends nothing.
            Button button = (sender as Button);
            StackPanel stackPanel = button.Content as StackPanel;
            if (stackPanel.Children.Count > 0)
            {
                _mainViewModel.SetPhoneNumberDigit(((stackPanel.Children[0]) as TextBlock).Text);
            }
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            _mainViewModel.RemovePhoneNumberDigit();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // All other handlers use the view model from this point on.
            _mainViewModel = this.DataContext as MainWindowViewModel;
            // The handler is subscribed before LoadSettings and Initialize, so a log-mode change
            // raised while they run already reaches ShowLogControl.
            _mainViewModel.changeLogControl += ShowLogControl;
            _mainViewModel.LoadSettings();

            // SingleInstance is read after LoadSettings. The hook needs the window's HWND, which
            // exists once the window is loaded, so it cannot be added in the constructor.
            if (_mainViewModel.SingleInstance)
            {
                WindowInteropHelper windowInteropHelper = new WindowInteropHelper(this);
                HwndSource source = HwndSource.FromHwnd(windowInteropHelper.Handle);
                source.AddHook(new HwndSourceHook(WndProc));
            }
            // The services start before the connection window is built because that window
            // receives AvailableLines and AvailablePhoneSystems from the view model.
            _mainViewModel.Initialize();
            _mainViewModel.InitializeWCFService();

            ConnectionWindow cw = new ConnectionWindow(_mainViewModel.AvailableLines, _mainViewModel.AvailablePhoneSystems);
            // The dialog appears only for an invalid connection. ShowDialog blocks until it
            // closes, and the owner keeps it above this window.
            if(!cw.ViewModel.IsValidConnection)
            {
                cw.Owner = this;
                cw.ShowDialog();
            }

            // These values are copied whether or not the dialog was shown; with a valid connection
            // they come straight from the connection view model.
            _mainViewModel.CRMUrl = cw.ViewModel.CrmUrl;
            _mainViewModel.SelectedLine = cw.ViewModel.SelectedLine;
        }

        /// <summary>
        /// Both log views share the same grid row and exactly one is visible at a time.
        /// btnSave_Click and btnClearLog_Click read that visibility to decide the verbose flag.
        /// </summary>
        private void ShowLogControl(object sender, bool logVerbose)
        {
            if (logVerbose)
            {
                lstCallLog.Visibility = System.Windows.Visibility.Hidden;
                rtbCallLogDetail.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                lstCallLog.Visibility = System.Windows.Visibility.Visible;
                rtbCallLogDetail.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        private void btnCall_Click(object sender, RoutedEventArgs e)
        {
            _mainViewModel.MakePhoneCall();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog sfd = new Microsoft.Win32.SaveFileDialog();
            string filename = string.Empty;
            // Builds a 14-character stamp: a four-digit year, then month, day, hour, minute and
            // second, each padded to two digits, so month 3 becomes "03". All parts come from one
            // reading of DateTime.Now.
            DateTime now = DateTime.Now;
            filename = now.Year.ToString() + now.Month.ToString("00") + now.Day.ToString("00") + now.Hour.ToString("00") + now.Minute.ToString("00") + now.Second.ToString("00");
            sfd.FileName = "logFile" + filename;
            sfd.DefaultExt = ".text";
            sfd.Filter = "Text documents (.txt)|*.txt";
            bool? answer = sfd.ShowDialog();

            // ShowDialog returns true only when the user confirms a file; cancelling yields false
            // and nothing is saved.
            if (answer == true)
            {
                bool logVerbose = false;
                // Verbose mode comes from whichever log view is on screen, so the saved file
                // matches what the user sees.
                if (rtbCallLogDetail.Visibility == Visibility.Visible) logVerbose = true;

                string fileName = sfd.FileName;
                _mainViewModel.Save(fileName, logVerbose);
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // The TAPI manager is stopped and the tray icon hidden before the application is told
            // to shut down.
            _mainViewModel.ShutdownTapiMgr();
            BraraVikNotifyIcon.Visible = false;
            App.Current.Shutdown();
        }

        private void btnMinimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = System.Windows.WindowState.Minimized;
        }

        private void tbPhoneCall_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Pressing the Phone tab header gives the tab control the white style; the Call Log
            // header gives it the WhiteSmoke style. The button-down and button-up handlers of each
            // tab set the same style.
            tc.Style = this.Resources["TabControlStyleME"] as Style;
        }

        private void tbCallLog_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            tc.Style = this.Resources["TabControlCallLog"] as Style;
        }

        private void btnAnswer_Click(object sender, RoutedEventArgs e)
        {

        }

        private void btnHangup_Click(object sender, RoutedEventArgs e)
        {

        }

        private void TabItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            tc.Style = this.Resources["TabControlCallLog"] as Style;
        }

        private void TabItem_MouseLeftButtonUp_1(object sender, MouseButtonEventArgs e)
        {
            tc.Style = this.Resources["TabControlStyleME"] as Style;
        }

        private void btnClearLog_Click(object sender, RoutedEventArgs e)
        {
            bool logVerbose = false;
            // As in btnSave_Click, the visible log view decides which log is cleared.
            if (rtbCallLogDetail.Visibility == Visibility.Visible) logVerbose = true;
            _mainViewModel.ClearLog(logVerbose);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            _mainViewModel.ShutdownTapiMgr();
        }

        private void ExitApplication()
        {
            // The tray menu exists from the constructor, so this method can run before
            // Window_Loaded has assigned the view model.
            if (_mainViewModel != null)
            {
                _mainViewModel.ShutdownTapiMgr();
                _mainViewModel.ShutdownWCFService();
            }
            // BeginInvoke queues the shutdown on the dispatcher, so the menu click handler that
            // called ExitApplication returns first.
            this.Dispatcher.BeginInvoke((Action)(() => { System.Windows.Application.Current.Shutdown(); }));
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            // Settings are loaded each time the panel opens, so it shows the values from
            // LoadSettings rather than whatever was left after a Cancel.
            _mainViewModel.LoadSettings();
            tc.Visibility = System.Windows.Visibility.Hidden;
            spSettings.Visibility = System.Windows.Visibility.Visible;
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            // The window menu's Exit hides the tray icon here, while the tray menu's exit item
            // goes straight to ExitApplication.
            BraraVikNotifyIcon.Visible = false;
            ExitApplication();
        }

        private void btnSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            // UpdateSettings runs before the panels are swapped back to the tabs.
            _mainViewModel.UpdateSettings();
            spSettings.Visibility = System.Windows.Visibility.Hidden;
            tc.Visibility = System.Windows.Visibility.Visible;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // UpdateSettings is not called here, and the next Settings_Click reloads the values,
            // so edits made in the panel are discarded.
            spSettings.Visibility = System.Windows.Visibility.Hidden;
            tc.Visibility = System.Windows.Visibility.Visible;
        }

        private void MinimizeToTray_Click(object sender, RoutedEventArgs e)
        {
            // Hide takes the window off the screen and the taskbar. The minimized state is what
            // lets ActivateWindow recognise it and call Show again. The balloon timeout is 400
            // milliseconds.
            this.Hide();
            this.WindowState = WindowState.Minimized;
            BraraVikNotifyIcon.Visible = true;
            BraraVikNotifyIcon.ShowBalloonTip(400);
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The window has no title bar (WindowStyle None), so DragMove lets the user drag it
            // from any surface. DragMove throws unless the left button is down, hence the check.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            // A left click opens the button's context menu directly below it instead of waiting
            // for a right click. The hover image is set here and is reset by ContextMenu_Closed.
            Button btn = sender as Button;
            ContextMenu contextMenu = btn.ContextMenu;

            contextMenu.PlacementTarget = btn;
            contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            contextMenu.IsOpen = true;
            Uri uri = new Uri("pack://application:,,,/Images/Settings-Hover.png");
            imgSettings.Source = new BitmapImage(uri);
        }

        private void ContextMenu_Closed(object sender, RoutedEventArgs e)
        {
            // Restores the normal settings image once the menu closes.
            Uri uri = new Uri("pack://application:,,,/Images/Settings.png");
            imgSettings.Source = new BitmapImage(uri);
        }

        private void btnSettings_MouseEnter(object sender, MouseEventArgs e)
        {
            // Shows the hover image while the pointer is over the settings button.
            Uri uri = new Uri("pack://application:,,,/Images/Settings-Hover.png");
            imgSettings.Source = new BitmapImage(uri);
        }

        private void btnSettings_MouseLeave(object sender, MouseEventArgs e)
        {
            // Restores the normal image when the pointer leaves.
            Uri uri = new Uri("pack://application:,,,/Images/Settings.png");
            imgSettings.Source = new BitmapImage(uri);
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            // The About panel replaces the whole main grid, settings button included, so
            // btnOK_Click is the only way back.
            grdMain.Visibility = System.Windows.Visibility.Hidden;
            spAbout.Visibility = System.Windows.Visibility.Visible;
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Starting the URL opens it through the shell in the default browser. Setting Handled
            // stops the Hyperlink from navigating on its own.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            spAbout.Visibility = System.Windows.Visibility.Hidden;
            grdMain.Visibility = System.Windows.Visibility.Visible;
        }

        private void txtCallNumber_KeyDown(object sender, KeyEventArgs e)
        {
            // Typing into the number box lights up the matching keypad button with MouseOverStyle
            // until KeyUp restores it. Top-row and numpad digits both map to a button, and
            // Key.Multiply is the numpad star. No key lights btnHash.
            switch (e.Key)
            {
                case Key.D1:
                case Key.NumPad1:
                    btnOne.Style = this.Resources["MouseOverStyle"] as Style;
                    break;

                case Key.D2:
                case Key.NumPad2:
                    btnTwo.Style = this.Resources["MouseOverStyle"] as Style;
                    break;

                case Key.D3:
                case Key.NumPad3:
                    btnThree.Style = this.Resources["MouseOverStyle"] as Style;
                    break;

                case Key.D4:
                case Key.NumPad4:
                    btnFour.Style = this.Resources["MouseOverStyle"] as Style;
                    break;

                case Key.D5:
                case Key.NumPad5:
                    btnFive.Style = this.Resources["MouseOverStyle"] as Style;
                    break;

                case Key.D6:
                case Key.NumPad6:
                    btnSix.Style = this.Resources["MouseOverStyle"] as Style;
                    break;

                case Key.D7:
                case Key.NumPad7:
                    btnSeven.Style = this.Resources["MouseOverStyle"] as Style;
                    break;

                case Key.D8:
                case Key.NumPad8:
                    btnEight.Style = this.Resources["MouseOverStyle"] as Style;
                    break;

                case Key.D9:
                case Key.NumPad9:
                    btnNine.Style = this.Resources["MouseOverStyle"] as Style;
                    break;

                case Key.D0:
                case Key.NumPad0:
                    btnZero.Style = this.Resources["MouseOverStyle"] as Style;
                    break;

                case Key.Multiply:
                    btnStar.Style = this.Resources["MouseOverStyle"] as Style;
                    break;
            }
        }

        private void txtCallNumber_KeyUp(object sender, KeyEventArgs e)
        {
            // Each restored style must match the style MainWindow.xaml gives that button
            // (digitButton or one of its border variants), so a style change in the XAML needs the
            // same change here.
            switch (e.Key)
            {
                case Key.D1:
                case Key.NumPad1:
                    btnOne.Style = Application.Current.FindResource("digitButton") as Style;
                    break;

                case Key.D2:
                case Key.NumPad2:
                    btnTwo.Style = Application.Current.FindResource("digitButton") as Style;
                    break;

                case Key.D3:
                case Key.NumPad3:
                    btnThree.Style = Application.Current.FindResource("digitButtonLeftTopRightBorder") as Style;
                    break;

                case Key.D4:
                case Key.NumPad4:
                    btnFour.Style = Application.Current.FindResource("digitButton") as Style;
                    break;

                case Key.D5:
                case Key.NumPad5:
                    btnFive.Style = Application.Current.FindResource("digitButton") as Style;
                    break;

                case Key.D6:
                case Key.NumPad6:
                    btnSix.Style = Application.Current.FindResource("digitButtonLeftTopRightBorder") as Style;
                    break;

                case Key.D7:
                case Key.NumPad7:
                    btnSeven.Style = Application.Current.FindResource("digitButton") as Style;
                    break;

                case Key.D8:
                case Key.NumPad8:
                    btnEight.Style = Application.Current.FindResource("digitButton") as Style;
                    break;

                case Key.D9:
                case Key.NumPad9:
                    btnNine.Style = Application.Current.FindResource("digitButtonLeftTopRightBorder") as Style;
                    break;

                case Key.D0:
                case Key.NumPad0:
                    btnZero.Style = Application.Current.FindResource("digitButtonLeftTopBottomBorder") as Style;
                    break;

                case Key.Multiply:
                    btnStar.Style = Application.Current.FindResource("digitButtonLeftTopBottomBorder") as Style;
                    break;
            }

        }
    }
}
