/*
 * Registers the Outlook calendar timeline with the host, and does all of this work in the
 * constructor. It registers one timeline type and a factory for OutlookCalendarTimeline objects.
 * It also registers a SingleGroupActivity entity factory and a source type with help topic, icon
 * and description. The remaining registrations are an activity fetcher, a day view loader and the
 * add-timeline wizard view model. The timeline registrations use TimelineTypeName and the source
 * registrations use SourceTypeName, and both hold the same string.
 */
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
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

namespace ClientPlugins.Timelines.OutlookCalendar;

[Plugin]
public class OutlookCalendarLoaderPlugin
{
    private readonly ITranslator _translator;
    /// <summary>
    /// This is a translation key, not display text, and it is looked up through the translator
    /// inside lambdas, so the text is fetched whenever a registry invokes them.
    /// </summary>
    private const string OutlookTimelinePluginName = "ManicTime.Plugin.OutlookCalendar.Name";

    /// <summary>
    /// This equals TimelineTypeName, and the factory passes both into each new timeline, so
    /// changing one without the other splits the timeline from its source.
    /// </summary>
    public const string SourceTypeName = "ManicTime/OutlookCalendar";

    public const string TimelineTypeName = "ManicTime/OutlookCalendar";

    public OutlookCalendarLoaderPlugin(
        IServiceLocator
            serviceLocator,
        ITranslator
            translator,
        ITimelineTypeRegistry
            timelineTypeRegistry,
        ISourceTypeRegistry
            sourceTypeRegistry,
        IObjectBuilder
            objectBuilder,
        PluginContext
            pluginContext)
    {
        _translator = translator;

        var dayViewLoader = objectBuilder
            .Build<OutlookCalendarDayViewLoader>();

        // The timeline factory below captures this one instance, so every timeline it creates
        // shares this type, which disallows multiple instances.
        var timelineType = new TimelineType(
            pluginContext.Spec,
            SourceTypeName,
            () => _translator.GetTranslation(OutlookTimelinePluginName))
            .WithAllowMultipleInstances(false);

        // The lambda only runs when the registry asks for a timeline, so timelineType must already
        // exist here but registration order of the type itself does not matter to the closure.
        timelineTypeRegistry.RegisterTimelineFactory(
            TimelineTypeName,
            () =>
                new OutlookCalendarTimeline(
                    timelineType,
                    TimelineTypeName,
                    SourceTypeName,
                    o => o.TimelineType.GetDefaultDisplayName()));



        // Register timeline
        timelineTypeRegistry.RegisterTimeline(
            timelineType);



        // Register timeline entity factory
        timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(
            TimelineTypeName,
            () => new SingleGroupActivity());



        // Register source type
        sourceTypeRegistry.RegisterSourceType(
            new SourceType(
                    SourceTypeName,
                    () => _translator.GetTranslation(OutlookTimelinePluginName),
                    canCreate: true)
                .WithHelpTopic(WebTopics.HelpAddOutlookTimeline)
                .WithIcon32Path(@"Graphics\OutlookCalendar32.png")
                .WithGetDescription(() => translator
                    .GetTranslation(
                        "ManicTime.Plugin.OutlookCalendar.AddSourceHelpText")));



        // Register activity fetcher
        sourceTypeRegistry.RegisterActivityFetcher(
            SourceTypeName,
            objectBuilder.Build<OutlookCalendarActivityFetcher>());



        // Register day view loader
        sourceTypeRegistry.RegisterDayViewLoader(
            SourceTypeName,
            dayViewLoader);


        // Register source wizard
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(
            SourceTypeName,
            serviceLocator.GetInstance<AddOutlookCalendarSourceTimelineViewModel>);
    }
}
