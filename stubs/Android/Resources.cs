// Stand-in for Android's resource system: ids from the app's generated Resource class (found through its
// ResourceDesignerAttribute), values and XML files from the Resources folder beside the app assembly, assets
// from its Assets folder; Android.Content.Res and Android's own resource ids.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;

namespace Host
{
	static class ResTable
	{
		internal static readonly XNamespace Ns = "http://schemas.android.com/apk/res/android", AppNs = "http://schemas.android.com/apk/res-auto";
		internal static readonly Android.Content.Res.Resources Resources = new Android.Content.Res.Resources();
		static Dictionary<string, Dictionary<string, int>> ids;
		static Dictionary<string, XElement> values;
		static string folder;

		internal static string A(XElement e, string name) => (string)e.Attribute(Ns + name);

		static void Load()
		{
			lock (Resources)
			{
				if (ids != null)
					return;
				var found = AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetReferencedAssemblies().Any(n => n.Name == "Android"))
					.Select(a => new { a, d = a.GetCustomAttribute<ResourceDesignerAttribute>() })
					.FirstOrDefault(x => x.d != null && x.d.IsApplication) ?? throw new InvalidOperationException("no app assembly with a Resource class loaded");
				folder = System.IO.Path.GetDirectoryName(new Uri(found.a.CodeBase).LocalPath);
				values = new Dictionary<string, XElement>();
				foreach (var file in Directory.GetFiles(PathOf("values"), "*.xml"))
					foreach (var e in XDocument.Load(file).Root.Elements())
						values[(e.Name.LocalName.EndsWith("array") ? "array" : e.Name.LocalName) + "/" + (string)e.Attribute("name")] = e;
				ids = found.a.GetType(found.d.FullName).GetNestedTypes().ToDictionary(t => t.Name.ToLowerInvariant(),
					t => t.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int)).ToDictionary(f => f.Name, f => (int)f.GetValue(null)));
			}
		}

		internal static string PathOf(params string[] parts) => System.IO.Path.Combine(new[] { folder, "Resources" }.Concat(parts).ToArray());
		internal static string Asset(string name) { Load(); return System.IO.Path.Combine(folder, "Assets", name); }

		// type: id, layout, string, color, drawable, array, menu, xml, style.
		internal static int Id(string type, string name)
		{
			Load();
			return ids.TryGetValue(type, out var t) && name != null && t.TryGetValue(name, out int id) ? id : 0;
		}

		internal static string Name(string type, int id)
		{
			Load();
			return ids.TryGetValue(type, out var t) ? t.FirstOrDefault(p => p.Value == id).Key : null;
		}

		// "@menu/x", "@+id/x" -> the id.
		internal static int Ref(string reference)
		{
			string[] p = reference.TrimStart('@', '+').Split('/');
			return Id(p[0], p[1]);
		}

		static string Need(string type, int id) => Name(type, id) ?? throw new Android.Content.Res.Resources.NotFoundException($"{type} 0x{id:x}");
		internal static XDocument Xml(string type, int id) => XDocument.Load(PathOf(type, Need(type, id) + ".xml"));
		static XElement Value(string type, int id) => values.TryGetValue(type + "/" + Need(type, id), out var e) ? e : throw new Android.Content.Res.Resources.NotFoundException(type + "/" + Name(type, id));

		internal static string String(int id) => Unescape(Value("string", id).Value);
		internal static string[] Array(int id) => Value("array", id).Elements("item").Select(e => Text(e.Value)).ToArray();
		internal static int Color(int id)
		{
			string c = Value("color", id).Value.Trim().TrimStart('#');
			return unchecked((int)Convert.ToUInt32(c.Length == 6 ? "FF" + c : c, 16));
		}

		// An attribute or item: "@string/x" is that string, anything else is literal.
		internal static string Text(string value) => value != null && value.StartsWith("@string/") ? String(Ref(value)) : value;

		// Android's string escapes: \n, \t, \' ...
		static string Unescape(string s) => Regex.Replace(s, @"\\(.)", m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value == "t" ? "\t" : m.Groups[1].Value);
	}
}

namespace Android
{
	public static class Resource
	{
		public static class Id { public const int Progress = 0x0102000d; }
		public static class Layout { public const int SimpleListItem1 = 0x01090003; }
	}
}

namespace Android.Content.Res
{
	public class Resources : Java.Lang.Object
	{
		public string GetString(int id) => Host.ResTable.String(id);
		public string[] GetStringArray(int id) => Host.ResTable.Array(id);
		public Color GetColor(int id) => new Color(Host.ResTable.Color(id));
		public Drawable GetDrawable(int id) => new Drawable { Name = Host.ResTable.Name("drawable", id) };
		public DisplayMetrics DisplayMetrics { get; } = new DisplayMetrics();
		public Configuration Configuration { get; } = new Configuration();

		public class NotFoundException : Exception
		{
			public NotFoundException(string name) : base(name) { }
		}
	}

	// A tablet lying on its side.
	public class Configuration : Java.Lang.Object
	{
		public Orientation Orientation => Orientation.Landscape;
	}

	public enum Orientation { Undefined, Portrait, Landscape }

	public class AssetManager : Java.Lang.Object
	{
		public AssetFileDescriptor OpenFd(string fileName)
		{
			string path = Host.ResTable.Asset(fileName);
			return new AssetFileDescriptor { FileDescriptor = new Java.IO.FileDescriptor { Path = path }, Length = new FileInfo(path).Length };
		}
	}

	public class AssetFileDescriptor : Java.Lang.Object
	{
		public Java.IO.FileDescriptor FileDescriptor { get; internal set; }
		public long StartOffset => 0;
		public long Length { get; internal set; }
		public void Close() { }
	}
}
