/*
 * Registers Google Calendar as a timeline source with the host when the plugin is constructed. A
 * single GoogleCalendarService rooted at the plugin's content directory is registered first, along
 * with the importer. Only then is the day-view loader built, so both are already in the registry
 * when it is built. The timeline type, its timeline and entity factories, the activity fetcher,
 * the day-view loader, the add-timeline view model factory and the source type are all registered
 * under the same name string. The fetcher, loader and source type are tied to each other only
 * through that string.
 */
using System;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.TimelineProvider;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Ioc;
using Finkit.ManicTime.Shared.ObjectBuilding;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using Google.Apis.Util.Store;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [Plugin]
    public class GoogleCalendarLoaderPlugin
    {
        /// <summary>
        /// Both constants hold the same string. One keys the source-type registrations and the
        /// other keys the timeline registrations, and they must stay paired.
        /// </summary>
        public const string SourceTypeName = "ManicTime/GoogleCalendar";
        public const string TimelineTypeName = "ManicTime/GoogleCalendar";

        private const string NameKey = "ManicTime.Plugin.GoogleCalendar.Name";

        private const string KeysPrefix = "ManicTime.Plugin.GoogleCalendar.";

        public GoogleCalendarLoaderPlugin(
            IServiceLocator serviceLocator,
            [NotNull] ITranslator translator,
            [NotNull] ITimelineTypeRegistry timelineTypeRegistry,
            [NotNull] ISourceTypeRegistry sourceTypeRegistry,
            [NotNull] IObjectBuilder objectBuilder,
            PluginContext pluginContext,
            IServiceRegistry serviceRegistry)
        {
            // The service is created once and registered as an instance, so every later resolution
            // of GoogleCalendarService gets this same object.
            var googleCalendarService = new GoogleCalendarService(pluginContext.ContentDir);
            serviceRegistry.RegisterInstance<GoogleCalendarService>(googleCalendarService);

            // The importer is registered by type alone, so the container decides how to construct
            // it.
            serviceRegistry.RegisterInstance<GoogleCalendarImporter>();
            var googleCalendarDayViewLoader = objectBuilder.Build<GoogleCalendarDayViewLoader>();

            // The name is passed as a lambda, so the translation is looked up each time the name
            // is needed. WithAllowMultipleInstances lets more than one timeline of this type
            // exist.
            var timelineType = new TimelineType(pluginContext.Spec, SourceTypeName, () => translator.GetTranslation(NameKey)).WithAllowMultipleInstances();
            timelineTypeRegistry.RegisterTimeline(timelineType);
            // The factory gives each new timeline the shared timelineType, the type name in two
            // argument positions, and a name function that returns the type's default display
            // name.
            timelineTypeRegistry.RegisterTimelineFactory<GoogleCalendarTimeline>(TimelineTypeName, () => new GoogleCalendarTimeline(timelineType, TimelineTypeName, TimelineTypeName, (Timeline timeline) => timeline.TimelineType.GetDefaultDisplayName()));
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(TimelineTypeName, () => new SingleGroupActivity());

            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, objectBuilder.Build<GoogleCalendarActivityFetcher>());
            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, googleCalendarDayViewLoader);
            // A method group is passed here rather than an instance, so each use of the factory
            // asks the service locator for the view model again.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, serviceLocator.GetInstance<AddGoogleCalendarTimelineViewModel>);
            // The source type is versioned 1.0.0.0. Its description key is built by appending
            // "Description" to the shared key prefix, and it is translated at call time like the
            // name.
            sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(NameKey), new Version(1, 0, 0, 0))
                                                    .WithHelpTopic(WebTopics.HelpAddGoogleTimeline)
                                                    .WithIcon32Path("GoogleCalendar/Graphics/Gcal32.png")
                                                    .WithGetDescription(() => translator.GetTranslation(KeysPrefix + "Description")));
        }
    }
}
