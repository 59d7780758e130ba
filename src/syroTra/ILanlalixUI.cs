namespace ProviderSystem
{
    public enum AskForAccessResult
    {
        Unknown,
        AccessGratedByUserOnce,
        AccessGratedByUserPermanent,
        AccessDeniedByUser
    }

    /// <summary>
    /// What the service needs from its window: leaving the program, the access dialog and the
    /// session status.
    /// </summary>
    public interface ILanlalixUI
    {
        void ExitApplication();
        /// <summary>
        /// Blocks until the user has answered.
        /// </summary>
        AskForAccessResult UiAskForAccess(string appName, bool showAlwayAllow);
        void NotifyLanlalixSessionsChanged(int lanlalixSessionCount);
    }
}
