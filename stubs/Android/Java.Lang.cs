// Stand-in for Java.Lang and Android.Runtime (Mono.Android): the base object every Android class derives from,
// Java strings, arrays wrapped as objects and the bit of reflection the app does (Class.GetField).
using System;
using System.Linq;
using System.Reflection;

namespace Java.Lang
{
	public class Object : IDisposable, Android.Runtime.IJavaObject
	{
		public void Dispose() { }
		public Class Class => new Class(GetType());
		public static Object FromArray<T>(T[] items) => new JavaArray { Items = items };
		public T[] ToArray<T>() => ((JavaArray)this).Items.Cast<T>().ToArray();
		class JavaArray : Object { internal Array Items; }
	}

	public interface ICharSequence : Android.Runtime.IJavaObject { }

	public class String : Object, ICharSequence
	{
		readonly string value;
		public String(string value) { this.value = value; }
		public override string ToString() => value;
	}

	public class Class : Object
	{
		readonly Type type;
		internal Class(Type type) { this.type = type; }
		public Reflect.Field GetField(string name) =>
			new Reflect.Field(type.GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy)
				?? throw new MissingFieldException(type.Name, name));
	}
}

namespace Java.Lang.Reflect
{
	public class Field : Object
	{
		readonly FieldInfo field;
		internal Field(FieldInfo field) { this.field = field; }
		public int GetInt(Object obj) => Convert.ToInt32(field.GetValue(obj));
	}
}

namespace Android.Runtime
{
	public interface IJavaObject : IDisposable { }

	public static class Extensions
	{
		public static T JavaCast<T>(this IJavaObject instance) where T : class, IJavaObject => (T)instance;
	}

	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
	public class GeneratedEnumAttribute : Attribute { }

	// Marks the app assembly's generated Resource class (ids of src/Resources).
	[AttributeUsage(AttributeTargets.Assembly)]
	public class ResourceDesignerAttribute : Attribute
	{
		public ResourceDesignerAttribute(string fullName) { FullName = fullName; }
		public string FullName { get; }
		public bool IsApplication { get; set; }
	}
}
