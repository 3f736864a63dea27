namespace Weltetor.Wildcat.BackgroundWorker.Constants;

public class Policies
{
    /// <summary>
    /// Must equal the policy name used in AddBackgroundWorkerDashboardAuthorization and
    /// MapBackgroundWorkerDashboard.
    /// </summary>
    public const string BackgroundWorkerDashboardUser = "backgroundworkerdashboarduser";
}
