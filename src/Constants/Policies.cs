namespace Weltetor.Wildcat.BackgroundWorker.Constants;

public class Policies
{
    /// <summary>
    /// The dashboard's policy, added by AddBackgroundWorkerDashboardAuthorization and required by
    /// MapBackgroundWorkerDashboard.
    /// </summary>
    public const string BackgroundWorkerDashboardUser = "backgroundworkerdashboarduser";
}
