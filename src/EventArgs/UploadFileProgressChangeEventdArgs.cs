/*
 * Carries the upload's total stream length and the number of bytes sent so far, both in bytes.
 */
namespace AsyncFtp.EventArgs
{
    public class UploadFileProgressChangeEventdArgs
    {
        public long Total { get; private set; }
        public long Done { get; private set; }

        public UploadFileProgressChangeEventdArgs(long total, long done)
        {
            Total = total;
            Done = done;
        }
    }
}
