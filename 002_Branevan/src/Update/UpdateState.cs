namespace Branevan.Update
{
    /// <summary>
    /// Where the update control is in checking, downloading and verifying an update.
    /// </summary>
    public enum UpdateState
    {
        NONE,
        CHECKING,
        CHECKING_UPDATER,
        DOWNLOADING_UPDATER,
        VERIFYING_UPDATER,
        DOWNLOADING_UPDATE,
        VERIFYING_UPDATE_PACKAGE,
        NEED_RESTART
    }
}
