using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using Brasanix.Core;

namespace Brasanix.Module.Flex.Engine
{
    /// <summary>
    /// One channel from the task pane to the Revit thread. Posting only remembers the latest
    /// wish and raises the event; the thread takes the job and runs it when the API lets it —
    /// which on a modeless window is almost immediately, since the event is serviced between
    /// the user's clicks.
    /// </summary>
    public sealed class FlexQueue : IExternalEventHandler
    {
        /// <summary>
        /// Guards the pending job, the pending refresh and the wanted values; Post, Want and Take
        /// can arrive from the pane's thread while Execute runs on Revit's.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Only the latest value per parameter name is kept, so a burst of picks on one name costs
        /// a single write.
        /// </summary>
        private readonly Dictionary<string, object> _wanted = new Dictionary<string, object>(StringComparer.Ordinal);

        private ExternalEvent _event;
        private Action<UIApplication> _pending;
        private Action<UIApplication> _refresh;

        /// <summary>
        /// Calling this twice is harmless: the event is created only once, and every later call
        /// returns at once.
        /// </summary>
        public void Attach()
        {
            if (_event != null)
            {
                return;
            }

            _event = ExternalEvent.Create(this);
            BrasanixLog.Write("flex: очередь к Revit поднята");
        }

        /// <summary>
        /// The slots are emptied under the lock before the event is released, so an Execute that is
        /// already queued finds nothing left to run.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                _pending = null;
                _refresh = null;
                _wanted.Clear();
            }

            try
            {
                // Failures while disposing are swallowed, so closing the pane never throws back
                // into the host.
                _event?.Dispose();
            }
            catch (Exception)
            {
            }

            _event = null;
        }

        /// <summary>
        /// A null job is ignored. A newer job replaces one that has not run yet; jobs are not
        /// queued, and only the latest is kept.
        /// </summary>
        public void Post(Action<UIApplication> job)
        {
            if (job == null)
            {
                return;
            }

            lock (_lock)
            {
                _pending = job;
            }

            Raise();
        }

        /// <summary>
        /// Kept apart from Post, so a refresh never pushes out a pick job, and the reverse, before
        /// Execute runs.
        /// </summary>
        public void PostRefresh(Action<UIApplication> job)
        {
            if (job == null)
            {
                return;
            }

            lock (_lock)
            {
                _refresh = job;
            }

            Raise();
        }

        /// <summary>
        /// A null or empty name is dropped. A repeated name overwrites the earlier value, so the
        /// last pick wins.
        /// </summary>
        public void Want(string name, object value)
        {
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            lock (_lock)
            {
                // Storing a value does not raise the event; the values wait until a job or the
                // timer calls TakeWanted.
                _wanted[name] = value;
            }
        }

        /// <summary>
        /// The values asked for and not yet written, taken in one go. The job and the timer both
        /// move their picks into the document from this dictionary; whoever runs first does the
        /// work, the other one finds it empty.
        /// </summary>
        public Dictionary<string, object> TakeWanted()
        {
            lock (_lock)
            {
                // The copy and the Clear happen under one lock, so a value that arrives in between
                // is never lost and never written twice.
                Dictionary<string, object> copy = new Dictionary<string, object>(_wanted, StringComparer.Ordinal);
                _wanted.Clear();
                return copy;
            }
        }

        /// <summary>
        /// The picks were made on another type, so whatever waited to be written now belongs to a
        /// document that is no longer open. Dropping it stops the timer from finding leftovers.
        /// </summary>
        public void DropWanted()
        {
            lock (_lock)
            {
                _wanted.Clear();
            }
        }

        public void Execute(UIApplication app)
        {
            Action<UIApplication> job;
            Action<UIApplication> refresh;
            // Both slots are taken and emptied together, so each job runs at most once for each
            // Raise that found it.
            lock (_lock)
            {
                job = _pending;
                refresh = _refresh;
                _pending = null;
                _refresh = null;
            }

            // The pick job runs before the refresh, so the refresh shows the document after this
            // job's writes.
            Safe(job, app);

            // The value loop runs much faster than the document updates, so an older picture must
            // never overtake a newer one in the window. A refresh posted during the pick job has
            // already been noted by Raise, so this Execute is still owed to it.
            Safe(refresh, app);
        }

        private void Raise()
        {
            try
            {
                // Before Attach, _event is null, so Post only stores the job and nothing runs
                // until a later Raise.
                _event?.Raise();
            }
            catch (Exception error)
            {
                BrasanixLog.Write("flex: событие не поднялось — " + error.Message);
            }
        }

        private static void Safe(Action<UIApplication> job, UIApplication app)
        {
            if (job == null)
            {
                return;
            }

            try
            {
                // Any exception from a job is logged and dropped, so a failing job never stops the
                // refresh that follows it.
                job(app);
            }
            catch (Exception error)
            {
                BrasanixLog.Write("flex: работа в контексте Revit упала — " + error);
            }
        }

        public string GetName() => "Brasanix · Флекс";
    }
}
