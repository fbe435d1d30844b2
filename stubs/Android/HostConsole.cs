// Stand-in for the touch screen and the device's sensors: the console commands (see DESIGN.md "The start") run
// on the UI thread, and `screen` prints what the screen shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Support.Design.Widget;
using Android.Support.V7.Preferences;
using Android.Views;
using Android.Widget;

namespace Host
{
	public static partial class Device
	{
		// Runs one command line and waits until the UI thread is idle; returns what was printed meanwhile.
		public static string Execute(string command)
		{
			lock (output)
				output.Clear();
			string[] w = command.Trim().Split(new[] { ' ' }, 2);
			if (w[0] == "wait")
			{
				if (int.TryParse(w.Length > 1 ? w[1] : "", out int ms))
					Thread.Sleep(ms);
				else
					Print("error: wait MS");
			}
			else if (w[0] != "quit")
				Post(() => Run(command.Trim()));
			WaitIdle();
			lock (output)
				return output.ToString();
		}

		static void Run(string line)
		{
			string[] w = line.Split(new[] { ' ' }, 3);
			string cmd = w[0], arg = w.Length > 1 ? w[1] : "", rest = w.Length > 2 ? w[2] : "";
			int n = int.TryParse(rest, out int i) ? i : int.TryParse(arg, out i) ? i : -1;
			switch (cmd)
			{
				case "":
					break;
				case "screen":
					Screen();
					break;
				case "tap":
					if (Find(arg) == null && Preferences() is PreferenceFragmentCompat f && ShownPreference(f, arg) is Preference p)
						f.Tap(p);
					else if (Find(arg) == null && RowView(arg) is View rv)
						rv.PerformClick();
					else
						Target<View>(arg)?.PerformClick();
					break;
				case "text":
					if (Target<EditText>(arg) is EditText e)
						e.Text = rest.Replace("\\n", "\n");
					break;
				case "enter":
					if (Target<View>(arg) is View v)
					{
						v.Key(KeyEventActions.Down, Keycode.Enter);
						v.Key(KeyEventActions.Up, Keycode.Enter);
					}
					break;
				case "item":
				case "hold":
					if (Target<ListView>(arg) is ListView l)
						if (n < 0 || l.Adapter == null || n >= l.Adapter.Count)
							Print("error: no row " + rest);
						else if (cmd == "item")
							l.ClickItem(n);
						else
							l.HoldItem(n);
					break;
				case "menu":
					Menu(arg);
					break;
				case "choose":
					if (dialogs.LastOrDefault() is AlertDialog d && d.items != null && n >= 0 && n < d.items.Length)
						d.Choose(n);
					else if (popupWindow?.ContentView is ListView pl && n >= 0 && n < (pl.Adapter?.Count ?? 0))
						pl.ClickItem(n);
					else
						Print("error: nothing to choose " + arg);
					break;
				case "button":
					if (arg != "yes" && arg != "no")
						Print("error: button yes|no");
					else if (!Answer(arg == "yes"))
						if (dialogs.LastOrDefault() is AlertDialog b && b.buttons.ContainsKey(arg == "yes" ? -1 : -2))
							b.Click(arg == "yes" ? -1 : -2);
						else
							Print("error: no button " + arg);
					break;
				case "pref":
					if (Preferences() is PreferenceFragmentCompat pf && ShownPreference(pf, arg) is Preference pp)
						pf.Set(pp, rest);
					else
						Print("error: no preference " + arg);
					break;
				case "back":
					Back();
					break;
				case "scan":
					Scan(line.Substring(4).Trim());
					break;
				case "frame":
					if (Exists(arg))
						Frame = File.ReadAllBytes(arg);
					break;
				case "gps":
					if (double.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out double lat) && double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out double lon))
					{
						Latitude = lat;
						Longitude = lon;
					}
					else
						Print("error: gps LAT LON");
					break;
				case "nfc":
					Nfc(arg);
					break;
				case "pick":
					if (Exists(arg))
						PickedFile = Path.GetFullPath(arg);
					break;
				default:
					Print("error: unknown command " + cmd);
					break;
			}
		}

		static bool Exists(string file)
		{
			if (File.Exists(file))
				return true;
			Print("error: no file " + file);
			return false;
		}

		// A view that a finger can reach: there, of that kind, shown and enabled.
		static T Target<T>(string idName) where T : View
		{
			var v = Find(idName);
			if (v == null)
				Print("error: no view " + idName);
			else if (!(v is T))
				Print($"error: {idName} is a {v.GetType().Name}");
			else if (!Shown(v))
				Print($"error: {idName} is hidden");
			else if (!v.Enabled)
				Print($"error: {idName} is disabled");
			else
				return (T)v;
			return null;
		}

		// A shown view with that id in a row of a shown list (the row as the adapter makes it for the screen).
		static View RowView(string idName)
		{
			int id = ResTable.Id("id", idName);
			return Tree(Current?.content, true).OfType<ListView>().Where(l => l.Adapter != null)
				.SelectMany(l => Enumerable.Range(0, l.Adapter.Count).Select(r => l.Adapter.GetView(r, null, l)))
				.Select(v => v.FindViewById(id)).FirstOrDefault(v => v != null && Shown(v));
		}

		static bool Shown(View v)
		{
			for (; v != null; v = v.parent)
				if (v.Visibility != ViewStates.Visible)
					return false;
			return true;
		}

		// All views of a tree, depth first (only the shown ones if shownOnly).
		static IEnumerable<View> Tree(View v, bool shownOnly)
		{
			if (v == null || shownOnly && v.Visibility != ViewStates.Visible)
				yield break;
			yield return v;
			if (v is ViewGroup g)
				foreach (var c in g.children.ToList())
					foreach (var d in Tree(c, shownOnly))
						yield return d;
		}

		static Preference ShownPreference(PreferenceFragmentCompat f, string key) => PreferenceList.Shown(f.PreferenceScreen).FirstOrDefault(p => p.Key == key);

		static PreferenceFragmentCompat Preferences() => Tree(Current?.content, true).OfType<PreferenceList>().FirstOrDefault()?.fragment;

		static void Menu(string idName)
		{
			int id = ResTable.Id("id", idName);
			var nav = Tree(Current?.content, false).OfType<NavigationView>().FirstOrDefault();
			var item = (popupMenu?.menu ?? nav?.menu)?.FindItem(id);
			if (item == null || !item.IsVisible)
				Print("error: no menu item " + idName);
			else if (popupMenu != null)
			{
				var m = popupMenu;
				m.Dismiss();
				m.Click(item);
			}
			else
				nav.Select(item);
		}

		// Back closes the permission dialog (deny), a dialog (if cancelable), a popup, else goes to the activity.
		static void Back()
		{
			if (Answer(false))
				return;
			if (dialogs.LastOrDefault() is Dialog d)
			{
				if (d.cancelable)
					d.Cancel();
			}
			else if (popupMenu != null)
				popupMenu = null;
			else if (popupWindow != null)
				popupWindow = null;
			else if (Current is Activity a)
				a.OnBackPressed();
			else
				Print("error: no activity");
		}

		// `scan TEXT [JPEG]`: the barcode (and the camera frame) that the running scanner reads.
		static void Scan(string args)
		{
			int cut = args.LastIndexOf(' ');
			if (cut > 0 && File.Exists(args.Substring(cut + 1)))
			{
				Frame = File.ReadAllBytes(args.Substring(cut + 1));
				args = args.Substring(0, cut);
			}
			if (Scanner == null)
				Print("scan: no scanner running");
			else
				Scanner(args, Frame);
		}

		// `nfc HEX`: a tag with that id, delivered as Android's foreground dispatch does to the activity that enabled it.
		static void Nfc(string hex)
		{
			if (hex.Length == 0 || hex.Length % 2 != 0 || !hex.All(Uri.IsHexDigit))
				Print("error: nfc HEX");
			else if (Android.Nfc.NfcAdapter.Dispatch == null)
				Print("nfc: no app took the tag");
			else
				Android.Nfc.NfcAdapter.Dispatch.NewIntent(new Intent("android.nfc.action.TAG_DISCOVERED")
					.PutExtra("android.nfc.extra.ID", Enumerable.Range(0, hex.Length / 2).Select(k => Convert.ToByte(hex.Substring(2 * k, 2), 16)).ToArray()));
		}

		internal static string Flat(string text) => (text ?? "").Replace("\r", "").Replace("\n", "\\n");

		// The shown texts of a view tree (a shown image counts as "image"): a list row, a dialog's own view.
		internal static IEnumerable<string> Texts(View v) => Tree(v, true).Select(x => x is TextView t ? Flat(t.Text) : x is ImageView i && i.bitmap != null ? "image" : "").Where(s => s != "");

		// The activity's shown views that have ids (list rows, menu items and preferences under them), then what is open on top.
		static void Screen()
		{
			Print("screen: " + (Current?.GetType().Name ?? "none"));
			Describe(Current?.content);
			foreach (var d in dialogs.ToList())
			{
				Print(d.Describe());
				Describe(d.view);
			}
			if (popupMenu != null)
				foreach (var item in popupMenu.menu.items.Where(m => m.IsVisible))
					Print($"menu: {ResTable.Name("id", item.ItemId)} \"{item.Title}\"");
			if (popupWindow != null)
			{
				Print("popup:");
				Describe(popupWindow.ContentView);
			}
			lock (asks)
				if (asks.Count > 0)
					Ask();
		}

		static void Describe(View root)
		{
			foreach (var v in Tree(root, true))
			{
				string name = ResTable.Name("id", v.Id);
				if (name != null || v is ListView)
					Print((name ?? "-") + " " + v.GetType().Name + (v is TextView t ? $" \"{Flat(t.Text)}\"" : "") + (v.Enabled ? "" : " disabled")
						+ (v is ImageView i && i.bitmap != null ? " image" : "") + (v.background?.Name is string bg ? " background " + bg : ""));
				if (v is ListView l && l.Adapter != null)
					for (int r = 0; r < l.Adapter.Count; r++)
						Print($"  {r}: " + string.Join(" | ", Texts(l.Adapter.GetView(r, null, l))));
				if (v is NavigationView n)
					foreach (var item in n.menu.items.Where(m => m.IsVisible))
						Print($"  {ResTable.Name("id", item.ItemId)} \"{item.Title}\"" + (item.IsChecked ? " checked" : ""));
				if (v is PreferenceList p)
					foreach (var s in p.Lines())
						Print(s);
			}
		}
	}
}
