/*
 * Lists the application's lifecycle states, from unconfigured through running to finished or
 * failed.
 */
namespace BaselineSolver.Enums
{
    public enum AppState
    {
        NotConfigured,
        Ready,
        Running,
        Completed,
        Error
    }
}
