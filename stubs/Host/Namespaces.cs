// Namespaces of the host that plug-in files import although they call none of its types here.
namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking
{
	public static class ApplicationTrackingNamespace
	{
	}
}

namespace Finkit.ManicTime.Client.Plugins.MicrosoftOutlook
{
	public static class MicrosoftOutlookNamespace
	{
	}
}
