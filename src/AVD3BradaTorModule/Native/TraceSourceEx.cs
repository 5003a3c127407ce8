/*
 * Lets a using block bracket work with trace events: creating an Activity emits Start and pushes a
 * logical operation, and disposing emits Stop, pops the operation and restores the ambient
 * activity id. The id and the operation stack are shared per logical call context, so nested
 * activities must be disposed in reverse order of creation.
 */
using System;
using System.Diagnostics;

namespace AVD3BradaTorModule.Native
{
    public class TraceSourceEx : TraceSource
    {
        public TraceSourceEx(string name) : base(name) { }

        public IDisposable CreateActivity(string name) => CreateActivity(name, false, null);

        public IDisposable CreateActivity(string name, object? data) => CreateActivity(name, false, data);

        public IDisposable CreateActivity(string name, bool newActivity, object? data) => new Activity(this, name, newActivity, data);

        private sealed class Activity : IDisposable
        {
            private readonly TraceSourceEx source;
            private readonly string name;
            private readonly Guid previousActivityId;

            public Activity(TraceSourceEx source, string name, bool newActivity, object? data)
            {
                this.source = source;
                this.name = name;
                previousActivityId = Trace.CorrelationManager.ActivityId;
                // With newActivity set, a transfer event links the current activity to a fresh
                // Guid, which then becomes the ambient id.
                if (newActivity)
                {
                    var activityId = Guid.NewGuid();
                    source.TraceTransfer(0, name, activityId);
                    Trace.CorrelationManager.ActivityId = activityId;
                }
                Trace.CorrelationManager.StartLogicalOperation(name);
                source.TraceData(TraceEventType.Start, 0, name, data);
            }

            public void Dispose()
            {
                source.TraceEvent(TraceEventType.Stop, 0, name);
                Trace.CorrelationManager.StopLogicalOperation();
                // This undoes the id switch made when newActivity was true. Otherwise it reassigns
                // the same value.
                Trace.CorrelationManager.ActivityId = previousActivityId;
            }
        }
    }
}
