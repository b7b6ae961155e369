/*
 * Carries a search text, its lowercase copy and a cancellation flag, and lets a producer pass
 * batches of StorageNode results to subscribers through the ResultsReady event. Each raise wraps
 * the list and a flag in a new ResultsEventArgs without copying the list, so subscribers get the
 * caller's instance.
 */
using System.Collections.Generic;
using System;
using Core;

namespace Core
{
    public class ResultsNotifier
    {
        public class ResultsEventArgs: EventArgs
        {
            private readonly List<StorageNode> _items;
            public List<StorageNode> ResultItems() { return _items; }
            private readonly bool _busy;
            public bool IsComplete() { return _busy; }
            public ResultsEventArgs(List<StorageNode> items, bool busy) 
            { 
                _items = items;
                _busy = busy;
            }
        }

        private readonly string _text;
        public string Text { get { return _text;} }
        private readonly string _textLower;
        public string LowerText() { return _textLower; }
        private bool _cancelled;
        public bool Cancelled { get { return _cancelled; } set { _cancelled = value; } }
        public event EventHandler<ResultsEventArgs> ResultsReady;

        public ResultsNotifier(string path)
        {
            _text = path;
            // ToLower uses the current culture, and a null path throws here.
            _textLower = path.ToLower();
            _cancelled = false;
        }

        public void RaiseResultsReady(List<StorageNode> results, bool busy)
        {
            // With no subscribers, nothing is raised and no event arguments are built.
            ResultsReady?.Invoke(this, new ResultsEventArgs(results, busy));
        }
    }
}
