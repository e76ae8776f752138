/*
 * Registers one AutoCAD document retriever with the tracker's service registry when the plugin
 * class is constructed.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking;
using Finkit.ManicTime.Shared.Plugins;

namespace Plugins.AutoCAD {
    [Plugin]
    public class PluginRegistrator {

        public PluginRegistrator(IServiceRegistry serviceRegistry)
        {
            // A single instance is registered, so its title cache is shared by every lookup.
            serviceRegistry.RegisterInstance<IDocumentRetreiver>(new AutoCADRetriever());
        }
    }
}
