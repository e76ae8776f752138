/*
 * Wires the Exchange calendar timeline into the host when the plugin is constructed. The
 * constructor first registers the Office 365 services. It then registers a timeline type and its
 * factory, and a source type with an icon, a help topic and a description. After that come a day
 * view loader, an entity factory, an add-timeline view model factory and an activity fetcher, all
 * keyed by the same type name string.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Ioc;
using Finkit.ManicTime.Shared.ObjectBuilding;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    [Plugin]
    public class ExchangeCalendarLoaderPlugin
    {
        private const string ExchangeCalendarName = "ManicTime.Plugin.ExchangeCalendar.Name";
        private readonly ITranslator translator;

        public ExchangeCalendarLoaderPlugin(IServiceLocator serviceLocator, ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry,
            IObjectBuilder objectBuilder, PluginContext pluginContext, IServiceRegistry serviceRegistry)
        {
            // These three are registered first, ahead of the objectBuilder.Build and
            // serviceLocator calls later in this constructor.
            serviceRegistry.RegisterInstance<Office365CalendarService>();
            serviceRegistry.RegisterInstance<Office365Authentication>();
            serviceRegistry.RegisterInstance<Office365Credentials>();

            var timelineType = new TimelineType(pluginContext.Spec, ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.TimelineType.DefaultDisplayName")).WithAllowMultipleInstances(true);
            // The field is read by the description lambda on the source type, which runs later
            // than this assignment.
            this.translator = translator;
            // Each call of the factory yields a new timeline whose default display name comes from
            // the timeline type registered on the next line.
            timelineTypeRegistry.RegisterTimelineFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => new ExchangeCalendarTimeline(timelineType, "Exchange", "Exchange calendar", x => x.TimelineType.GetDefaultDisplayName()));
            timelineTypeRegistry.RegisterTimeline(timelineType);

            sourceTypeRegistry.RegisterSourceType(new SourceType(ExchangeCalendarLoaderPluginConstants.SourceTypeName,
                () => translator.GetTranslation(ExchangeCalendarName), 8)
                .WithIcon32Path("/v2/Sources/ExchangeCalendar/Resources/ExchangeLogo.png")
                .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                .WithGetDescription(() => this.translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.Description")));

            var exchangeCalendarLoader = objectBuilder.Build<ExchangeCalendarDayViewLoader>();
            sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, exchangeCalendarLoader);

            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => serviceLocator.GetInstance<AddExchangeCalendarSourceTimelineViewModel>());
            sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, objectBuilder.Build<ExchangeCalendarActivityFetcher>());
        }
    }

    public class ExchangeCalendarLoaderPluginConstants
    {
        /// <summary>
        /// The source type and the timeline type share one string, and the constructor keys its
        /// registrations by the timeline type name.
        /// </summary>
        public const string SourceTypeName = "ManicTime/ExchangeCalendar";
        public const string TimelineTypeName = "ManicTime/ExchangeCalendar";
    }
}
