/*
 * Builds and hands out the view models of the updater GUI, all sharing the state machine, software
 * ID scanner and argument parser given to the constructor. The page list and the window list are
 * built on first request and then cached. The update panel collection and the update window view
 * model are made fresh on each call. The main window and update window view models are both passed
 * this repository itself. TranslateAllVM walks the two cached lists, so both must have been
 * requested before it is called.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UpdaterApp.GUI.ViewModel.Pages;
using UpdaterApp.GUI.ViewModel.Windows;
using UpdaterApp.Helper;
using UpdaterFacade;
using UpdaterFacade.Factory;
using UpdaterFacade.Helper;
using DataProtocol.Resource;

namespace UpdaterApp.Factory
{
    public interface IViewModelRepository
    {
        List<StaticUserControlBaseViewModel> GetListOfStaticVM();
        ObservableCollection<UpdateBaseViewModel> GetListOfUpdateVM();
        List<WindowBaseViewModel> GetListOfWindowVM();
        WindowBaseViewModel GetUpdateWindowVM();

        void TranslateAllVM();
    }
    public class ViewModelRepository : IViewModelRepository
    {
        private CStateMachine stateMachine;
        private SoftwareIDDeterminator idScanner;
        private ArgsParser argsParser;

        private List<StaticUserControlBaseViewModel> staticViewModels;
        private ObservableCollection<UpdateBaseViewModel> updateViewModels;
        private List<WindowBaseViewModel> windowViewModels;

        public ViewModelRepository(CStateMachine stateMachine, SoftwareIDDeterminator idScanner, ArgsParser argsParser)
        {
            this.stateMachine = stateMachine;
            this.idScanner = idScanner;
            this.argsParser = argsParser;
        }
        public List<StaticUserControlBaseViewModel> GetListOfStaticVM()
        {
            // Built once, so later calls return the same list and the same page instances, in this
            // fixed order from the menu page to the custom page.
            if(this.staticViewModels == null)
            {
                this.staticViewModels = new List<StaticUserControlBaseViewModel>();

                this.staticViewModels.Add(new MenuPageViewModel());
                this.staticViewModels.Add(new SettingsPageViewModel(this.stateMachine));
                this.staticViewModels.Add(new TermOfUsePageViewModel(this.stateMachine));
                this.staticViewModels.Add(new LanguagePageViewModel(this.stateMachine));
                this.staticViewModels.Add(new ProceduresViewModel(this.stateMachine, this.idScanner));
                this.staticViewModels.Add(new CustomPageViewModel(this.stateMachine, this.idScanner, this.argsParser));
            }
            return staticViewModels;
        }

        public ObservableCollection<UpdateBaseViewModel> GetListOfUpdateVM()
        {
            // Unlike the other lists, this one is replaced on every call, so each caller gets a
            // new panel and the field keeps only the newest one.
            this.updateViewModels = new ObservableCollection<UpdateBaseViewModel>();
            this.updateViewModels.Add(new UpdatePanelViewModel(this.stateMachine.UpdaterHolder, this.stateMachine.Logger));
            return this.updateViewModels;
        }

        public List<WindowBaseViewModel> GetListOfWindowVM()
        {
            if (this.windowViewModels == null)
            {
                this.windowViewModels = new List<WindowBaseViewModel>();
                // The COM selector is read from the global object at the first call only; later
                // calls reuse the window built then.
                this.windowViewModels.Add(new MainWindowViewModel(this.stateMachine, this.idScanner, GlobalObjects.comObjectSelector.getComSelector(), this));
            }
            return this.windowViewModels;
        }

        public WindowBaseViewModel GetUpdateWindowVM()
        {
            // SelectedProcedure is read at each call, so a window made later picks up the
            // procedure selected by then; each call also creates its own step factory on the
            // shared logger.
            return new UpdateWindowViewModel(this.stateMachine.UpdaterHolder, this.stateMachine.Logger, this.stateMachine.SelectedProcedure, new UpdateStepFactory(this.stateMachine.Logger), this);
        }



        public void TranslateAllVM()
        {
            // Throws NullReferenceException if GetListOfStaticVM or GetListOfWindowVM has not yet
            // run, since the matching field is still null.
            foreach (StaticUserControlBaseViewModel vm in this.staticViewModels)
            {
                vm.Translate();
            }

            foreach (WindowBaseViewModel vm in this.windowViewModels)
            {
                vm.Translate();
            }

        }


    }
}
