/*
 * Runs an update procedure as an ordered list of UpdateStep objects made by the step factory, each
 * shown in the first update panel view model. StartProcess launches the step at currentStepIndex,
 * and the panel answers by setting StepResult. NEXT moves forward past Skipped steps, RESTART
 * rewinds to the nearest checkpoint, and ABORT leaves. Finishing the last step or aborting sets
 * SwitchTo back to the main window. The constructor only prepares the lists, so StartProcess must
 * be called to begin.
 */
using System.ComponentModel;
using System.Windows.Input;
using UpdaterApp.Factory;
using UpdaterApp.GUI.ViewModel.Pages;
using UpdaterFacade;
using UpdaterFacade.Factory;
using UpdaterFacade.Helper;
using UpdaterFacade.Model;
using System.Collections.ObjectModel;
using UpdaterFacade.Updater;
using UpdaterApp.Helper;

namespace UpdaterApp.GUI.ViewModel.Windows
{
    public class UpdateWindowViewModel : WindowBaseViewModel
    {
        #region Fields
        /// <summary>
        /// Only element 0 is ever used as the panel that executes steps.
        /// </summary>
        private ObservableCollection<UpdateBaseViewModel> updatePanelsVMList;
        private ObservableCollection<UpdateStep> updateStepsList;

        private UpdateBaseViewModel currentUpdatePanelVM;
        private UpdateStep currentStep;

        /// <summary>
        /// Position in updateStepsList; a value equal to the count means every step has been
        /// handled.
        /// </summary>
        private int currentStepIndex;

        private Logger logger;

        private IUpdateStepFactory updateStepFactory;
        private readonly IViewModelRepository viewModelRepository;

        private bool isComplete;
        private bool isLastStep;
        private string title;
        private string procedureName;
        private ICommand completeTask;


        #endregion

        #region Getters & Setters
        /// <summary>
        /// These setters raise no change notification, so replacing either list after binding will
        /// not update the view.
        /// </summary>
        public ObservableCollection<UpdateBaseViewModel> UpdatePanelsVMList
        {
            get => updatePanelsVMList;
            set => updatePanelsVMList = value;
        }
        public ObservableCollection<UpdateStep> UpdateStepsList
        {
            get => updateStepsList;
            set => updateStepsList = value;
        }

        public UpdateBaseViewModel CurrentUpdatePanelVM
        {
            get => currentUpdatePanelVM;
            set
            {
                currentUpdatePanelVM = value;
                OnPropertyChanged("CurrentUpdatePanelVM");
            }                
        }

        public UpdateStep CurrentStep
        {
            get => currentStep;
            set
            {
                currentStep = value;
                OnPropertyChanged("CurrentStep");
            }
        }

        public bool IsComplete
        {
            get => isComplete;
            set
            {
                isComplete = value;
                OnPropertyChanged("IsComplete");
            }
        }
        public bool IsLastStep
        {
            get => isLastStep;
            set
            {
                isLastStep = value;
                OnPropertyChanged("IsLastStep");
            }
        }
        public string Title
        {
            get => title;
            set
            {
                title = value;
                OnPropertyChanged("Title");
            }
        }
        public string ProcedureName
        {
            get => procedureName;
            set
            {
                procedureName = value;
                OnPropertyChanged("ProcedureName");
            }
        }
        #endregion

