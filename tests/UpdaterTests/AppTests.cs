/*
 * Checks the start-up pieces that run without WPF. It covers CStateMachine settings that outlive
 * the object that wrote them, the first page ShellWindowViewModel picks from language, terms flag
 * and command line, MenuPageViewModel's view of an already chosen port, and
 * SoftwareIDDeterminator's scan over two RAM-monitor protocols on one serial line. Several tests
 * write the static GlobalObjects.comObjectSelector and the persisted settings, and the settings
 * tests put those settings back to their defaults before they end.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading;
using DataProtocol;
using DataProtocol.Protocol;
using DataProtocol.Protocol.ProtocolInterface;
using DataProtocol.Communication;
using Stubs.Controllers;
using UpdaterApp.Factory;
using UpdaterApp.GUI.ViewModel;
using UpdaterApp.GUI.ViewModel.Pages;
using UpdaterApp.GUI.ViewModel.Windows;
using UpdaterApp.Helper;
using UpdaterFacade;
using Xunit;

// The tests share the facade's static GlobalObjects and the registry settings: run them one class at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UpdaterTests
{
    /// <summary>
    /// The program's start pieces that run without WPF: the state machine's settings, the first
    /// page the shell chooses and the device ID scanner.
    /// </summary>
    [Collection("Settings")]
    public class AppTests
    {
        private static CStateMachine NewStateMachine()
        {
            // The logger's callback ignores every message, so the persisted settings are the only
            // thing two instances share.
            return new CStateMachine(new Logger(new CLogger(m => { }, false)));
        }

        [Fact]
        public void StateMachineKeepsEachSettingAcrossANewInstance()
        {
            // One instance writes and a second one reads, so a value only passes if it is stored
            // outside the object.
            CStateMachine first = NewStateMachine();
            first.SetCulture(new CultureInfo("de"));
            first.PersistentTermsOfUseAccepted = true;
            first.PersistentCOMAutoSelect = false;
            first.PreferedCOMport = "COM7";

            CStateMachine second = NewStateMachine();
            Assert.Equal("de", second.PersistentLanguage);
            Assert.True(second.PersistentTermsOfUseAccepted);
            Assert.False(second.PersistentCOMAutoSelect);
            Assert.Equal("COM7", second.PreferedCOMport);

            // These are the default values. Restoring them keeps the other tests, which build
            // state machines of their own, starting from them.
            second.SetCulture(null);
            second.PersistentTermsOfUseAccepted = false;
            second.PersistentCOMAutoSelect = true;
            second.PreferedCOMport = "";
            // SetCulture(null) stores an empty language, not null, and also clears the resource
            // strings' Culture, which the next assert checks.
            Assert.Equal("", NewStateMachine().PersistentLanguage);
            Assert.Null(DataProtocol.Resource.Strings.Culture);
        }

        /// <summary>
        /// The rows rank the checks. With no language the language page comes first, even with the
        /// engineering arguments. With a language but no accepted terms the terms page comes next.
        /// Only with both does the command line decide: "engineering -cpu X" gives the custom page
        /// and a bare "updater" gives the menu.
        /// </summary>
        [Theory]
        [InlineData(null, false, false, "LanguagePageViewModel")]
        [InlineData("en", false, true, "TermOfUsePageViewModel")]
        [InlineData("en", true, true, "CustomPageViewModel")]
        [InlineData("en", true, false, "MenuPageViewModel")]
        public void ShellChoosesTheFirstPage(string language, bool termsAccepted, bool fastForward, string firstPage)
        {
            CStateMachine stateMachine = NewStateMachine();
            stateMachine.SetCulture(language == null ? null : new CultureInfo(language));
            stateMachine.PersistentTermsOfUseAccepted = termsAccepted;
            // The static selector is replaced so that a selector left by an earlier test does not
            // reach the shell's pages.
            GlobalObjects.comObjectSelector = new ControllerComObjectSelector(new RamMonitorNordaviaController());
            string[] args = fastForward ? new[] { "updater", "engineering", "-cpu", "X" } : new[] { "updater" };
            var scanner = new SoftwareIDDeterminator(null);
            var shell = new ShellWindowViewModel(stateMachine, new ArgsParser(args), new PageRepository(stateMachine, scanner));
            try
            {
                var main = (MainWindowViewModel)shell.CurrentWindowViewModel;
                Assert.Equal(firstPage, main.CurrentPageViewModel.GetType().Name);
            }
            finally
            {
                // The finally block restores the culture and the terms flag even when the assert
                // fails, because those values persist beyond this state machine.
                shell.Dispose();
                stateMachine.SetCulture(null);
                stateMachine.PersistentTermsOfUseAccepted = false;
            }
        }

        [Fact]
        public void MenuPageShowsThePortTheSelectorAlreadyHolds()
        {
            GlobalObjects.comObjectSelector = new ControllerComObjectSelector(new RamMonitorNordaviaController());
            // The port is placed on the selector before MenuPageViewModel is built, so the page
            // picks it up at construction: a port counts as selected and ErrorText is empty rather
            // than null.
            GlobalObjects.comObjectSelector.setComSelector(new ComSelector("COM3", null, false) { ComPort = "COM3" }, false);
            var menu = new MenuPageViewModel();
            Assert.True(menu.IsAComPortSelected);
            Assert.Equal("", menu.ErrorText);
        }

        [Fact]
        public void ScannerFindsTheSoftwareIDOfARamMonitorController()
        {
            // The software ID comes back as "ID" followed by the value's hex digits: 0x1A2B3C
            // gives "ID1A2B3C".
            var unit = new RamMonitorNordaviaController { SoftwareIdExt = 0x1A2B3C };
            Assert.Equal("ID1A2B3C", Scan(unit, stopAfter: 0));
        }

        [Fact]
        public void ScannerReportsNoDeviceWhenNoneAnswers()
        {
            // A Silent unit never answers. The scan is stopped after 500 ms and its result is
            // NoDevice.
            var unit = new RamMonitorNordaviaController { Silent = true };
            Assert.Equal(SoftwareIDDeterminator.NoDevice, Scan(unit, stopAfter: 500));
        }

        /// <summary>
        /// Both protocols share one CSerialPort wired straight to the controller object. stopAfter
        /// 0 lets the scan end by itself; any other value calls Stop after that many milliseconds.
        /// The result is read only once PropertyChanged has fired.
        /// </summary>
        private static string Scan(ControllerPort unit, int stopAfter)
        {
            var logger = new CLogger(m => { }, false);
            ICommunication line = new CSerialPort("COM1", logger, unit);
            var scanner = new SoftwareIDDeterminator(null)
            {
                Protocols = new List<IProtocol> { new CProtocolRamMonitorNordavia(line, logger), new CProtocolRamMonitorShiga(line, logger) }
            };
            // Any PropertyChanged sets the event. The 10 s wait turns a scan that never reports
            // into a test failure instead of a hang.
            var raised = new ManualResetEventSlim();
            scanner.PropertyChanged += (s, e) => raised.Set();
            scanner.Start();
            if (stopAfter > 0)
            {
                Thread.Sleep(stopAfter);
                scanner.Stop();
            }
            Assert.True(raised.Wait(10000));
            return scanner.SoftwareID;
        }
    }
}
