using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Mono.Data.Sqlite;
using Stubs.Controllers;
using UpdaterApp.Factory;
using UpdaterApp.GUI.ViewModel.Pages;
using UpdaterApp.GUI.ViewModel.Windows;
using UpdaterApp.Helper;
using UpdaterFacade;
using UpdaterFacade.Model;
using UpdaterFacade.Updater;
using Xunit;

namespace UpdaterTests
{
    /// <summary>
    /// An updater database as the README makes one: schema.sql, then the given statements, each an
    /// SQL text followed by its values.
    /// </summary>
    internal static class TestDatabase
    {
        public static string Create(string path, params object[][] statements)
        {
            string schema = string.Join("\n", File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Database", "schema.sql"))
                .Where(line => !line.StartsWith("--")));
            File.Delete(path);
            using (var db = new SqliteConnection("Data Source=" + path + ";Version=3;"))
            {
                db.Open();
                foreach (object[] statement in schema.Split(';').Where(t => t.Trim().Length > 0).Select(t => new object[] { t }).Concat(statements))
                {
                    using (var command = new SqliteCommand((string)statement[0], db))
                    {
                        foreach (object value in statement.Skip(1))
                        {
                            command.Parameters.Add(new SqliteParameter { Value = value ?? DBNull.Value });
                        }
                        command.ExecuteNonQuery();
                    }
                }
            }
            return path;
        }
    }

    internal static class Wait
    {
        /// <summary>Waits up to 30 s for what the program does on its own threads.</summary>
        public static void Until(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "the program did not get there");
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>
    /// The RAM-code files beside the program: the SH7046 kernels (300 bytes: the micro kernel is
    /// echoed as two 128-byte blocks and a remainder), and the Toshiba loader (address, size, then
    /// the code) to run at loaderAddress.
    /// </summary>
    internal static class RamCodeFiles
    {
        public static void Write(uint loaderAddress)
        {
            foreach (var kernel in new[] { "MICROKERNEL", "MAINKERNEL", "WRITEPROGRAM" })
            {
                File.WriteAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, kernel + ".bin"), Enumerable.Range(0, 300).Select(i => (byte)(i + kernel[1])).ToArray());
            }
            byte[] loader = { (byte)(loaderAddress >> 24), (byte)(loaderAddress >> 16), (byte)(loaderAddress >> 8), (byte)loaderAddress, 0, 3, 1, 2, 3 };
            File.WriteAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ToshibaRamLoader.bin"), loader);
        }
    }

    /// <summary>
    /// A technician at the program's update window: presses Next wherever the panel offers it and
    /// switches the unit off and on again at an init-verify step. A run ends when the window asks
    /// for the main window, or when a step fails and the panel offers Restart and Abort instead.
    /// </summary>
    internal class UpdateWindowRun
    {
        private readonly ManualResetEventSlim ended = new ManualResetEventSlim();

        static UpdateWindowRun()
        {
            // Each step runs on a pool thread and mostly waits; many runs go at once.
            ThreadPool.SetMinThreads(64, 64);
        }

        public UpdateWindowRun(UpdateWindowViewModel window, ControllerPort unit)
        {
            Window = window;
            Panel = (UpdatePanelViewModel)window.CurrentUpdatePanelVM;
            window.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "SwitchTo")
                {
                    ended.Set();
                }
                else if (e.PropertyName == "CurrentStep" && (window.CurrentStep.UpdateStepType == EUpdateStep.EEPROM_INITVERIFY
                    || window.CurrentStep.UpdateStepType == EUpdateStep.FLASH_INITVERIFY))
                {
                    PowerCycle(unit);
                }
            };
            Panel.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "CanGoFurther" && Panel.CanGoFurther)
                {
                    ThreadPool.QueueUserWorkItem(state => Panel.NextAction.Execute(null));
                }
                else if (e.PropertyName == "CanBeRestarted" && Panel.CanBeRestarted)
                {
                    ended.Set();
                }
            };
        }

        /// <summary>
        /// The update window that the program's ViewModelRepository makes for the procedure, not
        /// started.
        /// </summary>
        public static UpdateWindowRun Of(UpdaterHolder holder, UpdateProcedure procedure, Logger log, ControllerPort unit)
        {
            var machine = new CStateMachine(log) { UpdaterHolder = holder, SelectedProcedure = procedure };
            return new UpdateWindowRun((UpdateWindowViewModel)new ViewModelRepository(machine, null, null).GetUpdateWindowVM(), unit);
        }

        public UpdateWindowRun Start()
        {
            Window.StartProcess();
            return this;
        }

        public UpdateWindowViewModel Window { get; }
        public UpdatePanelViewModel Panel { get; }
        public ObservableCollection<UpdateStep> Steps => Window.UpdateStepsList;

        public void WaitForTheEnd()
        {
            Assert.True(ended.Wait(TimeSpan.FromMinutes(5)), "the update window ran on");
            ended.Reset();
        }

        /// <summary>Two seconds into the step the technician switches the unit off for 13 s (the
        /// updater enforces 10 s off).</summary>
        private static void PowerCycle(ControllerPort unit)
        {
            new Thread(() =>
            {
                Thread.Sleep(2000);
                unit.Silent = true;
                Thread.Sleep(13000);
                unit.Silent = false;
            }).Start();
        }
    }

    /// <summary>
    /// The pages and the main window as ViewModelRepository makes them, but the engineering page
    /// (it asks for message boxes) is a plain page of its name, and more pages are those given; the
    /// update window and its panel come from ViewModelRepository itself.
    /// </summary>
    internal class PageRepository : IViewModelRepository
    {
        private readonly CStateMachine stateMachine;
        private readonly SoftwareIDDeterminator scanner;
        private readonly StaticUserControlBaseViewModel[] morePages;
        private readonly ViewModelRepository program;

        public PageRepository(CStateMachine stateMachine, SoftwareIDDeterminator scanner, params StaticUserControlBaseViewModel[] morePages)
        {
            this.stateMachine = stateMachine;
            this.scanner = scanner;
            this.morePages = morePages;
            program = new ViewModelRepository(stateMachine, scanner, null);
        }

        public List<StaticUserControlBaseViewModel> GetListOfStaticVM()
        {
            return new List<StaticUserControlBaseViewModel> { new MenuPageViewModel(), new TermOfUsePageViewModel(stateMachine),
                new LanguagePageViewModel(stateMachine), new Pages.CustomPageViewModel() }.Concat(morePages).ToList();
        }

        public List<WindowBaseViewModel> GetListOfWindowVM()
        {
            return new List<WindowBaseViewModel> { new MainWindowViewModel(stateMachine, scanner, GlobalObjects.comObjectSelector.getComSelector(), this) };
        }

        public ObservableCollection<UpdateBaseViewModel> GetListOfUpdateVM() { return program.GetListOfUpdateVM(); }
        public WindowBaseViewModel GetUpdateWindowVM() { return program.GetUpdateWindowVM(); }
        public void TranslateAllVM() { }
    }
}

namespace UpdaterTests.Pages
{
    /// <summary>
    /// The engineering page by its name: the real one asks for a database and message boxes.
    /// </summary>
    internal class CustomPageViewModel : UpdaterApp.Helper.StaticUserControlBaseViewModel
    {
    }
}
