/*
 * Carries the server's status description, reported after AsyncFtp deletes a remote file.
 */
namespace AsyncFtp.EventArgs
{
    public class DeleteFileEventArgs
    {
        public string Message {get; private set;}

        public DeleteFileEventArgs(string message)
        {
            Message = message;
        }
    }
}
