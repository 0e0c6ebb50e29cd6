/*
 * Fragment counterpart of ListViewActivity: on each resume it queries the adapter's data by
 * reflection off the UI thread. It then sets Data and calls Update and OnListViewRefreshed on the
 * host activity's UI thread.
 */
using System.Threading.Tasks;
using Android.Widget;
using Exception = System.Exception;

namespace DortaZa
{
	public class ListViewFragment : Fragment
	{
		public ListView ListViewControl {
			get;
			set;
		}

		public override void OnResume ()
		{
			base.OnResume ();

			// Refresh data after the activity is set, this helps to view faster after app start
			Task.Run (() => {
				try {
					var adapter = ListViewControl.Adapter;
					var adapterType = adapter.GetType ();
					object newData = adapterType.GetMethod ("QueryAdapterData").Invoke (adapter, null);
					// The fragment must still be attached when the query finishes, since Activity
					// supplies the UI thread.
					Activity.RunOnUiThread (() => {
						adapterType.GetProperty ("Data").SetValue (adapter, newData);
						adapterType.GetMethod ("Update").Invoke (adapter, null);
						OnListViewRefreshed ();
						Task.Run (() => {
							System.GC.Collect ();
							System.GC.Collect ();
						});
					});
				} catch (Exception) {
				}
			});
		}

		public virtual void InitializeListView (ListView listView, object adapter)
		{
			ListViewControl = listView;
			ListViewControl.Adapter = (IListAdapter)adapter;
		}

		public virtual void OnListViewRefreshed ()
		{
		}
	}
}
