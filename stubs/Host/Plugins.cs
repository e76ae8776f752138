// Stand-in for the host's plug-in loading: the [Plugin] attribute, the service registry, object
// builder and service locator, and the context each plug-in is built with. Not the host itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Ioc;
using Finkit.ManicTime.Shared.ObjectBuilding;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace Finkit.ManicTime.Shared.Plugins
{
	[AttributeUsage(AttributeTargets.Class)]
	public class PluginAttribute : Attribute
	{
	}

	public interface IServiceRegistry
	{
		void RegisterInstance<T>(T instance);

		/// <summary>Registers T to be built through its constructor on first use.</summary>
		void RegisterInstance<T>();
	}

	/// <summary>
	/// Keeps registrations side by side, so several instances of one service type stay; builds
	/// registered and concrete classes through their constructors.
	/// </summary>
	public class ServiceRegistry : IServiceRegistry, IServiceLocator, IObjectBuilder
	{
		private readonly List<(Type Type, Lazy<object> Instance)> _registrations = new List<(Type, Lazy<object>)>();
		private readonly List<string> _log;

		public ServiceRegistry(List<string> log)
		{
			_log = log;
		}

		public void RegisterInstance<T>(T instance)
		{
			Add(typeof(T), new Lazy<object>(instance), instance.GetType());
		}

		public void RegisterInstance<T>()
		{
			Add(typeof(T), new Lazy<object>(() => Build(typeof(T))), typeof(T));
		}

		private void Add(Type type, Lazy<object> instance, Type implementation)
		{
			lock (_registrations)
			{
				_registrations.Add((type, instance));
			}
			_log.Add($"service {type.Name}: {implementation.Name}");
		}

		public T GetInstance<T>()
		{
			return (T)Resolve(typeof(T));
		}

		public IEnumerable<T> GetAllInstances<T>()
		{
			lock (_registrations)
			{
				return _registrations.Where(r => r.Type == typeof(T)).Select(r => (T)r.Instance.Value).ToArray();
			}
		}

		public T Build<T>()
		{
			return (T)Build(typeof(T));
		}

		public object Resolve(Type type)
		{
			Lazy<object> registered;
			lock (_registrations)
			{
				registered = _registrations.FirstOrDefault(r => r.Type == type).Instance;
			}
			if (registered != null)
			{
				return registered.Value;
			}
			if (type.IsClass && !type.IsAbstract)
			{
				return Build(type);
			}
			throw new InvalidOperationException($"No service registered for {type.FullName}.");
		}

		/// <summary>Builds through the widest public constructor; given values fill parameters of their type first.</summary>
		public object Build(Type type, params object[] given)
		{
			var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
			var arguments = constructor.GetParameters()
				.Select(p => given.FirstOrDefault(p.ParameterType.IsInstanceOfType) ?? Resolve(p.ParameterType))
				.ToArray();
			return constructor.Invoke(arguments);
		}
	}

	/// <summary>
	/// Does the host's part at start: holds the host services and builds each [Plugin] class with
	/// a PluginContext whose content folder lies under one data folder.
	/// </summary>
	public class PluginHost
	{
		public List<string> Registrations { get; } = new List<string>();
		public ServiceRegistry Services { get; }
		public TimelineRegistry Timelines { get; }
		public GlobalAppSettings Settings { get; }
		public string DataDir { get; }

		public PluginHost(string dataDir)
		{
			DataDir = dataDir;
			Services = new ServiceRegistry(Registrations);
			Settings = new GlobalAppSettings(dataDir);
			Services.RegisterInstance(Settings);
			Services.RegisterInstance<IServiceRegistry>(Services);
			Services.RegisterInstance<IServiceLocator>(Services);
			Services.RegisterInstance<IObjectBuilder>(Services);
			Timelines = new TimelineRegistry(Registrations);
			Services.RegisterInstance<ITimelineTypeRegistry>(Timelines);
			Services.RegisterInstance<ISourceTypeRegistry>(Timelines);
			Services.RegisterInstance<ITimelineEntityFactory>(Timelines);
			Services.RegisterInstance<ITranslator>(new Translator());
			Services.RegisterInstance<IPE>(new PlainPE());
			Registrations.Clear();
		}

		public static IEnumerable<Type> FindPlugins(Assembly assembly)
		{
			return FindTypes(assembly).Where(t => t.GetCustomAttribute<PluginAttribute>() != null);
		}

		public static Type[] FindTypes(Assembly assembly)
		{
			try
			{
				return assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException e)
			{
				// Views need WPF, which is not loaded here; the other types are still there.
				return e.Types.Where(t => t != null).ToArray();
			}
		}

		public object Load(Type pluginType)
		{
			var name = pluginType.Assembly.GetName().Name;
			var context = new PluginContext
			{
				Spec = name,
				AssemblyDir = Path.GetDirectoryName(pluginType.Assembly.Location),
				ContentDir = Path.Combine(DataDir, name)
			};
			Directory.CreateDirectory(context.ContentDir);
			// The plug-in's shipped content goes into its content folder, where none is there yet.
			var shipped = Path.Combine(context.AssemblyDir, "Content", name);
			foreach (var file in Directory.Exists(shipped) ? Directory.GetFiles(shipped) : new string[0])
			{
				var target = Path.Combine(context.ContentDir, Path.GetFileName(file));
				if (!File.Exists(target))
				{
					File.Copy(file, target);
				}
			}
			return Services.Build(pluginType, context);
		}
	}
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
	public class PluginContext
	{
		public string Spec { get; set; }
		public string AssemblyDir { get; set; }
		public string ContentDir { get; set; }
	}
}

namespace Finkit.ManicTime.Shared.Ioc
{
	public interface IServiceLocator
	{
		T GetInstance<T>();
	}
}

namespace Finkit.ManicTime.Shared.ObjectBuilding
{
	public interface IObjectBuilder
	{
		T Build<T>();
	}
}
