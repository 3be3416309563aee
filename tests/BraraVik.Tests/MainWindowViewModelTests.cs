/*
 * Tests MainWindowViewModel with the loadable phone system providers. Each test that needs a
 * running model resets the config to the given settings, loads them and initializes, then reaches
 * the provider the model created through StubCtiProvider.Latest. The cases cover the choice of
 * provider, the ignore rules, settings edits, keypad formatting, clearing the logs and
 * LogPayload's file writes.
 */
using BraraVik.Helper;
using BraraVik.ViewModel;
using BraraVikTapiAsterisk;
using System.IO;
using System.Linq;
using Xunit;

namespace BraraVik.Tests
{
    public class MainWindowViewModelTests
    {
        private static MainWindowViewModel StartedViewModel(params string[] settings)
        {
            // The settings alternate names and values, for example LogVerbose, True.
            TestConfig.Reset(settings);
            MainWindowViewModel viewModel = new MainWindowViewModel();
            viewModel.LoadSettings();
            viewModel.Initialize();
            return viewModel;
        }

        [Fact]
        public void Initialize_ListsTheProvidersLinesAndHandsItTheIgnoreRulesAndEvents()
        {
            MainWindowViewModel viewModel = StartedViewModel("LogVerbose", "True", "IgnoreCallNumberLengthLessThan", "5", "IgnoreCallNumberStartsWith", "00");
            // The provider's constructor sets Latest, so this is the provider that Initialize just
            // created.
            StubCtiProvider provider = StubCtiProvider.Latest;

            Assert.IsType<TapiAsteriskProvider>(provider);
            Assert.Equal(new[] { "Line 1", "Line 2" }, viewModel.AvailableLines.Select(l => l.Name));
            Assert.Equal(new[] { "Tapi Compliant", "Skype/Lync" }, viewModel.AvailablePhoneSystems.Select(p => p.Name));
            Assert.Equal(5, provider.IgnoreCallCallIdLength);
            Assert.Equal("00", provider.IgnoreCallCallIdStartsWith);

            viewModel.SelectedLine = viewModel.AvailableLines[1];
            Assert.Same(viewModel.AvailableLines[1], provider.ActiveLine);

            // Worked case: 1234 has 4 digits, fewer than 5, so the provider only traces it as
            // ignored and raises no call events.
            provider.Ring("1234", "100");
            Assert.Contains("Ignored call from 1234", viewModel.CallTrace);

            viewModel.ShutdownTapiMgr();
            Assert.False(provider.IsInitialized);
        }

        [Fact]
        public void Initialize_LoadsTheLyncProviderForSkype()
        {
            MainWindowViewModel viewModel = StartedViewModel("PhoneSystem", "Skype/Lync");

            viewModel.SelectedLine = viewModel.AvailableLines[0];

            // LyncProvider.StubCtiProvider is a separate type from
            // BraraVikTapiAsterisk.StubCtiProvider, with its own static Latest, apart from the one
            // the other tests read.
            Assert.IsType<LyncProvider.LyncProvider>(LyncProvider.StubCtiProvider.Latest);
            Assert.Same(viewModel.AvailableLines[0], LyncProvider.StubCtiProvider.Latest.ActiveLine);
        }

        [Fact]
        public void Initialize_ReportsAFailureInTheTrace()
        {
            // An empty PhoneSystem gives no provider to load. The failure shows up in the trace,
            // and Initialize does not throw out of StartedViewModel.
            MainWindowViewModel viewModel = StartedViewModel("LogVerbose", "True", "PhoneSystem", "");

            Assert.Contains("CTI Provider initialization failed!", viewModel.CallTrace);
        }

        [Fact]
        public void Initialize_AnEmptyMinimumLengthIgnoresNoLengthAndKeepsTheOtherRuleAndTheEvents()
        {
            MainWindowViewModel viewModel = StartedViewModel("LogVerbose", "True", "IgnoreCallNumberLengthLessThan", "", "IgnoreCallNumberStartsWith", "00");
            StubCtiProvider provider = StubCtiProvider.Latest;

            // The empty length setting becomes 0, and no caller id is shorter than 0 characters.
            // So only the 00 prefix rule can ignore a call, as 0012345 shows.
            Assert.Equal(0, provider.IgnoreCallCallIdLength);
            provider.Ring("0012345", "100");
            Assert.Contains("Ignored call from 0012345", viewModel.CallTrace);

            viewModel.IgnoreNumberStartsWith = "11";
            Assert.True(viewModel.UpdateSettings());
            Assert.Equal("11", provider.IgnoreCallCallIdStartsWith);
            Assert.DoesNotContain("Exception", viewModel.CallTrace);
        }

