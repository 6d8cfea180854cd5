/*
 * Runs one backup or restore item on a worker thread: the constructor creates a DeltaHandler from
 * the user configuration, Init stores the entry point, and Start launches it. Cancel and Pause are
 * forwarded to the DeltaHandler.
 */
using System.Threading;
using Common.Backup;
using Common.Systems;

namespace Backup
{
	public class BackupThread
	{

		private ParameterizedThreadStart _pst;

		public DeltaHandler DeltaHandler { get; set; }

		public Thread Thread { get; set; }

		public ChangedFile FileInBackup { get; set; }
		public BackupFile FileInRestore { get; set; }

		public string ShadowDrive { get; set; }

		/// <summary>
		/// Write-only; a null DeltaHandler makes it a no-op.
		/// </summary>
		public bool Cancel
		{
			set
			{
				if (DeltaHandler != null) DeltaHandler.Cancel = value;
			}
		}
		public bool Pause
		{
			set
			{
				if (DeltaHandler != null) DeltaHandler.Pause = value;
			}
		}

		public BackupThread(UserConfiguration userConfiguration)
		{
			DeltaHandler = new DeltaHandler(userConfiguration);
			IsFinished = false;
		}

		public void Init(ParameterizedThreadStart pst)
		{
			_pst = pst;
		}

		/// <summary>
		/// Needs Start first, since Thread stays null until then.
		/// </summary>
		public bool IsAlive
		{
			get
			{
				return Thread.IsAlive;
			}
		}

		public bool IsFinished { get; set; }

		internal void Start()
		{
			// Init must run before this. As a background thread, it does not keep the process
			// alive.
			Thread = new Thread(_pst)
			{
				Priority = ThreadPriority.Lowest,
				IsBackground = true,
				CurrentCulture = Thread.CurrentThread.CurrentCulture,
				CurrentUICulture = Thread.CurrentThread.CurrentUICulture
			};

			Thread.Start();
		}

	}
}
