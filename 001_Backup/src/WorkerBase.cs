/*
 * Base for backup workers, holding the user configuration, a communication server that is built
 * from that configuration when none is passed in, and cancel and pause flags that are pushed down
 * to each BackupThread in ThreadList.
 */
using System.Collections.Generic;
using System.Threading;

using Common.Systems;
using Communication;

namespace Backup {
  public class WorkerBase {
    public delegate void WorkFinished(WorkerBase sender);
    public WorkFinished Finished;

    protected readonly CommunicationServer Server;

    public UserConfiguration UserConfiguration { get; set; }

    private bool _cancel;
    /// <summary>
    /// Setting the flag updates only the threads in ThreadList at that moment and skips null
    /// entries.
    /// </summary>
    public bool Cancel {
      get { return _cancel; }
      set {
        _cancel = value;

        if(ThreadList == null)
          return;

        foreach(BackupThread thread in ThreadList) {
          if(thread != null)
            thread.Cancel = value;
        }
      }
    }

    private bool _pause;
    public bool Pause {
      get { return _pause; }
      set {
        _pause = value;

        if(ThreadList == null) {
          return;
        }

        foreach(BackupThread thread in ThreadList) {
          if(thread != null) {
            thread.Pause = value;
          }
        }
      }
    }

    public bool CancelOrPause {
      get { return _cancel || _pause; }
    }

    protected List<BackupThread> ThreadList = new List<BackupThread>();

    public WorkerBase(CommunicationServer server, UserConfiguration userConfiguration) {
      UserConfiguration = userConfiguration;

      Server = server == null ? new CommunicationServer(userConfiguration) : server;
    }

    /// <summary>
    /// Polls every 10 seconds while there is no connection, and returns early once cancel or pause
    /// is set.
    /// </summary>
    protected void WaitWhileConnectionLost() {
      while(Configuration.ConnectionStatus.NoConnection) {
        if(CancelOrPause) {
          return;
        }
        Thread.Sleep(10000);
      }
    }
  }
}
