using System;
using System.Diagnostics;

namespace Nordetra.Diagnostics
{
    public class DiagnosticUtility
    {
        private TraceSource _source;

        public DiagnosticUtility(TraceSource source)
        {
            _source = source;
            _source.Listeners.Add(new ConsoleTraceListener(true));
        }

        public void Trace(TraceEventType eventType, int id, Exception ex = null, string message = null)
        {
            if (ex != null)
                message = string.Format("{0}{1}{2}", message, Environment.NewLine, ex);

            _source.TraceEvent(eventType, id, message);
        }
    }
}
