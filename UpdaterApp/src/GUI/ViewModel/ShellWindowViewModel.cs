using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using UpdaterApp.Factory;
using UpdaterApp.GUI.ViewModel.Windows;
using UpdaterApp.Helper;
using UpdaterFacade;
using UpdaterFacade.Helper;

namespace UpdaterApp.GUI.ViewModel
{
    /// <summary>
    /// Holds the window view model shown by the shell and swaps it when a window view model changes
    /// SwitchTo.
    /// </summary>
    public class ShellWindowViewModel : BaseViewModel
    {
        #region Fields
        private CStateMachine stateMachine;
        private ArgsParser argsParser;
        private IViewModelRepository viewModelRepository;
        private WindowBaseViewModel currentWindowViewModel;
        #endregion

        #region Properties
        public WindowBaseViewModel CurrentWindowViewModel
        {
            get => currentWindowViewModel;
            set
            {
                // The change event is raised only on a real change, so assigning the same view
                // model again does not rebuild the content.
                if (this.currentWindowViewModel != value)
                {
                    this.currentWindowViewModel = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Never null on read, because an empty list is created on first access.
        /// </summary>
        public List<WindowBaseViewModel> WindowViewModels
        {
            get
            {
                if (windowViewModels == null)
                    windowViewModels = new List<WindowBaseViewModel>();

                return windowViewModels;
            }
            set => windowViewModels = value;
        }
        #endregion
        private List<WindowBaseViewModel> windowViewModels;

        /// <summary>
        /// used to pass build in variables onto the GUI
        /// </summary>
        /// <param name="stateMachine"></param>
        /// <param name="argsParser"></param>
        /// <param name="viewModelRepository"></param>
        public ShellWindowViewModel(CStateMachine stateMachine, ArgsParser argsParser, IViewModelRepository viewModelRepository)
        {
            this.stateMachine = stateMachine;
            this.argsParser = argsParser;
            this.viewModelRepository = viewModelRepository;

            #region Anweisungen

            //automatische COM Port suche anstoßen
            
            GlobalObjects.comObjectSelector.setComSelector(stateMachine.Logger, stateMachine.PreferedCOMport, stateMachine.PersistentCOMAutoSelect, true);

            //Input flags in Prefernces übernehmen
            
            CustomModeVars.noComp = argsParser.noComp;
            // Command-line flags are copied before ShellBoot, which reads fastForwardMode to
            // choose the first page.
            stateMachine.EngineeringMode = argsParser.engineering;

            //sprache einstellen
            if ("" != stateMachine.PersistentLanguage)
            {
                // An empty saved language means none has been chosen yet. The culture is set
                // before the view models are fetched and the first page is chosen. An unknown
                // culture name makes the CultureInfo constructor throw.
                stateMachine.SetCulture(new CultureInfo(stateMachine.PersistentLanguage));
            }
            #endregion

            // Index 0 must be the MainWindowViewModel. ShellBoot and the MainWindow case cast it
            // with "as", so any other type there throws NullReferenceException.
            WindowViewModels = viewModelRepository.GetListOfWindowVM();
            ShellBoot();
            // The first page is chosen by ShellBoot before the main window view model is shown.
            CurrentWindowViewModel = WindowViewModels[0]; //Es startet der MainWindow.
            // Only the main window view model is subscribed here. Each update window view model is
            // subscribed when it is created.
            WindowViewModels[0].PropertyChanged += WindowViewModel_PropertyChanged;
        }

        /// <summary>
        /// Should be called when the window is closed.
        /// Will close everything to does not lock the Resources of will come as a zombie and permanently alive :)
        /// </summary>
        public void Dispose()
        {
            //IO dispose
            GlobalObjects.comObjectSelector.getComSelector().stop();
        }

        /// <summary>
        /// Will prepare the update GUI, so that the first view will be the language selection select wizard
        /// </summary>
        private void ShellBoot()
        {
            // Order of precedence: language choice, then terms of use, then quick mode, then menu.
            // Quick mode only applies once a language is saved and the terms are accepted.
            if ("" == stateMachine.PersistentLanguage)
            {
                (WindowViewModels[0] as MainWindowViewModel).ChangeViewModel("LanguagePageViewModel");
            }
            else if (!stateMachine.PersistentTermsOfUseAccepted)
            {
                (WindowViewModels[0] as MainWindowViewModel).ChangeViewModel("TermOfUsePageViewModel");
            }
            else if (argsParser.fastForwardMode)
            {
                (WindowViewModels[0] as MainWindowViewModel).ChangeViewModel("CustomPageViewModel");
            }
            else
            {
                (WindowViewModels[0] as MainWindowViewModel).ChangeViewModel("MenuPageViewModel");
            }
        }

        /// <summary>
        /// Listens to the SwitchTo property of the window view models and
        /// displays the requested window.
        /// </summary>
        private void WindowViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            //Here we listen to the SwitchTo Variable
            if (e.PropertyName == "SwitchTo")
            {
                // The sender must be a WindowBaseViewModel, otherwise the cast yields null and
                // this throws.
                switch ((sender as WindowBaseViewModel).SwitchTo)
                {
                    case E_WindowType.MainWindow:
                        CurrentWindowViewModel = WindowViewModels[0];
                        (CurrentWindowViewModel as MainWindowViewModel).BackToMain();
                        break;
                    case E_WindowType.UpdateWindow:
                        // A fresh update window view model is fetched on every switch. The handler
                        // is attached before StartProcess so that a SwitchTo raised while starting
                        // is still handled.
                        CurrentWindowViewModel = viewModelRepository.GetUpdateWindowVM();
                        CurrentWindowViewModel.PropertyChanged += WindowViewModel_PropertyChanged;
                        ((UpdateWindowViewModel)CurrentWindowViewModel).StartProcess();
                        break;
                    default:
                        // Any window type not handled above throws.
                        throw new NotImplementedException();
                }
            }
        }
    }
}
