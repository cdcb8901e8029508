/*
 * Carries the running count of bytes downloaded so far, with no total size.
 */
namespace AsyncFtp.EventArgs
{
    public class DownloadFileProgressChangedEventArgs
    {
        public long Done { get; private set; }

        public DownloadFileProgressChangedEventArgs(long done) 
        {
            Done = done;
        }

    }
}
