/*
 * Reports a process as Private unless its cached browser message explicitly says it is not
 * private, and otherwise as needing classification.
 */
using System;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Socket;

public class SocketStatusProvider : IApplicationStatusProvider
{
	public ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle) =>
		DocumentSocketServer.IsPrivate(process.ProcessName, process.ProcessId)
			? ApplicationStatus.Private
			: ApplicationStatus.NeedsClassification;
}