        [Fact]
        public void Keypad_FormatsSevenTenAndElevenDigitsAndBack()
        {
            MainWindowViewModel viewModel = new MainWindowViewModel();
            // Types the eleven digits one at a time and keeps the text shown after each one. So
            // shown[6] is seven digits, 1555123, and shown[9] is ten digits, 1555123456.
            string[] shown = "15551234567".Select(digit => { viewModel.SetPhoneNumberDigit(digit.ToString()); return viewModel.PhoneNumber; }).ToArray();

            Assert.Equal("155-5123", shown[6]);
            Assert.Equal("(155) 512-3456", shown[9]);
            Assert.Equal("1-555-123-4567", shown[10]);

            // Removing one digit from eleven leaves ten, shown again with area code formatting. A
            // second removal leaves nine digits, which the keypad shows unformatted.
            viewModel.RemovePhoneNumberDigit();
            Assert.Equal("(155) 512-3456", viewModel.PhoneNumber);
            viewModel.RemovePhoneNumberDigit();
            Assert.Equal("155512345", viewModel.PhoneNumber);
        }

        [Fact]
        public void Settings_AnEditIsSavedToTheConfigAndTheProviderAndACancelledOneIsDropped()
        {
            MainWindowViewModel viewModel = StartedViewModel();
            bool? verboseShown = null;
            // changeLogControl reports the new verbose flag; verboseShown stays null unless
            // UpdateSettings raises it.
            viewModel.changeLogControl += (sender, logVerbose) => verboseShown = logVerbose;

            viewModel.IgnoreNumberLessThan = "7";
            viewModel.DialNumberForOutgoingCalls = "9";
            viewModel.LogVerbose = true;
            Assert.True(viewModel.UpdateSettings());

            Assert.Equal("7", TestConfig.Get("IgnoreCallNumberLengthLessThan"));
            Assert.Equal("9", TestConfig.Get("DialNumberForOutgoingCalls"));
            Assert.Equal(7, StubCtiProvider.Latest.IgnoreCallCallIdLength);
            Assert.Equal("CALL LOG - VERBOSE", viewModel.CallLogTabText);
            Assert.True(verboseShown);

            viewModel.CallerIDQueryName = "edited";
            // LoadSettings rereads the config, so the edit, which was never saved with
            // UpdateSettings, gives way to the value the reset config yields.
            viewModel.LoadSettings();
            Assert.Equal("callerid", viewModel.CallerIDQueryName);
        }

        [Fact]
        public void ClearLog_ClearsTheTraceOrTheCallLogList()
        {
            MainWindowViewModel viewModel = StartedViewModel("LogVerbose", "True", "IgnoreCallNumberLengthLessThan", "5");
            // An ignored call fills the trace without raising call events, so no call log handler
            // runs here.
            StubCtiProvider.Latest.Ring("1234", "100");
            Assert.NotEqual("", viewModel.CallTrace);
            viewModel.CallLogList.Add(new CallLog { CallId = "5551234567" });

            viewModel.ClearLog(true);
            Assert.Equal("", viewModel.CallTrace);
            Assert.Single(viewModel.CallLogList);

            viewModel.ClearLog(false);
            Assert.Empty(viewModel.CallLogList);
        }

        [Fact]
        public void LogPayload_WritesTheLogOrSaysItCannot()
        {
            string fileName = Path.GetTempFileName();
            LogPayload logPayload = new LogPayload();

            Assert.True(logPayload.WriteLog("5551234567", fileName));
            Assert.Equal("5551234567", File.ReadAllText(fileName));
            // fileName is a file, so no folder beneath it can exist. The write throws inside
            // WriteLog, which catches the exception and returns false.
            Assert.False(logPayload.WriteLog("5551234567", Path.Combine(fileName, "missing", "log.txt")));
        }
    }
}
