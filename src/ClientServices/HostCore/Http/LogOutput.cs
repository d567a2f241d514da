/*
 * Adapts ILogOutput to a System.Diagnostics TraceSource. Each level method maps to one
 * TraceEventType and goes through Write.
 */
using System;
using System.Diagnostics;
using BelvoVik.Tac.ClientServices.Shared;

namespace BelvoVik.Tac.ClientServices.HostCore.Http
{
    /// <summary>
    /// An <see cref="ILogOutput"/> over the TraceSource of the given name.
    /// </summary>
    internal class LogOutput : ILogOutput
    {
        /// <summary>
        /// A TraceSource created by name takes its switch and listeners from the .config; with none
        /// configured for that name, its level is Off.
        /// </summary>
        private readonly TraceSource _source;

        public LogOutput(String name)
        {
            _source = new TraceSource(name);
        }

        public Boolean IsVerbose
        {
            // Lets callers skip building costly debug messages when Verbose events would be
            // dropped anyway.
            get { return _source.Switch.ShouldTrace(TraceEventType.Verbose); }
        }

        public void Debug(String message, params Object[] args)
        {
            Write(TraceEventType.Verbose, message, args);
        }

        public void Info(String message, params Object[] args)
        {
            Write(TraceEventType.Information, message, args);
        }

        public void Warning(String message, params Object[] args)
        {
            Write(TraceEventType.Warning, message, args);
        }

        private void Write(TraceEventType eventType, String message, Object[] args)
        {
            // A message without arguments is written as it is, braces included
            if (args == null || args.Length == 0)
            {
                _source.TraceEvent(eventType, 0, message);
            }
            else
            {
                // Only here is the message treated as a composite format string filled from args.
                _source.TraceEvent(eventType, 0, message, args);
            }
        }
    }
}
