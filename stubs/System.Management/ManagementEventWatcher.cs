// Stand-in for System.Management (WMI client) event watching: only the members that TeltaTia
// calls; the events are the changes made through the stand-in repository (WmiRepository).

using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    /// <summary>
    /// Receives the events of one class (SELECT * FROM eventclass) raised in a scope's namespace.
    /// </summary>
    public class ManagementEventWatcher : IDisposable
    {
        #region member variables

        private readonly ManagementScope _scope;
        private readonly Queue<ManagementBaseObject> _events = new Queue<ManagementBaseObject>();
        private WmiRepository _repository;

        #endregion

        #region constructors

        public ManagementEventWatcher(ManagementScope scope, EventQuery query)
        {
            _scope = scope;
            EventClass = Regex.Match(query.QueryString, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            Options = new EventWatcherOptions(null, TimeSpan.MaxValue, 1);
        }

        #endregion

        #region properties

        public EventWatcherOptions Options { get; set; }

        internal string EventClass { get; private set; }

        internal string Namespace { get; private set; }

        #endregion

        #region methods

        /// <summary>
        /// The first call starts the subscription; events raised after it wait in a queue until
        /// read.
        /// </summary>
        /// <exception cref="ManagementException">No event came within Options.Timeout.</exception>
        public ManagementBaseObject WaitForNextEvent()
        {
            if (_repository == null)
            {
                if (!_scope.IsConnected)
                {
                    _scope.Connect();
                }
                Namespace = _scope.Namespace;
                _repository = _scope.Repository;
                _repository.Subscribe(this);
            }

            lock (_events)
            {
                DateTime deadline = Options.Timeout == TimeSpan.MaxValue ? DateTime.MaxValue : DateTime.UtcNow + Options.Timeout;
                while (_events.Count == 0)
                {
                    TimeSpan left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        throw new ManagementException("Timed out");
                    }
                    Monitor.Wait(_events, deadline == DateTime.MaxValue ? Timeout.Infinite : (int)Math.Ceiling(left.TotalMilliseconds));
                }
                return _events.Dequeue();
            }
        }

        /// <summary>
        /// Ends the subscription and drops the events not read.
        /// </summary>
        public void Stop()
        {
            if (_repository != null)
            {
                _repository.Unsubscribe(this);
                _repository = null;
            }
            lock (_events)
            {
                _events.Clear();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        internal void Deliver(ManagementBaseObject evt)
        {
            lock (_events)
            {
                _events.Enqueue(evt);
                Monitor.PulseAll(_events);
            }
        }

        #endregion
    }

    /// <summary>
    /// How long WaitForNextEvent waits for an event.
    /// </summary>
    public class EventWatcherOptions
    {
        public EventWatcherOptions(ManagementNamedValueCollection context, TimeSpan timeout, int blockSize)
        {
            Timeout = timeout;
        }

        internal TimeSpan Timeout { get; private set; }
    }
}
