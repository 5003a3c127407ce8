/*
 * Carries a finished query's tag and any failure to listeners; setting Retry re-queues a failed
 * query.
 */
using AVD3BradaTorModule.ACreqing;

namespace AVD3BradaTorModule
{
  public class CommitResultEventArgs : System.EventArgs
  {
    public object Tag { get; private set; }

    public ACReqException Exception { get; private set; }

    public bool Retry { get; set; } = false;

    public CommitResultEventArgs(object tag, ACReqException exception = null) {
      Tag = tag;
      Exception = exception;
    }
  }
}
