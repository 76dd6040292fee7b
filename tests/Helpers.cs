using System;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GanttTests
{
	/// <summary>
	/// Reaches the forms' private parts the way the designer joins them.
	/// </summary>
	static class Ui
	{
		const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

		public static object Get(object o, string name)
		{
			return o.GetType().GetField(name, All).GetValue(o);
		}
		public static object CallOn(Type t, object o, string name, params object[] args)
		{
			foreach (MethodInfo m in t.GetMethods(All))
			{
				if (m.Name == name && m.GetParameters().Length == args.Length)
					return m.Invoke(o, args);
			}
			throw new MissingMethodException(t.Name, name);
		}
		public static object Call(object o, string name, params object[] args)
		{
			return CallOn(o.GetType(), o, name, args);
		}
		/// <summary>
		/// Runs aDo on the first open form of type T once a modal loop shows it.
		/// </summary>
		public static Timer WhenShown<T>(Action<T> aDo) where T : Form
		{
			return WhenShown<T>(null, aDo);
		}
		/// <summary>
		/// The same for a form whose type has the given name (such as Mono's MessageBoxForm).
		/// </summary>
		public static Timer WhenShown<T>(string typeName, Action<T> aDo) where T : Form
		{
			Timer t = new Timer();
			t.Interval = 100;
			t.Tick += delegate
			{
				foreach (Form f in Application.OpenForms)
				{
					if (f is T && (typeName == null || f.GetType().Name == typeName))
					{
						t.Stop();
						aDo((T)f);
						return;
					}
				}
			};
			t.Start();
			return t;
		}
	}
}
