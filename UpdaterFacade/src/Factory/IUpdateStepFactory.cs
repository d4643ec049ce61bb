/*
 * Contract for building the observable step list for an update procedure and, through a ref
 * parameter, trimming it from an index when no data was written.
 */
using System.Collections.ObjectModel;
using UpdaterFacade.Model;
using UpdaterFacade.Updater;

namespace UpdaterFacade.Factory
{
    public interface IUpdateStepFactory
    {
        ObservableCollection<UpdateStep> GetListOfUpdateStep(UpdaterHolder updaterHolder, UpdateProcedure updateProcedure);

        void HandleNoDataWritten(ref ObservableCollection<UpdateStep> listToProcess, int removalStartingIndex);
    }
}
