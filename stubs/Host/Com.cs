// Stand-in for the host's COM helpers. There is no COM here: GetActiveObject finds a class marked
// [ProgId] in the loaded assemblies, and the wrapper reads members by reflection.
using System;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Shared.Plugins;

namespace Finkit.ManicTime.Common.Win32.COM
{
	public static class MarshalEx
	{
		private const int MK_E_UNAVAILABLE = unchecked((int)0x800401E3);

		/// <summary>The running application registered under progId.</summary>
		public static object GetActiveObject(string progId)
		{
			var type = AppDomain.CurrentDomain.GetAssemblies()
				.Where(a => !a.IsDynamic)
				.SelectMany(PluginHost.FindTypes)
				.FirstOrDefault(t => t.GetCustomAttribute<ProgIdAttribute>()?.Value == progId);
			if (type == null)
			{
				throw new COMException("Operation unavailable (Exception from HRESULT: 0x800401E3 (MK_E_UNAVAILABLE))", MK_E_UNAVAILABLE);
			}
			try
			{
				// Each call constructs a new instance, unlike a COM lookup in the running object
				// table, which returns the instance already running.
				return Activator.CreateInstance(type);
			}
			catch (TargetInvocationException e)
			{
				ExceptionDispatchInfo.Capture(e.InnerException).Throw();
				throw;
			}
		}
	}

	public class ReflectionDynamicWrapper : DynamicObject
	{
		private readonly object _instance;

		public ReflectionDynamicWrapper(object instance)
		{
			_instance = instance;
		}

		public dynamic Windows => Get(nameof(Windows));

		public dynamic ActiveWindow => Get(nameof(ActiveWindow));

		public override bool TryGetMember(GetMemberBinder binder, out object result)
		{
			result = Get(binder.Name);
			return true;
		}

		private object Get(string name)
		{
			return _instance.GetType().InvokeMember(name, BindingFlags.GetProperty | BindingFlags.Public | BindingFlags.Instance, null, _instance, null);
		}
	}

	public static class ReflectionDynamicWrapperExtension
	{
		public static ReflectionDynamicWrapper ToReflectionDynamicWrapper(this object instance)
		{
			return new ReflectionDynamicWrapper(instance);
		}

		public static dynamic AsDynamic(this object instance)
		{
			return new ReflectionDynamicWrapper(instance);
		}
	}
}
