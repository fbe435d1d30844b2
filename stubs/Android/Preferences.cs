// Stand-in for SharedPreferences (an Android-like <map> file in the device's data folder) and
// Android.Support.V7.Preferences: preference screens built from src/Resources/xml/*.xml, persisting their values.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Support.V7.Preferences;
using Android.Views;
using Host;

namespace Android.Content
{
	public interface ISharedPreferences : IJavaObject
	{
		IDictionary<string, object> All { get; }
		bool Contains(string key);
		string GetString(string key, string defValue);
		bool GetBoolean(string key, bool defValue);
		int GetInt(string key, int defValue);
		long GetLong(string key, long defValue);
		ISharedPreferencesEditor Edit();
		void RegisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener);
		void UnregisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener);
	}

	public interface ISharedPreferencesEditor : IJavaObject
	{
		ISharedPreferencesEditor PutString(string key, string value);
		ISharedPreferencesEditor PutBoolean(string key, bool value);
		ISharedPreferencesEditor PutInt(string key, int value);
		ISharedPreferencesEditor PutLong(string key, long value);
		ISharedPreferencesEditor Remove(string key);
		void Apply();
		bool Commit();
	}

	public interface ISharedPreferencesOnSharedPreferenceChangeListener : IJavaObject
	{
		void OnSharedPreferenceChanged(ISharedPreferences sharedPreferences, string key);
	}
}

namespace Host
{
	// The default shared preferences of the device; listeners hear of changed keys on the UI thread.
	class Prefs : Java.Lang.Object, ISharedPreferences
	{
		static Prefs current;
		readonly string file = Path.Combine(Device.Data, "preferences.xml");
		readonly Dictionary<string, object> map = new Dictionary<string, object>();
		readonly List<ISharedPreferencesOnSharedPreferenceChangeListener> listeners = new List<ISharedPreferencesOnSharedPreferenceChangeListener>();

		internal static Prefs Default
		{
			get { lock (typeof(Prefs)) return current ?? (current = new Prefs()); }
			set { lock (typeof(Prefs)) current = value; }
		}

		Prefs()
		{
			if (File.Exists(file))
				foreach (var e in XDocument.Load(file).Root.Elements())
				{
					string v = (string)e.Attribute("value");
					string type = e.Name.LocalName;
					map[(string)e.Attribute("name")] = type == "boolean" ? bool.Parse(v) : type == "int" ? int.Parse(v) : type == "long" ? long.Parse(v) : (object)e.Value;
				}
		}

		internal object Get(string key) { lock (map) return map.TryGetValue(key, out var v) ? v : null; }
		T Get<T>(string key, T defValue) => Get(key) is object v ? (T)v : defValue;
		public IDictionary<string, object> All { get { lock (map) return new Dictionary<string, object>(map); } }
		public bool Contains(string key) => Get(key) != null;
		public string GetString(string key, string defValue) => Get(key, defValue);
		public bool GetBoolean(string key, bool defValue) => Get(key, defValue);
		public int GetInt(string key, int defValue) => Get(key, defValue);
		public long GetLong(string key, long defValue) => Get(key, defValue);
		public ISharedPreferencesEditor Edit() => new Editor(this);
		public void RegisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener) { lock (listeners) if (!listeners.Contains(listener)) listeners.Add(listener); }
		public void UnregisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener) { lock (listeners) listeners.Remove(listener); }

		// A null value removes the key.
		internal void Apply(Dictionary<string, object> changes)
		{
			var changed = new List<string>();
			lock (map)
			{
				foreach (var c in changes)
					if (!Equals(Get(c.Key), c.Value))
					{
						changed.Add(c.Key);
						if (c.Value == null)
							map.Remove(c.Key);
						else
							map[c.Key] = c.Value;
					}
				if (changed.Count == 0)
					return;
				new XDocument(new XElement("map", map.Select(p => p.Value is string s ? new XElement("string", new XAttribute("name", p.Key), s)
					: new XElement(p.Value is bool ? "boolean" : p.Value is int ? "int" : "long", new XAttribute("name", p.Key), new XAttribute("value", p.Value))))).Save(file);
			}
			ISharedPreferencesOnSharedPreferenceChangeListener[] told;
			lock (listeners)
				told = listeners.ToArray();
			if (told.Length > 0)
				Device.Post(() =>
				{
					foreach (var key in changed)
						foreach (var l in told)
							l.OnSharedPreferenceChanged(this, key);
				});
		}

		class Editor : Java.Lang.Object, ISharedPreferencesEditor
		{
			readonly Prefs prefs;
			readonly Dictionary<string, object> changes = new Dictionary<string, object>();
			internal Editor(Prefs prefs) { this.prefs = prefs; }
			ISharedPreferencesEditor Put(string key, object value)
			{
				changes[key] = value;
				return this;
			}
			public ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);
			public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
			public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, value);
			public ISharedPreferencesEditor PutLong(string key, long value) => Put(key, value);
			public ISharedPreferencesEditor Remove(string key) => Put(key, null);
			public void Apply() => prefs.Apply(changes);
			public bool Commit()
			{
				prefs.Apply(changes);
				return true;
			}
		}
	}

	// The view of a preference fragment: the screen printout lists its visible preferences.
	class PreferenceList : View
	{
		internal readonly PreferenceFragmentCompat fragment;
		internal PreferenceList(Context context, PreferenceFragmentCompat fragment) : base(context) { this.fragment = fragment; }
		internal IEnumerable<string> Lines() => Shown(fragment.PreferenceScreen).Select(p =>
			$"{p.Key ?? "-"} {p.GetType().Name} \"{Device.Flat(p.Title)}\" \"{Device.Flat(p.Summary)}\"" + (p.Current != null ? " = " + p.Current : "") + (p.Enabled ? "" : " disabled"));

		// The visible preferences of the open screen, those of its categories with them (not those inside a nested screen).
		internal static IEnumerable<Preference> Shown(PreferenceGroup group) =>
			group.items.Where(p => p.Visible).SelectMany(p => p is PreferenceCategory c ? new[] { p }.Concat(Shown(c)) : new[] { p });
	}
}

