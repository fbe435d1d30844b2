// Stand-in for Android.Views: views as plain objects (id, visibility, enabled, events the console raises),
// LayoutInflater building them from src/Resources/layout/*.xml, menus from src/Resources/menu/*.xml, and the
// window and display of a landscape tablet.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Widget;
using Host;

namespace Android.Views
{
	public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }
	public enum KeyEventActions { Down, Up }
	public enum Keycode { Back = 4, Enter = 66 }
	public enum ScrollbarStyles { InsideOverlay = 0, InsideInset = 0x1000000 }
	public enum SurfaceOrientation { Rotation0, Rotation90, Rotation180, Rotation270 }

	[Flags]
	public enum GravityFlags { Center = 17 }

	[Flags]
	public enum SoftInput { StateUnchanged = 1, StateAlwaysHidden = 3, StateVisible = 4, StateAlwaysVisible = 5 }

	public class KeyEvent : Java.Lang.Object
	{
		public KeyEvent(KeyEventActions action, Keycode code) { Action = action; KeyCode = code; }
		public KeyEventActions Action { get; }
		public Keycode KeyCode { get; }
	}

	public class View : Java.Lang.Object
	{
		internal ViewGroup parent;
		public View(Context context) { Context = context; }
		public Context Context { get; }
		public int Id { get; set; }
		public ViewStates Visibility { get; set; }
		public bool Enabled { get; set; } = true;
		public ViewGroup.LayoutParams LayoutParameters { get; set; }
		public int Width => 0;
		public int Height => 0;
		public ViewTreeObserver ViewTreeObserver { get; } = new ViewTreeObserver();
		public IBinder WindowToken => null;
		public ScrollbarStyles ScrollBarStyle { get; set; }
		public bool HorizontalScrollBarEnabled { get; set; }
		public event EventHandler Click;
		public event EventHandler<KeyEventArgs> KeyPress;

		public bool RequestFocus()
		{
			if (Context is Activity a)
				a.focus = this;
			return true;
		}

		internal Drawable background;
		public void SetBackgroundColor(Color color) => background = null;
		public void SetBackgroundDrawable(Drawable d) => background = d;
		public void SetPadding(int left, int top, int right, int bottom) { }
		public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);
		public virtual View FindViewById(int id) => id == Id ? this : null;

		internal void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
		internal void Key(KeyEventActions action, Keycode code) => KeyPress?.Invoke(this, new KeyEventArgs(true, code, new KeyEvent(action, code)));

		public class KeyEventArgs : EventArgs
		{
			public KeyEventArgs(bool handled, Keycode keyCode, KeyEvent e) { Handled = handled; KeyCode = keyCode; Event = e; }
			public bool Handled { get; set; }
			public Keycode KeyCode { get; }
			public KeyEvent Event { get; }
		}
	}

	public class ViewGroup : View
	{
		internal readonly List<View> children = new List<View>();
		public ViewGroup(Context context) : base(context) { }
		public int ChildCount => children.Count;
		public View GetChildAt(int index) => index < children.Count ? children[index] : null;

		public void AddView(View child)
		{
			child.parent?.RemoveView(child);
			children.Add(child);
			child.parent = this;
		}

		public void RemoveView(View view)
		{
			children.Remove(view);
			view.parent = null;
		}

		public void RemoveAllViews()
		{
			foreach (var c in children.ToList())
				RemoveView(c);
		}

		public override View FindViewById(int id) => base.FindViewById(id) ?? children.Select(c => c.FindViewById(id)).FirstOrDefault(v => v != null);

		public class LayoutParams : Java.Lang.Object
		{
			public const int MatchParent = -1, WrapContent = -2;
			public LayoutParams(int width, int height) { Width = width; Height = height; }
			public int Width { get; set; }
			public int Height { get; set; }
		}

		public class MarginLayoutParams : LayoutParams
		{
			public MarginLayoutParams(int width, int height) : base(width, height) { }
			public void SetMargins(int left, int top, int right, int bottom) { }
		}
	}

	public class ViewTreeObserver : Java.Lang.Object
	{
		public event EventHandler GlobalLayout { add { } remove { } }
	}

	public class Window : Java.Lang.Object
	{
		public void SetSoftInputMode(SoftInput mode) { }
	}

	public interface IWindowManager : IJavaObject
	{
		Display DefaultDisplay { get; }
	}

	public class Display : Java.Lang.Object
	{
		public SurfaceOrientation Rotation => SurfaceOrientation.Rotation0;
		public int Width => 1280;
		public int Height => 800;
	}

	public class LayoutInflater : Java.Lang.Object
	{
		static Dictionary<string, Type> widgets;
		readonly Context context;
		internal LayoutInflater(Context context) { this.context = context; }
		public static LayoutInflater FromContext(Context context) => new LayoutInflater(context);

		public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

		public View Inflate(int resource, ViewGroup root, bool attachToRoot)
		{
			var view = Build(ResTable.Xml("layout", resource).Root);
			if (root == null || !attachToRoot)
				return view;
			root.AddView(view);
			return root;
		}

		// Tag -> widget of that simple name (android.support.v4.widget.DrawerLayout -> DrawerLayout); others are
		// plain views or view groups.
		View Build(XElement e)
		{
			if (widgets == null)
				widgets = typeof(View).Assembly.GetTypes().Where(t => typeof(View).IsAssignableFrom(t) && t.IsPublic).ToDictionary(t => t.Name);
			string tag = e.Name.LocalName;
			var view = (View)Activator.CreateInstance(widgets.TryGetValue(tag.Substring(tag.LastIndexOf('.') + 1), out var type) ? type : e.HasElements ? typeof(ViewGroup) : typeof(View), context);
			string Attr(string name) => ResTable.A(e, name);
			if (Attr("id") is string id)
				view.Id = ResTable.Ref(id);
			if (Attr("visibility") is string v)
				view.Visibility = v == "gone" ? ViewStates.Gone : v == "invisible" ? ViewStates.Invisible : ViewStates.Visible;
			view.Enabled = Attr("enabled") != "false";
			if (view is TextView t)
				t.Text = ResTable.Text(Attr("text"));
			if (view is NavigationView n && (string)e.Attribute(ResTable.AppNs + "menu") is string menu)
				n.InflateMenu(ResTable.Ref(menu));
			if (view is ViewGroup g)
				foreach (var c in e.Elements())
					g.AddView(Build(c));
			return view;
		}
	}

	public interface IMenu : IJavaObject
	{
		IMenuItem FindItem(int id);
		IMenuItem GetItem(int index);
		int Size();
	}

	public interface IMenuItem : IJavaObject
	{
		int ItemId { get; }
		string Title { get; }
		bool IsVisible { get; }
		bool IsChecked { get; }
		IMenuItem SetVisible(bool visible);
		IMenuItem SetChecked(bool @checked);
	}

	// A menu from a menu XML: items of groups count as the menu's own; an item's <menu> is its submenu.
	class MenuBuilder : Java.Lang.Object, IMenu
	{
		internal readonly List<Item> items = new List<Item>();
		public IMenuItem FindItem(int id) => items.Select(i => i.ItemId == id ? i : i.sub?.FindItem(id)).FirstOrDefault(i => i != null);
		public IMenuItem GetItem(int index) => items[index];
		public int Size() => items.Count;

		internal void Inflate(int menuRes) => Add(ResTable.Xml("menu", menuRes).Root);

		void Add(XElement menu)
		{
			foreach (var e in menu.Elements())
				if (e.Name.LocalName == "group")
					Add(e);
				else
				{
					var item = new Item { ItemId = ResTable.Ref(ResTable.A(e, "id") ?? "@id/-"), Title = ResTable.Text(ResTable.A(e, "title")), IsVisible = ResTable.A(e, "visible") != "false", IsChecked = ResTable.A(e, "checked") == "true" };
					if (e.Element("menu") is XElement sub)
						(item.sub = new MenuBuilder()).Add(sub);
					items.Add(item);
				}
		}

		internal class Item : Java.Lang.Object, IMenuItem
		{
			internal MenuBuilder sub;
			public int ItemId { get; set; }
			public string Title { get; set; }
			public bool IsVisible { get; set; }
			public bool IsChecked { get; set; }
			public IMenuItem SetVisible(bool visible) { IsVisible = visible; return this; }
			public IMenuItem SetChecked(bool @checked) { IsChecked = @checked; return this; }
		}
	}
}
