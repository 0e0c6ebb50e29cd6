using System;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.Content;

namespace DortaZa
{
	/// <summary>
	/// A Android Application class derivative which may be extended by derived applications.
	/// </summary>
	public class Application : Android.App.Application
	{
		#region Class members

		internal const int SequencialServicesId = 1001;
		internal const int ConcurrentServicesId = 1002;

		internal const string EventStatusExtraKey = "event_status";
		internal const string EventStatusHandledLocally = "handled_locally";
		const string SequencialWakeLockTag = "SequencialServicesWakeLock";
		const string ConcurrentWakeLockTag = "ConcurrentServicesWakeLock";

		object _globalEventReceiver;
		object _sequencialServicingStatus, _concurrentServicingStatus;

		#endregion

		#region Class properties

		public object GlobalEventReceiver
		{
			get => this._globalEventReceiver;
			set => this._globalEventReceiver = value;
		}

		public object GcmHandler { get; set; }

		/// <summary>
		/// Gets or sets the main application state.
		/// </summary>
		public ApplicationState MainAppState { get; set; }

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="DortaZa.Application"/> class.
		/// </summary>
		public Application() : base() { }

		/// <summary>
		/// Initializes a new instance of the <see cref="DortaZa.Application"/> class.
		/// </summary>
		/// <param name="javaReference">Java reference.</param>
		/// <param name="transfer">Transfer.</param>
		public Application(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		#endregion

		#region Public methods

		/// <summary>
		/// Sends the application wide event through a local broadcast and/or directly to the object set
		/// via 'GlobalEventReceiver', depending on the given strategy.
		/// </summary>
		/// <param name="eventIntent">Event intent.</param>
		/// <param name="strategy">Strategy.</param>
		public void SendEvent(Intent eventIntent, EventFlowStrategy strategy)
		{
			// Delivery happens on a thread-pool thread, so receivers must not touch UI directly
			// and this call returns before they run.
			Task.Run(() =>
			{
				if(strategy == EventFlowStrategy.GlobalOnly)
				{
					if(this.GlobalEventReceiver != null)
					{
						GlobalEventReceiver ger = this.GlobalEventReceiver as GlobalEventReceiver;

						if(ger != null)
							ger.OnGlobalEventReceived(Android.App.Application.Context, eventIntent);
					}

					return;
				}

				// Runs synchronously inside the task, so local receivers finish before the status
				// extra is read below.
				LocalBroadcastManager.GetInstance(Android.App.Application.Context).SendBroadcastSync(eventIntent);

				bool sendGlobal;

				// A local receiver marks the event handled by setting "event_status" to
				// "handled_locally" on this same intent; only then does GlobalIfNoLocalHandlerExit
				// skip the global receiver.
				if(strategy == EventFlowStrategy.Both)
					sendGlobal = true;
				else if(strategy == EventFlowStrategy.GlobalIfNoLocalHandlerExit)
					sendGlobal = eventIntent.GetStringExtra(EventStatusExtraKey) != EventStatusHandledLocally;
				else
					sendGlobal = false;

				if(sendGlobal)
				{
					if(this.GlobalEventReceiver != null)
					{
						GlobalEventReceiver ger = this.GlobalEventReceiver as GlobalEventReceiver;

						if(ger != null)
							ger.OnGlobalEventReceived(Android.App.Application.Context, eventIntent);
					}
				}
			});
		}

		public void QueueServiceTask(Intent intent, Type classType)
		{
			// The application context is the shared lock for the servicing state, pairing this
			// with ServiceTaskCompleted.
			lock(Android.App.Application.Context)
			{
				// The kind whose count this task took; 0 until then.
				int counted = 0;
				try
				{
					if(classType.IsSubclassOf(typeof(SequencialService)))
					{
						while(true)
						{
							if(this._sequencialServicingStatus == null)
								this._sequencialServicingStatus = new SequencialServicesState();

							SequencialServicesState ss = this._sequencialServicingStatus as SequencialServicesState;

							// One partial wake lock per service kind, acquired only by the first
							// queued task; later tasks just bump the count.
							if(ss.WakeLock == null)
							{
								PowerManager powMgr = PowerManager.FromContext(Android.App.Application.Context);
								ss.WakeLock = powMgr.NewWakeLock(WakeLockFlags.Partial, SequencialWakeLockTag);
								ss.WakeLock.Acquire();
							}

							// Counted before StartService so the lock is already held while the
							// service starts.
							ss.RefCount++;
							counted = SequencialServicesId;

							intent.SetClass(Android.App.Application.Context, classType);
							Android.App.Application.Context.StartService(intent);

							break;
						}
					}
					else if(classType.IsSubclassOf(typeof(ConcurrentService)))
					{
						while(true)
						{
							if(this._concurrentServicingStatus == null)
								this._concurrentServicingStatus = new ConcurrentServicesState();

							ConcurrentServicesState cs = this._concurrentServicingStatus as ConcurrentServicesState;

							if(cs.WakeLock == null)
							{
								PowerManager powerMgr = PowerManager.FromContext(Android.App.Application.Context);
								cs.WakeLock = powerMgr.NewWakeLock(WakeLockFlags.Partial, ConcurrentWakeLockTag);

								cs.WakeLock.Acquire();
							}

							cs.RefCount++;
							counted = ConcurrentServicesId;

							intent.SetClass(Android.App.Application.Context, classType);
							Android.App.Application.Context.StartService(intent);

							break;
						}
					}
				}
				// A service that did not start runs no task, so its count is given back and the
				// wake lock is released with the last one.
				catch(Exception) { ServiceTaskCompleted(counted); }
			}
		}

		/// <summary>
		/// Each finished task must call this once with its kind's id; true means the last task
		/// ended and the wake lock was released.
		/// </summary>
		public bool ServiceTaskCompleted(int identifier)
		{
			// Unknown ids hold no lock, so they report done at once.
			if(identifier != SequencialServicesId && identifier != ConcurrentServicesId)
				return true;

			bool ret = false;

			lock(Android.App.Application.Context)
			{
				try
				{
					if(identifier == SequencialServicesId)
					{
						if(this._sequencialServicingStatus != null)
						{
							SequencialServicesState ss = this._sequencialServicingStatus as SequencialServicesState;
							ss.RefCount--;

							if(ss.RefCount <= 0)
							{
								ss.WakeLock.Release();
								// Nulled so the next queued task creates a fresh state and a new
								// wake lock.
								this._sequencialServicingStatus = null;
								ret = true;
							}
						}
					}
					else
					{
						if(this._concurrentServicingStatus != null)
						{
							ConcurrentServicesState cs = this._concurrentServicingStatus as ConcurrentServicesState;
							cs.RefCount--;

							if(cs.RefCount <= 0)
							{
								cs.WakeLock.Release();
								this._concurrentServicingStatus = null;
								ret = true;
							}
						}
					}
				}
				catch(Exception) { ret = true; }
			}

			return ret;
		}

		#endregion
	}
}
