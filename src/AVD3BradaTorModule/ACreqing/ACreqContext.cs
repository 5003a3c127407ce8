/*
 * Holds one file's path, a completion source that is later completed with whether the file was
 * committed, and a retry counter that callers may change.
 */
using System.Threading.Tasks;

namespace AVD3BradaTorModule.ACreqing
{
    public class ACreqContext
    {
        public string FilePath { get; }
        public TaskCompletionSource<bool> Committed { get; }
        public int RetryCount { get; set; }

        public ACreqContext(string filePath, TaskCompletionSource<bool> committed)
        {
            FilePath = filePath;
            Committed = committed;
        }
    }
}
