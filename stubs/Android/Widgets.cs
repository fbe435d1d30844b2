// Stand-in for Android.Widget: the widgets the app's layouts and code use, as plain view objects; list views
// show their rows through the adapter when the screen is printed; popups and toasts are Host.Device's to show.
using System;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Text.Method;
using Android.Views;
using Host;

namespace Android.Widget
{
	public enum ToastLength { Short, Long }
	public enum ChoiceMode { None, Single }
	public enum LayoutRules { CenterInParent = 13 }

	public class Toast : Java.Lang.Object
	{
		string text;
		public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast { text = text };
		public static Toast MakeText(Context context, int resId, ToastLength duration) => MakeText(context, context.GetString(resId), duration);
		public void Show() => Device.Toast(text);
	}

	public class TextView : View
	{
		string text = "";
		public TextView(Context context) : base(context) { }
		public string Text { get => text; set => text = value ?? ""; }
		public Java.Lang.ICharSequence TextFormatted { get => new Java.Lang.String(text); set => Text = value?.ToString(); }
		public Typeface Typeface { get; set; }
		public IMovementMethod MovementMethod { get; set; }
		public Android.Text.InputTypes InputType { get; set; }
	}

	public class EditText : TextView
	{
		public EditText(Context context) : base(context) { }
		public int Length() => Text.Length;
		public void SetSelection(int index) { }
		public Android.Text.IKeyListener KeyListener { get; set; }
	}

	public class Button : TextView
	{
		public Button(Context context) : base(context) { }
	}

	public class ImageView : View
	{
		internal Bitmap bitmap;
		public ImageView(Context context) : base(context) { }
		public void SetImageBitmap(Bitmap bm) => bitmap = bm;
	}

	public class ImageButton : ImageView
	{
		public ImageButton(Context context) : base(context) { }
	}

	public class ProgressBar : View
	{
		public ProgressBar(Context context) : base(context) { }
		public Drawable IndeterminateDrawable { get; set; } = new Drawable();
	}

	public class FrameLayout : ViewGroup
	{
		public FrameLayout(Context context) : base(context) { }
	}

	public class ScrollView : FrameLayout
	{
		public ScrollView(Context context) : base(context) { }
	}

	public class LinearLayout : ViewGroup
	{
		public LinearLayout(Context context) : base(context) { }

		public new class LayoutParams : MarginLayoutParams
		{
			public LayoutParams(int width, int height) : base(width, height) { }
			public LayoutParams(int width, int height, float weight) : base(width, height) { }
		}
	}

	public class TableLayout : LinearLayout
	{
		public TableLayout(Context context) : base(context) { }
	}

	public class TableRow : LinearLayout
	{
		public TableRow(Context context) : base(context) { }
	}

	public class RelativeLayout : ViewGroup
	{
		public RelativeLayout(Context context) : base(context) { }

		public new class LayoutParams : MarginLayoutParams
		{
			public LayoutParams(int width, int height) : base(width, height) { }
			public void AddRule(LayoutRules verb) { }
		}
	}

	public class AdapterView : ViewGroup
	{
		public AdapterView(Context context) : base(context) { }

		public class ItemClickEventArgs : EventArgs
		{
			public ItemClickEventArgs(AdapterView parent, View view, int position, long id) { Parent = parent; View = view; Position = position; Id = id; }
			public AdapterView Parent { get; }
			public View View { get; }
			public int Position { get; }
			public long Id { get; }
		}

		public class ItemLongClickEventArgs : ItemClickEventArgs
		{
			public ItemLongClickEventArgs(bool handled, AdapterView parent, View view, int position, long id) : base(parent, view, position, id) { Handled = handled; }
			public bool Handled { get; set; }
		}
	}

	public class ListView : AdapterView
	{
		public ListView(Context context) : base(context) { }
		public IListAdapter Adapter { get; set; }
		public ChoiceMode ChoiceMode { get; set; }
		public event EventHandler<ItemClickEventArgs> ItemClick;
		public event EventHandler<ItemLongClickEventArgs> ItemLongClick;
		public void SetSelection(int position) { }

