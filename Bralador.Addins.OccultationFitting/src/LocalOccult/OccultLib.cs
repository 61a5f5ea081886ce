using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Bralador.Addins.OccultationFitting.LocalOccult
{
	// The predictions are Occult's own library, loaded and driven by reflection.
	//
	// Everything here resolves Occult's types, methods and fields by name at run time instead of referencing
	// the library, so a rename in one of its releases fails gracefully here rather than stopping Bralador
	// from starting.
	internal sealed class OccultLib
	{
		private const System.Reflection.BindingFlags ANY_STATIC = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
		private const System.Reflection.BindingFlags ANY_INSTANCE = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;

		// An assembly, once loaded, stays loaded for the whole of the process - so this is too.
		private static OccultLib s_Loaded;
		private static readonly object s_LoadLock = new object();

		public string OccultPath { get; private set; }
		public Assembly Assembly { get; private set; }

		private OccultLib(string occultPath, Assembly assembly)
		{
			OccultPath = occultPath;
			Assembly = assembly;
		}

		/// <summary>Loads the library - once per process, from wherever the copy of Occult is.</summary>
		public static OccultLib Load(string occultPath)
		{
			lock (s_LoadLock)
			{
				if (s_Loaded != null)
				{
					// Trailing backslashes and letter case are ignored, so "C:\Occult\" and
					// "c:\occult" count as the same folder. A different folder is refused, because
					// the loaded assembly can't be replaced.
					if (!string.Equals(Path.GetFullPath(s_Loaded.OccultPath).TrimEnd('\\'),
						Path.GetFullPath(occultPath).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
						throw new InvalidOperationException(string.Format(
							"Occult was loaded from '{0}' already - restart Bralador to use '{1}'.", s_Loaded.OccultPath, occultPath));
					return s_Loaded;
				}

				string main = Path.Combine(occultPath, "OccultUtilities.dll");
				if (!File.Exists(main))
					throw new FileNotFoundException(string.Format("There is no {0} in '{1}'.", "OccultUtilities.dll", occultPath), main);

				// The modules the library leans on sit next to it and are resolved from there.
				AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
				{
					try
					{
						// Only the first successful Load gets this far, so the handler serves one
						// Occult folder. A failure to resolve returns null instead of throwing.
						string name = new AssemblyName(e.Name).Name;
						// Resource satellite assemblies aren't looked for beside Occult; returning
						// null leaves them to the runtime.
						if (name.EndsWith(".resources", StringComparison.OrdinalIgnoreCase)) return null;
						string file = Path.Combine(occultPath, name + ".dll");
						return File.Exists(file) ? Assembly.UnsafeLoadFrom(file) : null;
					}
					catch (Exception) { return null; }
				};

				var utilities = Assembly.UnsafeLoadFrom(main);

				// s_Loaded is set only after the main assembly has loaded.
				s_Loaded = new OccultLib(occultPath, utilities);
				return s_Loaded;
			}
		}

		public string Version { get { return Assembly.GetName().Version.ToString(); } }

		public Type Type(string fullName)
		{
			var type = Assembly.GetType(fullName, false);
			if (type == null) throw new MissingMemberException(string.Format("Occult has no type '{0}'.", fullName));
			return type;
		}

		public MethodInfo StaticMethod(Type type, string name, params Type[] signature)
		{
			// The parameter types must match exactly, and private members count too.
			var method = type.GetMethod(name, ANY_STATIC, null, signature, null);
			if (method == null) throw new MissingMethodException(string.Format("Occult has no {0}.{1}({2}).", type.Name, name, string.Join(", ", signature.Select(t => t.Name))));
			return method;
		}

		public MethodInfo InstanceMethod(Type type, string name, params Type[] signature)
		{
			var method = type.GetMethod(name, ANY_INSTANCE, null, signature, null);
			if (method == null) throw new MissingMethodException(string.Format("Occult has no {0}.{1}({2}).", type.Name, name, string.Join(", ", signature.Select(t => t.Name))));
			return method;
		}

		public FieldInfo StaticField(Type type, string name)
		{
			var field = type.GetField(name, ANY_STATIC);
			if (field == null) throw new MissingFieldException(string.Format("Occult has no {0}.{1}.", type.Name, name));
			return field;
		}

		public object GetStatic(Type type, string name)
		{
			var field = type.GetField(name, ANY_STATIC);
			// A field of that name is used first, then a property.
			if (field != null) return field.GetValue(null);
			// Otherwise a static property of that name.
			var property = type.GetProperty(name, ANY_STATIC);
			if (property != null) return property.GetValue(null, null);
			throw new MissingFieldException(string.Format("Occult has no {0}.{1}.", type.Name, name));
		}

		public void SetStatic(Type type, string name, object value)
		{
			var field = type.GetField(name, ANY_STATIC);
			if (field != null) { field.SetValue(null, ConvertTo(value, field.FieldType)); return; }
			var property = type.GetProperty(name, ANY_STATIC);
			// A read-only property isn't set; it falls through to the exception.
			if (property != null && property.CanWrite) { property.SetValue(null, ConvertTo(value, property.PropertyType), null); return; }
			throw new MissingFieldException(string.Format("Occult has no {0}.{1} to set.", type.Name, name));
		}

		private static object ConvertTo(object value, Type type)
		{
			// A value of another type is converted, e.g. the int 1 for a double field. Null is
			// passed on as it is.
			if (value != null && !type.IsInstanceOfType(value)) return Convert.ChangeType(value, type);
			return value;
		}

		/// <summary>Invokes a method, surfacing the exception it threw rather than a wrapping one.</summary>
		public object Invoke(MethodInfo method, object target, params object[] args)
		{
			try { return method.Invoke(target, args); }
			catch (TargetInvocationException tie)
			{
				// The inner exception is rethrown with its original stack trace, so callers such
				// as Describe see its real type.
				if (tie.InnerException != null) ExceptionDispatchInfo.Capture(tie.InnerException).Throw();
				// With no inner exception, the wrapper itself is rethrown.
				throw;
			}
		}

		public object InvokeStatic(MethodInfo method, params object[] args) { return Invoke(method, null, args); }
	}
}
