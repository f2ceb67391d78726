/*
 * Defines the trace event ids and one shared DiagnosticUtility that the video kernel code uses for
 * all of its tracing.
 */
using System.Diagnostics;

using Nordetra.Diagnostics;

namespace Nordetra.Video.Kernel
{
    class Diag
	{
		public enum TraceIds
		{
			VideoProcessConstructorException = 701,
			VideoProcessStartException = 702,
			VideoProcessLostQueueConnection = 703,
			VideoProcessUnhandledException = 704,
			VideoProcessUnexpectedTerminationState = 705,
			VideoProcessTranscode = 706,
			VideoProcessTranscodeException = 707,
			VideoProcessFinished = 708,
			VideoProcessCrashed = 709,
		}

		/// <summary>
		/// The TraceSource is created with SourceLevels.Error, which admits only Error and Critical
		/// events at that source.
		/// </summary>
		private static DiagnosticUtility _utility = new DiagnosticUtility(new TraceSource("Nordetra.Video.Kernel", SourceLevels.Error));
		public static DiagnosticUtility Utility { get { return _utility; } }
    }
}