namespace Android.Support.V7.Preferences
{
	public class PreferenceManager : Java.Lang.Object
	{
		public static ISharedPreferences GetDefaultSharedPreferences(Context context) => Prefs.Default;

		// Writes the android:defaultValue of every preference whose key has no value yet.
		public static void SetDefaultValues(Context context, int resId, bool readAgain) =>
			Prefs.Default.Apply(ResTable.Xml("xml", resId).Root.DescendantsAndSelf().Where(e => ResTable.A(e, "key") != null && ResTable.A(e, "defaultValue") != null && !Prefs.Default.Contains(ResTable.A(e, "key")))
				.GroupBy(e => ResTable.A(e, "key")).ToDictionary(g => g.Key, g => Preference.Parse(g.First(), ResTable.A(g.First(), "defaultValue"))));
	}

	public class Preference : Java.Lang.Object
	{
		object defaultValue;
		public string Key { get; set; }
		public string Title { get; set; }
		public string Summary { get; set; }
		public bool Visible { get; set; } = true;
		public bool Enabled { get; set; } = true;
		public event EventHandler<PreferenceChangeEventArgs> PreferenceChange;
		public event EventHandler<PreferenceClickEventArgs> PreferenceClick;

		internal virtual object Current => null;
		internal virtual void SetValue(object value) { }
		internal bool Change(object value)
		{
			var e = new PreferenceChangeEventArgs(true, this, value);
			PreferenceChange?.Invoke(this, e);
			return e.Handled;
		}
		internal void Click() => PreferenceClick?.Invoke(this, new PreferenceClickEventArgs(true, this));
		internal void Persist(object value)
		{
			if (Key != null)
				Prefs.Default.Apply(new Dictionary<string, object> { [Key] = value });
		}

		// A switch's value is a boolean, any other a string.
		static bool Switch(XElement e) => e.Name.LocalName.Contains("Switch") || e.Name.LocalName.Contains("CheckBox");
		internal static object Parse(XElement e, string value) => Switch(e) ? (object)(value == "true") : ResTable.Text(value);

		// From the XML: the stored value, else the default (stored then, as Android does).
		internal static Preference Build(XElement e)
		{
			string tag = e.Name.LocalName.Substring(e.Name.LocalName.LastIndexOf('.') + 1);
			var p = tag == "PreferenceScreen" ? new PreferenceScreen() : tag == "PreferenceCategory" ? new PreferenceCategory() : tag == "EditTextPreference" ? new EditTextPreference()
				: tag == "ListPreference" ? new ListPreference { entries = ResTable.Array(ResTable.Ref(ResTable.A(e, "entries"))), values = ResTable.Array(ResTable.Ref(ResTable.A(e, "entryValues"))) }
				: Switch(e) ? new SwitchPreferenceCompat() : new Preference();
			p.Key = ResTable.A(e, "key");
			p.Title = ResTable.Text(ResTable.A(e, "title"));
			p.Summary = ResTable.Text(ResTable.A(e, "summary"));
			p.Visible = (string)e.Attribute(ResTable.AppNs + "isPreferenceVisible") != "false";
			p.Enabled = ResTable.A(e, "enabled") != "false";
			if (ResTable.A(e, "defaultValue") is string d)
				p.defaultValue = Parse(e, d);
			if (p is PreferenceGroup g)
				foreach (var c in e.Elements())
					g.items.Add(Build(c));
			if (((p.Key == null ? null : Prefs.Default.Get(p.Key)) ?? p.defaultValue) is object v)
				p.SetValue(v);
			return p;
		}

