/*
 * Declares the callback signature for reporting download progress with DownloadEventArgs.
 */
namespace BRADEDEX.Utils.HttpUtils
{
    public delegate void DownloadProgressHandler(object sender, DownloadEventArgs e);
}
