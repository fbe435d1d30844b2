// Stand-in for the Android Support libraries: fragments with their lifecycle and back stack, FragmentActivity,
// AppCompatActivity, the AppCompat alert dialog, ContextCompat/ActivityCompat permissions, NavigationView and
// DrawerLayout.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Views;
using Android.Widget;
using Host;

namespace Android.Support.V4.App
{
	public class Fragment : Java.Lang.Object
	{
		internal bool created, resumed;
		FragmentManager children;

		public Bundle Arguments { get; set; }
		public FragmentActivity Activity { get; internal set; }
		public Context Context => Activity;
		public Resources Resources => ResTable.Resources;
		public View View { get; internal set; }
		public int Id { get; internal set; }
		public FragmentManager FragmentManager { get; internal set; }
		public FragmentManager ChildFragmentManager => children ?? (children = new FragmentManager(Activity, this));
		public LayoutInflater LayoutInflater => new LayoutInflater(Activity);
		public string GetString(int resId) => Resources.GetString(resId);
		public void RegisterForContextMenu(View view) { }

		public virtual void OnCreate(Bundle savedInstanceState) { }
		public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
		public virtual void OnResume() { }
		public virtual void OnPause() { }
		public virtual void OnDestroy() { }

		internal void Resume()
		{
			resumed = true;
			OnResume();
			children?.Resume();
		}

		internal void Pause()
		{
			children?.Pause();
			resumed = false;
			OnPause();
		}

		internal void Destroy()
		{
			children?.Destroy();
			created = false;
			OnDestroy();
		}
	}

	// Fragments in containers of an activity (or of a fragment's view); transactions run on the UI queue.
	public class FragmentManager : Java.Lang.Object
	{
		readonly FragmentActivity activity;
		readonly Fragment parent;
		readonly Dictionary<int, Fragment> added = new Dictionary<int, Fragment>();
		readonly List<FragmentTransaction> pending = new List<FragmentTransaction>();
		readonly Stack<FragmentTransaction> back = new Stack<FragmentTransaction>();

		internal FragmentManager(FragmentActivity activity, Fragment parent) { this.activity = activity; this.parent = parent; }
		public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);
		public const int PopBackStackInclusive = 1;

		// As the app calls it (no name, PopBackStackInclusive): the whole back stack is undone.
		public void PopBackStack(string name, int flags)
		{
			while (Pop())
			{
			}
		}

		public bool ExecutePendingTransactions()
		{
			bool any = pending.Count > 0;
			while (pending.Count > 0)
			{
				var t = pending[0];
				pending.RemoveAt(0);
				added.TryGetValue(t.container, out t.old);
				if (t.old != null)
					Remove(t.old, !t.addToBackStack);
				if (t.addToBackStack)
					back.Push(t);
				Add(t.container, t.fragment);
			}
			return any;
		}

		internal void Commit(FragmentTransaction t)
		{
			pending.Add(t);
			Device.Post(() => ExecutePendingTransactions());
		}

		// Back: the last transaction put on the back stack is undone.
		internal bool Pop()
		{
			if (back.Count == 0)
				return false;
			var t = back.Pop();
			if (added.TryGetValue(t.container, out var now))
				Remove(now, true);
			if (t.old != null)
				Add(t.container, t.old);
			return true;
		}

		bool Resumed => parent == null ? activity.resumed : parent.resumed;
		ViewGroup Container(int id) => (ViewGroup)(parent == null ? activity.FindViewById(id) : parent.View.FindViewById(id));

		void Add(int container, Fragment f)
		{
			f.FragmentManager = this;
			f.Activity = activity;
			f.Id = container;
			added[container] = f;
			if (!f.created)
			{
				f.created = true;
				f.OnCreate(null);
			}
			var c = Container(container);
			f.View = f.OnCreateView(new LayoutInflater(activity), c, null);
			if (f.View != null)
				c.AddView(f.View);
			if (Resumed)
				f.Resume();
		}