		public class PreferenceChangeEventArgs : EventArgs
		{
			public PreferenceChangeEventArgs(bool handled, Preference preference, object newValue) { Handled = handled; Preference = preference; NewValue = newValue; }
			public bool Handled { get; set; }
			public Preference Preference { get; }
			public object NewValue { get; }
		}

		public class PreferenceClickEventArgs : EventArgs
		{
			public PreferenceClickEventArgs(bool handled, Preference preference) { Handled = handled; Preference = preference; }
			public bool Handled { get; set; }
			public Preference Preference { get; }
		}
	}

	public class PreferenceGroup : Preference
	{
		internal readonly List<Preference> items = new List<Preference>();
		public int PreferenceCount => items.Count;
		public Preference GetPreference(int index) => items[index];
		public Preference FindPreference(string key) => items.Select(p => p.Key == key ? p : (p as PreferenceGroup)?.FindPreference(key)).FirstOrDefault(p => p != null);
	}

	public class PreferenceScreen : PreferenceGroup { }

	public class PreferenceCategory : PreferenceGroup { }

	public class TwoStatePreference : Preference
	{
		bool value, set;
		public bool Checked
		{
			get => value;
			set
			{
				if (this.value != value || !set)
					Persist(value);
				this.value = value;
				set = true;
			}
		}
		internal override object Current => value ? "true" : "false";
		internal override void SetValue(object v) => Checked = v is bool b ? b : v.ToString() == "true";
	}

	public class SwitchPreferenceCompat : TwoStatePreference { }

	public class EditTextPreference : Preference
	{
		string text;
		public string Text
		{
			get => text;
			set
			{
				text = value;
				Persist(value);
			}
		}
		internal override object Current => text;
		internal override void SetValue(object v) => Text = v.ToString();
	}

	public class ListPreference : Preference
	{
		internal string[] entries, values;
		string value;
		public string Value
		{
			get => value;
			set
			{
				this.value = value;
				Persist(value);
			}
		}
		public string Entry => Array.IndexOf(values, value) is int i && i >= 0 ? entries[i] : null;
		internal override object Current => value;
		internal override void SetValue(object v) => Value = v.ToString();
	}

	public abstract class PreferenceFragmentCompat : Fragment
	{
		public PreferenceScreen PreferenceScreen { get; private set; }
		public abstract void OnCreatePreferences(Bundle savedInstanceState, string rootKey);
		public virtual void OnNavigateToScreen(PreferenceScreen preferenceScreen) { }
		public Preference FindPreference(string key) => PreferenceScreen?.FindPreference(key);

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			OnCreatePreferences(savedInstanceState, null);
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => new PreferenceList(Activity, this);

		// rootKey: a nested PreferenceScreen that becomes the root.
		public void SetPreferencesFromResource(int preferencesResId, string key)
		{
			var root = (PreferenceScreen)Preference.Build(ResTable.Xml("xml", preferencesResId).Root);
			PreferenceScreen = key == null ? root : root.FindPreference(key) as PreferenceScreen ?? throw new ArgumentException("no preference screen " + key);
		}

		// A tap as androidx does it: a switch toggles through the change listener, a nested screen opens; then the click.
		internal void Tap(Preference p)
		{
			if (p is TwoStatePreference t && p.Change(!t.Checked))
				t.Checked = !t.Checked;
			if (p is PreferenceScreen s)
				OnNavigateToScreen(s);
			p.Click();
		}

		// `pref KEY VALUE`: a switch is tapped when the value differs; another preference takes it if the change listener accepts.
		internal void Set(Preference p, string value)
		{
			if (p is TwoStatePreference t)
			{
				if (t.Checked != (value == "true"))
					Tap(p);
			}
			else if (p.Change(value))
				p.SetValue(value);
		}
	}
}
