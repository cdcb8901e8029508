/*
 * Carries the directory path that AsyncFtp reports after creating a directory.
 */
namespace AsyncFtp.EventArgs
{
    public class CreateDirectoryEventArgs
    {
        public string Directory { get; private set; }
        public CreateDirectoryEventArgs(string directory)
        {
            Directory = directory;
        }
    }
}
