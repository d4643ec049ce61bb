/*
 * Parameterless void callback type that is run as a step action.
 */
namespace UpdaterFacade.Model
{
    public delegate void StepActionCallback();
}
