/*
 * Base adapter that serves its count and items from a held list and redraws through Update.
 * Subclasses supply GetView and override QueryAdapterData to load items, which ListViewActivity
 * and ListViewFragment call by reflection.
 */
using System.Collections.Generic;
using Android.Widget;

namespace DortaZa
{
	public abstract class ListViewAdapter<T> : BaseAdapter<T>
	{
		public readonly Activity ActivityCtx;
		List<T> data;

		protected ListViewAdapter(Activity activity)
		{
			ActivityCtx = activity;
		}
			
		public override long GetItemId(int position)
		{
			return position;
		}

		public override int Count
		{
			get { return data == null ? 0 : data.Count; }
		}

		public override T this[int index]
		{
			get { return data[index]; }
		}

		public List<T> Data 
		{
			get { return data; }
			set {
				// The outgoing list is cleared before it is replaced, so any other reference to it
				// then sees it empty.
				if(data != null) 
				{
					data.Clear();
				}
				data = value;
			}
		}
			
		public void Update() {
			NotifyDataSetChanged ();
		}

		public virtual List<T> QueryAdapterData()
		{
			return null;
		}

		public abstract override Android.Views.View GetView (int position, Android.Views.View convertView, Android.Views.ViewGroup parent);

		public virtual void ReloadDataAndUpdate()
		{
			if(data != null)
			{
				data.Clear();
			}
			data = QueryAdapterData();

			Update ();
		}
	}
}