        #region Commands
        public ICommand CompleteTask
        {
            get
            {
                if(this.completeTask == null)
                {
                    this.completeTask = new RelayCommand(p => CompleteProcess());
                }

                return this.completeTask;
            }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// An empty panel list makes updatePanelsVMList[0] throw. Only that first panel is
        /// subscribed, so StepResult from any other panel is ignored.
        /// </summary>
        public UpdateWindowViewModel(UpdaterHolder updateHolder, Logger log, UpdateProcedure updateProcedure, IUpdateStepFactory updateStepFactory, IViewModelRepository viewModelRepository)
        {
            this.viewModelRepository = viewModelRepository;
            ProcedureName = updateProcedure.ProcedureName;            
            IsCritical = false;
            IsComplete = false;
            IsLastStep = false;

            logger = log;
            
            this.updateStepFactory = updateStepFactory;

            UpdatePanelsVMList = viewModelRepository.GetListOfUpdateVM();


            CurrentUpdatePanelVM = updatePanelsVMList[0];
            CurrentUpdatePanelVM.PropertyChanged += UpdatePanelVM_PropertyChanged;

            // The step list must hold at least one step, or StartProcess fails on index 0.
            UpdateStepsList = updateStepFactory.GetListOfUpdateStep(updateHolder, updateProcedure);

            currentStepIndex = 0;
            
        }

        #endregion

        public void StartProcess()
        {
            SetCurrentStepAndLaunch();
        }

        private void SetCurrentStepAndLaunch()
        {
            // Requires currentStepIndex to be within the list; every caller ensures this first.
            CurrentStep = UpdateStepsList[currentStepIndex];
            SetSectionTitle();
            IsCritical = CurrentStep.IsCritical;
            // With 4 steps, index 3 gives IsLastStep true and indexes 0 to 2 give false.
            IsLastStep = currentStepIndex == (UpdateStepsList.Count - 1);
            CurrentUpdatePanelVM.ExecuteStep(CurrentStep);
        }

        private void SetSectionTitle()
        {
            // A step without a section title keeps the previous title on screen.
            if(CurrentStep.SectionTitle != null)
            {
                Title = CurrentStep.SectionTitle;
            }
        }

        private void UpdatePanelVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only StepResult changes are handled; any result other than NEXT, RESTART or ABORT
            // throws.
            if(e.PropertyName == "StepResult")
            {
                switch(CurrentUpdatePanelVM.StepResult)
                {
                    case EUpdateStep.NEXT:
                        GoToNextStep();
                        break;
                    case EUpdateStep.RESTART:
                        FindStepToGoBack();
                        break;
                    case EUpdateStep.ABORT:
                        Abort();
                        break;
                    default:
                        throw new System.NotImplementedException();
                }
            }
        }

        private void GoToNextStep()
        {
            // When a write step reports that nothing was written, the factory gets the list by ref
            // plus the index of the next step. It can therefore change or replace the upcoming
            // steps before the index advances.
            if(CurrentStep.Status == UpdateStep.UpdateStepStatus.NoDataWritten)
            {
                if (CurrentStep.UpdateStepType == EUpdateStep.EEPROM_UPDATE 
                    || CurrentStep.UpdateStepType == EUpdateStep.FLASH_UPDATE 
                    || CurrentStep.UpdateStepType == EUpdateStep.EEPROM_FLASH_UPDATE)
                {
                    updateStepFactory.HandleNoDataWritten(ref updateStepsList, currentStepIndex + 1);
                }
            }
            
            currentStepIndex++;

            // With steps [A (current, index 0), B Skipped, C Pending], the index goes to 1, skips
            // B to reach 2, and C is launched.
            while (currentStepIndex < updateStepsList.Count && updateStepsList[currentStepIndex].Status == UpdateStep.UpdateStepStatus.Skipped)
            {
                currentStepIndex ++;
            }

            if (currentStepIndex < updateStepsList.Count)
                SetCurrentStepAndLaunch();
            else
            {
                IsComplete = true;
                CompleteProcess();
            }
        }

        private void Abort()
        {
            SwitchTo = E_WindowType.MainWindow;
        }

        /// <summary>
        /// Walks backward from the current step, setting each step to Pending, the checkpoint
        /// included, and stops at the first checkpoint. From index 3 with a checkpoint at 1, steps
        /// 3, 2 and 1 are reset and step 1 relaunches. With no checkpoint every earlier step is
        /// reset, the index ends at -1 and is clamped to 0.
        /// </summary>
        private void FindStepToGoBack()
        {          
            while (currentStepIndex >= 0)
            {
                UpdateStep updateStep = updateStepsList[currentStepIndex];
                updateStep.Status = UpdateStep.UpdateStepStatus.Pending;
                if (updateStep.IsCheckpoint)
                {
                    break;
                }

                currentStepIndex--;
            }

            if (currentStepIndex < 0)
            {
                currentStepIndex = 0;
            }
            SetCurrentStepAndLaunch();
        }
        
        /// <summary>
        /// Reached both from the CompleteTask command and after the final step; either way the main
        /// window is requested.
        /// </summary>
        private void CompleteProcess()
        {
            SwitchTo = E_WindowType.MainWindow;
        }
    }
}