		void Remove(Fragment f, bool destroy)
		{
			if (f.resumed)
				f.Pause();
			f.View?.parent?.RemoveView(f.View);
			f.View = null;
			added.Remove(f.Id);
			if (destroy)
				f.Destroy();
		}

		internal void Resume()
		{
			foreach (var f in added.Values.Where(f => !f.resumed).ToList())
				f.Resume();
		}

		internal void Pause()
		{
			foreach (var f in added.Values.Where(f => f.resumed).ToList())
				f.Pause();
		}

		internal void Destroy()
		{
			foreach (var f in added.Values.ToList())
				Remove(f, true);
		}
	}

	public class FragmentTransaction : Java.Lang.Object
	{
		readonly FragmentManager manager;
		internal int container;
		internal Fragment fragment, old;
		internal bool addToBackStack;

		internal FragmentTransaction(FragmentManager manager) { this.manager = manager; }

		public FragmentTransaction Replace(int containerViewId, Fragment fragment)
		{
			container = containerViewId;
			this.fragment = fragment;
			return this;
		}

		public FragmentTransaction AddToBackStack(string name)
		{
			addToBackStack = true;
			return this;
		}

		public int Commit()
		{
			manager.Commit(this);
			return 0;
		}
	}

	public class FragmentActivity : Android.App.Activity
	{
		public FragmentManager SupportFragmentManager => fragments ?? (fragments = new FragmentManager(this, null));

		public override void OnBackPressed()
		{
			if (fragments == null || !fragments.Pop())
				base.OnBackPressed();
		}
	}

	public static class ActivityCompat
	{
		// The permission dialog; its answer comes back through OnRequestPermissionsResult on the UI thread.
		public static void RequestPermissions(Android.App.Activity activity, string[] permissions, int requestCode) =>
			Device.RequestPermissions(permissions).ContinueWith(t => Device.Post(() => activity.OnRequestPermissionsResult(requestCode, permissions,
				permissions.Select(p => Device.IsGranted(p) ? Permission.Granted : Permission.Denied).ToArray())));
	}
}

namespace Android.Support.V4.Content
{
	public static class ContextCompat
	{
		public static Permission CheckSelfPermission(Context context, string permission) => Device.IsGranted(permission) ? Permission.Granted : Permission.Denied;
	}
}

namespace Android.Support.V4.Widget
{
	public class DrawerLayout : ViewGroup
	{
		public DrawerLayout(Context context) : base(context) { }
		public void CloseDrawers() { }
	}
}

namespace Android.Support.V7.App
{
	public class AppCompatActivity : Android.Support.V4.App.FragmentActivity { }

	public class AlertDialog : Android.App.AlertDialog
	{
		internal AlertDialog(Context context) : base(context) { }

		public new class Builder : Android.App.DialogBuilder<Builder, AlertDialog>
		{
			public Builder(Context context) : base(new AlertDialog(context)) { }
			public Builder(Context context, int themeResId) : this(context) { }
		}
	}
}

namespace Android.Support.Design.Widget
{
	public class NavigationView : FrameLayout
	{
		internal readonly MenuBuilder menu = new MenuBuilder();
		public NavigationView(Context context) : base(context) { }
		public IMenu Menu => menu;
		public void InflateMenu(int resId) => menu.Inflate(resId);
		public event EventHandler<NavigationItemSelectedEventArgs> NavigationItemSelected;
		internal void Select(IMenuItem item) => NavigationItemSelected?.Invoke(this, new NavigationItemSelectedEventArgs(true, item));

		public class NavigationItemSelectedEventArgs : EventArgs
		{
			public NavigationItemSelectedEventArgs(bool handled, IMenuItem menuItem) { Handled = handled; MenuItem = menuItem; }
			public bool Handled { get; set; }
			public IMenuItem MenuItem { get; }
		}
	}
}
