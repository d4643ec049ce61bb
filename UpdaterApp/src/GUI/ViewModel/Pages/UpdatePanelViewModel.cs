/*
 * Drives one update step at a time in the update panel and exposes its state to bindings.
 * ExecuteStep resets the panel and starts the stopwatch. BeginStepTask then either waits for the
 * user on info and intervention steps or runs the step's actions on a BackgroundWorker. While the
 * worker runs, status changes from the EEPROM, flash and NVM updaters are forwarded through
 * ReportProgress into StatusText. When the worker ends, its error is mapped to an E_RESULT, the
 * step status and the abort and restart flags are set, and TerminateStepTask logs the outcome and
 * either moves on by itself or enables Next; the three commands end a step by setting StepResult
 * to NEXT, ABORT or RESTART.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Input;
using UpdaterApp.Helper;
using UpdaterFacade;
using DataProtocol;
using UpdaterFacade.Exceptions;
using UpdaterFacade.Helper;
using UpdaterFacade.Model;
using DataProtocol.Resource;
using UpdaterFacade.Updater;

namespace UpdaterApp.GUI.ViewModel.Pages
{
    public class UpdatePanelViewModel : UpdateBaseViewModel
    {
        private Logger logger;

        /// <summary>
        /// Backing fields for the bound properties below; each setter raises PropertyChanged even
        /// when the new value equals the old one.
        /// </summary>
        private string userText;
        private string title;
        private bool canBeAborted;
        private bool canBeRestarted;
        private bool canGoFurther;
        private E_StepType stepType;
        private string statusText;

        private ICommand nextAction;
        private ICommand abortAction;
        private ICommand restartAction;

        /// <summary>
        /// Source of the three updaters whose Status changes feed the running worker.
        /// </summary>
        private UpdaterHolder updaterHolder;

        /// <summary>
        /// Started in ExecuteStep and stopped in TerminateStepTask; steps that run no worker never
        /// reach the stop, so elapsed time is logged only for worker steps.
        /// </summary>
        private Stopwatch sw;
        /// <summary>
        /// Replaced by each StartUpdate and never cleared, so it is null only until the first
        /// worker step; the updater handlers do nothing while it is null.
        /// </summary>
        private BackgroundWorker backgroundWorker;

        public string UserText
        {
            get => userText;
            set
            {
                userText = value;
                OnPropertyChanged("UserText");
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

        public bool CanBeAborted
        {
            get => canBeAborted;
            set
            {
                canBeAborted = value;
                OnPropertyChanged("CanBeAborted");
            }
        }

        public bool CanBeRestarted
        {
            get => canBeRestarted;
            set
            {
                canBeRestarted = value;
                OnPropertyChanged("CanBeRestarted");
            }
        }

        public bool CanGoFurther
        {
            get => canGoFurther;
            set
            {
                canGoFurther = value;
                OnPropertyChanged("CanGoFurther");
            }
        }

        public E_StepType StepType
        {
            get => stepType;
            set
            {
                stepType = value;
                OnPropertyChanged("StepType");
            }
        }

        public string StatusText
        {
            get => statusText;
            set
            {
                statusText = value;
                OnPropertyChanged("StatusText");
            }
        }

        /// <summary>
        /// Each command is created on first read and cached, so bindings always get the same
        /// instance.
        /// </summary>
        public ICommand NextAction
        {
            get
            {
                return nextAction ?? (nextAction = new RelayCommand(p =>
                {
                    GoToNextStep();
                }));
            }
        }

        public ICommand AbortAction
        {
            get
            {
                return abortAction ?? (abortAction = new RelayCommand(p =>
                {
                    Abort();
                }));
            }
        }

        public ICommand RestartAction
        {
            get
            {
                return restartAction ?? (restartAction = new RelayCommand(p =>
                {
                    Restart();
                }));
            }
        }

        public UpdatePanelViewModel(UpdaterHolder updaterHolder, Logger logger)
        {
            this.updaterHolder = updaterHolder;
            this.logger = logger;
            this.LoggedMessages = new System.Text.StringBuilder();

            logger.setCallback(LogUpdateMessage);

            this.CanBeAborted = false;
            this.CanBeRestarted = false;

            // The as-casts skip the subscription when a slot holds another type or null, so only
            // these concrete updater types report status.
            CUpdaterEeprom eepromUpdater = updaterHolder.EepromUpdater as CUpdaterEeprom;
            if (eepromUpdater != null)
                eepromUpdater.PropertyChanged += EepromUpdater_PropertyChanged;

            CUpdaterFlash flashUpdater = updaterHolder.FlashUpdater as CUpdaterFlash;
            if (flashUpdater != null)
                flashUpdater.PropertyChanged += FlashUpdater_PropertyChanged;

            CUpdaterNVM nvmUpdater = updaterHolder.NVMUpdater as CUpdaterNVM;
            if (nvmUpdater != null)
                nvmUpdater.PropertyChanged += NVMUpdater_PropertyChanged;
        }

        /// <summary>
        /// WorkerReportsProgress must be true before ReportProgress, which otherwise throws
        /// InvalidOperationException; the percentage is always 0 and the status object travels as
        /// UserState to HandleProgressChanged.
        /// </summary>
        private void EepromUpdater_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if(this.backgroundWorker != null && e.PropertyName == "Status")
            {
                this.backgroundWorker.WorkerReportsProgress = true;
                if(this.updaterHolder.EepromUpdater is CUpdaterEeprom)
                {
                    CUpdaterEeprom eep = (CUpdaterEeprom)this.updaterHolder.EepromUpdater;
                    backgroundWorker.ReportProgress(0, eep.Status);
                }
            }
        }

        /// <summary>
        /// Same forwarding as the EEPROM handler, for the flash updater's Status.
        /// </summary>
        private void FlashUpdater_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (this.backgroundWorker != null && e.PropertyName == "Status")
            {
                this.backgroundWorker.WorkerReportsProgress = true;
                if (this.updaterHolder.FlashUpdater is CUpdaterFlash)
                {
                    CUpdaterFlash flash = (CUpdaterFlash)this.updaterHolder.FlashUpdater;
                    backgroundWorker.ReportProgress(0, flash.Status);
                }
            }
        }

        private void NVMUpdater_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (this.backgroundWorker != null && e.PropertyName == "Status")
            {
                this.backgroundWorker.WorkerReportsProgress = true;
                if (this.updaterHolder.NVMUpdater is CUpdaterNVM)
                {
                    CUpdaterNVM nvm = (CUpdaterNVM)this.updaterHolder.NVMUpdater;
                    backgroundWorker.ReportProgress(0, nvm.Status);
                }
            }
        }

        /// <summary>
        /// A new worker per step; ProgressChanged and RunWorkerCompleted are raised through the
        /// synchronization context current when RunWorkerAsync runs, so on the UI thread when
        /// started from it, which lets their handlers set bound properties.
        /// </summary>
        private void StartUpdate()
        {
            this.backgroundWorker = new BackgroundWorker();
            this.backgroundWorker.DoWork += StartStepWorker;
            this.backgroundWorker.RunWorkerCompleted += StepCompleted;
            this.backgroundWorker.ProgressChanged += StepProgressChanged;
            this.backgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on a thread-pool thread and invokes the step's actions in list order; the first
        /// exception stops the rest, calls the step's error handler, and is rethrown so the worker
        /// hands it to StepCompleted as e.Error.
        /// </summary>
        private void StartStepWorker(object sender, DoWorkEventArgs e)
        {
            try
            {
                foreach (var stepAction in LocalStep.StepActions)
                {
                    stepAction.Invoke();
                }
            }
            catch (Exception)
            {
                LocalStep.ErrorActionHandler.Invoke();

                throw;
            }

        }

        private void StepProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            HandleProgressChanged(e.ProgressPercentage, e.UserState);
        }

        private void StepCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Mapping: an AbortException with NO_DATA_WRITTEN gives NO_DATA_WRITTEN without
            // console output, one with COMPAT_FAILED gives COMPAT_FAILED, any other AbortException
            // or any other exception gives FALSE, and no error gives OK.
            if (e.Error != null)
            {
                if (e.Error is AbortException)
                {
                    AbortException ex = (AbortException)e.Error;
                    if(ex.rsltVal == E_RESULT.NO_DATA_WRITTEN)
                    {
                        HandleStepTaskCompleted(E_RESULT.NO_DATA_WRITTEN);
                    }
                    else if (ex.rsltVal == E_RESULT.COMPAT_FAILED)
                    {
                        Console.WriteLine(e.Error.Message);
                        HandleStepTaskCompleted(E_RESULT.COMPAT_FAILED);
                    }
                    else
                    {
                        Console.WriteLine(e.Error.Message);
                        HandleStepTaskCompleted(E_RESULT.FALSE);
                    }
                }
                else
                {
                    Console.WriteLine(e.Error.Message);
                    HandleStepTaskCompleted(E_RESULT.FALSE);
                }
            }
            else
            {
                HandleStepTaskCompleted(E_RESULT.OK);
            }
        }

        /// <summary>
        /// Flags are cleared first so each new or restarted step begins with Abort, Restart and
        /// Next disabled; HasToClearLog decides whether CleanLog runs before the step's first log
        /// line.
        /// </summary>
        public override void ExecuteStep(UpdateStep stepToDo)
        {
            this.CanBeAborted = false;
            this.CanBeRestarted = false;
            this.LocalStep = stepToDo;
            this.LocalStep.Status = UpdateStep.UpdateStepStatus.InProgress;
            this.Title = stepToDo.Title;
            this.UserText = stepToDo.UserText;
            this.CanGoFurther = false;
            if (this.LocalStep.HasToClearLog)
            {
                CleanLog();
            }

            sw = new Stopwatch();
            sw.Start();
            logger.Log(this, "CON_StartUpdate", E_DEBUG_LEVEL.INFO, false);

            Console.WriteLine("Started stepworker");

            this.BeginStepTask();
        }

        private void BeginStepTask()
        {
            LocalStep.Status = UpdateStep.UpdateStepStatus.InProgress;

            // EEPROM_INITVERIFY and NVM_DETECTPOWER run their actions like any update step but
            // with the UISpecial view type; USER_INFO and USER_INTERV run no actions and only
            // enable Next, whose GoToNextStep then marks them finished.
            switch (LocalStep.UpdateStepType)
            {
                case EUpdateStep.EEPROM_INITVERIFY:
                case EUpdateStep.NVM_DETECTPOWER:
                    this.StepType = E_StepType.UISpecial;
                    StartUpdate();
                    break;
                case EUpdateStep.USER_INFO:
                    this.StepType = E_StepType.AttentionUpdate;
                    this.CanGoFurther = true;

                    break;
                case EUpdateStep.USER_INTERV:
                    this.StepType = E_StepType.InstructUpdate;
                    this.CanGoFurther = true;
                    break;

                default:
                    this.StepType = E_StepType.RunningUpdate;
                    StartUpdate();
                    break;
            }
        }

        /// <summary>
        /// Reached only from HandleStepTaskCompleted. Finished and NoDataWritten both take the
        /// success branch; Failure and CompatFailure log the failure and leave Next disabled, so
        /// only Abort or Restart can continue.
        /// </summary>
        private void TerminateStepTask()
        {
            this.CanGoFurther = false;
            if (LocalStep.Status == UpdateStep.UpdateStepStatus.Failure ||
                LocalStep.Status == UpdateStep.UpdateStepStatus.CompatFailure)
            {
                logger.Log(this, "CON_UpdateFailed", E_DEBUG_LEVEL.INFO);
                sw.Stop();
                logger.Log(this, "CON_ElapsedTime", sw.Elapsed.ToString(), E_DEBUG_LEVEL.INFO);
            }
            else
            {
                logger.Log(this, "CON_UpdateSuccess", E_DEBUG_LEVEL.INFO);
                sw.Stop();
                logger.Log(this, "CON_ElapsedTime", sw.Elapsed.ToString(), E_DEBUG_LEVEL.INFO);

                // Sleeps 100 ms on the thread running the completion handler, which is the UI
                // thread when the worker was started from it.
                System.Threading.Thread.Sleep(100);

                // Fall-through steps advance at once by setting StepResult to NEXT; other steps
                // wait for the user to press Next.
                if(LocalStep.IsFallThrough)
                    this.StepResult = EUpdateStep.NEXT;
                else
                    this.CanGoFurther = true;
            }
        }

        /// <summary>
        /// Only COMPAT_FAILED and FALSE enable Abort and Restart; an unlisted result leaves the
        /// status InProgress and goes to the success branch of TerminateStepTask.
        /// </summary>
        private void HandleStepTaskCompleted(E_RESULT result)
        {
            Console.WriteLine("HandleStepTaskCompleted");
            switch (result)
            {
                case E_RESULT.OK:
                    this.LocalStep.Status = UpdateStep.UpdateStepStatus.Finished;
                    break;
                case E_RESULT.NO_DATA_WRITTEN:
                    this.LocalStep.Status = UpdateStep.UpdateStepStatus.NoDataWritten;
                    break;
                case E_RESULT.COMPAT_FAILED:
                    this.LocalStep.Status = UpdateStep.UpdateStepStatus.CompatFailure;
                    this.CanBeAborted = true;
                    this.CanBeRestarted = true;
                    break;
                case E_RESULT.FALSE:
                    this.LocalStep.Status = UpdateStep.UpdateStepStatus.Failure;
                    this.CanBeAborted = true;
                    this.CanBeRestarted = true;
                    break;

                default:
                    break;
            }

            TerminateStepTask();
        }

        private void HandleProgressChanged(int progressPercentage, object userStatus)
        {
            if (userStatus is UpdaterStatus)
            {
                UpdaterStatus updaterStatus = (UpdaterStatus)userStatus;
                switch (updaterStatus.StatusType)
                {
                    case E_STATUS.COUNT_DOWN:
                        // Info must hold a boxed int, or the unboxing cast throws; with 5 the text
                        // is Strings.StatusWaitingSeconds formatted with 5, and any other status
                        // type blanks the text.
                        int seconds = (int)updaterStatus.Info;
                        this.StatusText = string.Format(Strings.StatusWaitingSeconds, seconds);
                        break;
                    default:
                        this.StatusText = "";
                        break;
                }
            }
        }
        private void GoToNextStep()
        {
            // A RunningUpdate step keeps the status HandleStepTaskCompleted set; any other step
            // type, including UISpecial worker steps, is marked Finished here.
            if (StepType != E_StepType.RunningUpdate)
                LocalStep.Status = UpdateStep.UpdateStepStatus.Finished;

            this.StepResult = EUpdateStep.NEXT;
        }

        private void Abort()
        {
            // Marks the step failed before signalling ABORT, whatever status the worker set.
            LocalStep.Status = UpdateStep.UpdateStepStatus.Failure;
            this.StepResult = EUpdateStep.ABORT;
        }

        private void Restart()
        {
            // Leaves the step status as it is and only sets RESTART.
            this.StepResult = EUpdateStep.RESTART;
        }

        /// <summary>
        /// View type chosen in BeginStepTask: RunningUpdate for ordinary worker steps,
        /// InstructUpdate for USER_INTERV, AttentionUpdate for USER_INFO, UISpecial for
        /// EEPROM_INITVERIFY and NVM_DETECTPOWER.
        /// </summary>
        public enum E_StepType
        {
            RunningUpdate,
            InstructUpdate,
            AttentionUpdate,
            UISpecial
        }

    }
}