		internal void ClickItem(int position) => ItemClick?.Invoke(this, new ItemClickEventArgs(this, Adapter.GetView(position, null, this), position, Adapter.GetItemId(position)));
		internal void HoldItem(int position) => ItemLongClick?.Invoke(this, new ItemLongClickEventArgs(true, this, Adapter.GetView(position, null, this), position, Adapter.GetItemId(position)));
	}

	public interface IListAdapter : IJavaObject
	{
		int Count { get; }
		long GetItemId(int position);
		View GetView(int position, View convertView, ViewGroup parent);
	}

	// Rows are asked for whenever the screen is printed, so a change needs no notice.
	public abstract class BaseAdapter : Java.Lang.Object, IListAdapter
	{
		public abstract int Count { get; }
		public abstract long GetItemId(int position);
		public abstract View GetView(int position, View convertView, ViewGroup parent);
		public void NotifyDataSetChanged() { }
	}

	public abstract class BaseAdapter<T> : BaseAdapter
	{
		public abstract T this[int position] { get; }
	}

	public class ArrayAdapter<T> : BaseAdapter<T>
	{
		readonly Context context;
		readonly T[] items;
		public ArrayAdapter(Context context, int textViewResourceId, T[] objects) { this.context = context; items = objects; }
		public override int Count => items.Length;
		public override T this[int position] => items[position];
		public override long GetItemId(int position) => position;
		public override View GetView(int position, View convertView, ViewGroup parent) => new TextView(context) { Text = items[position]?.ToString() };
	}

	// Filters on the UI queue: PerformFiltering, then PublishResults.
	public abstract class Filter : Java.Lang.Object
	{
		protected abstract FilterResults PerformFiltering(Java.Lang.ICharSequence constraint);
		protected abstract void PublishResults(Java.Lang.ICharSequence constraint, FilterResults results);
		public void InvokeFilter(string constraint) => InvokeFilter(constraint == null ? null : new Java.Lang.String(constraint));
		public void InvokeFilter(Java.Lang.ICharSequence constraint) => Device.Post(() => PublishResults(constraint, PerformFiltering(constraint)));

		public class FilterResults : Java.Lang.Object
		{
			public Java.Lang.Object Values { get; set; }
			public int Count { get; set; }
		}
	}

	public class PopupMenu : Java.Lang.Object
	{
		internal readonly MenuBuilder menu = new MenuBuilder();
		public PopupMenu(Context context, View anchor) { }
		public IMenu Menu => menu;
		public event EventHandler<MenuItemClickEventArgs> MenuItemClick;
		public void Inflate(int menuRes) => menu.Inflate(menuRes);
		public void Show() => Device.popupMenu = this;
		public void Dismiss()
		{
			if (Device.popupMenu == this)
				Device.popupMenu = null;
		}
		internal void Click(IMenuItem item) => MenuItemClick?.Invoke(this, new MenuItemClickEventArgs(true, item));

		public class MenuItemClickEventArgs : EventArgs
		{
			public MenuItemClickEventArgs(bool handled, IMenuItem item) { Handled = handled; Item = item; }
			public bool Handled { get; set; }
			public IMenuItem Item { get; }
		}
	}

	public class PopupWindow : Java.Lang.Object
	{
		public PopupWindow(Context context) { }
		public bool Focusable { get; set; }
		public int Width { get; set; }
		public int Height { get; set; }
		public View ContentView { get; set; }
		public void SetWindowLayoutMode(int widthSpec, int heightSpec) { }
		public void ShowAtLocation(View parent, GravityFlags gravity, int x, int y) => Device.popupWindow = this;
		public void Dismiss()
		{
			if (Device.popupWindow == this)
				Device.popupWindow = null;
		}
	}
}
