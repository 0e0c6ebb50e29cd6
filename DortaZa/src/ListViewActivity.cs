/*
 * Reloads the attached adapter's data each time the activity resumes. The query runs on a worker
 * thread, and the new list is then assigned and the view notified on the UI thread. The adapter is
 * reached by reflection through members named QueryAdapterData, Data and Update, which
 * ListViewAdapter declares.
 */
using System.Threading.Tasks;
using Android.Widget;

namespace DortaZa
{
	public class ListViewActivity : Activity
	{
		public ListView ListViewControl { get; set; }

		protected override void OnResume ()
		{
			base.OnResume ();
			// Refresh data after the activity is set, this helps to view faster after app start
			Task.Run (() => {
				try {
					var adapter = ListViewControl.Adapter;
					var adapterType = adapter.GetType ();

					// This runs off the UI thread, so a QueryAdapterData override must not touch
					// views.
					object newData = adapterType.GetMethod ("QueryAdapterData").Invoke (adapter, null);
					RunOnUiThread(() => {
						adapterType.GetProperty ("Data").SetValue (adapter, newData);
						adapterType.GetMethod ("Update").Invoke (adapter, null);
						OnListViewRefreshed();

						Task.Run (() => {
							System.GC.Collect();
							System.GC.Collect();
						});
					});
				} catch(System.Exception) {
				}

			});
		}

		/// <summary>
		/// Call this before the activity resumes, because OnResume reads ListViewControl.Adapter.
		/// </summary>
		public virtual void InitializeListView(int resId, object adapter)
		{
			ListViewControl = FindViewById<ListView>(resId);
			ListViewControl.Adapter = (IListAdapter)adapter;
		}

		public virtual void InitializeListView(ListView listView, object adapter)
		{
			ListViewControl = listView;
			ListViewControl.Adapter = (IListAdapter)adapter;
		}

		public virtual void OnListViewRefreshed(){ }
	}
}
