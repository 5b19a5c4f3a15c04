/*
 * Signature of the event raised when a download request finishes or fails.
 */
namespace WINDOW_TEST
{
    public delegate void MCXFileDownloadEvent(object sender,MCXFileDownloadConfirmation e);
}
