// Stand-in for Phoera.Binding's eventable collections: lists that raise an event for every change.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Phoera.Binding.Collections
{
    public abstract class EventableCollection<T> : IEnumerable<T>
    {
        protected readonly List<T> Items = new List<T>();

        public bool OnlyInUiThread { get; set; }

        public event Action<EventableCollection<T>, int> ElementAdded;
        public event Action<EventableCollection<T>, int, int> ElementRangeAdded;
        public event Action<EventableCollection<T>, int, int> ElementMoved;
        public event Action<EventableCollection<T>, int, T> ElementRemoved;
        public event Action<EventableCollection<T>, int, List<T>> ElementRangeRemoved;
        public event Action<EventableCollection<T>> ElementCountChanged;

        public int Count => Items.Count;

        public T this[int index] => Items[index];

        public int IndexOf(T item) => Items.IndexOf(item);

        public bool Contains(T item) => Items.Contains(item);

        public void Remove(T item)
        {
            Change(() =>
            {
                int index = Items.IndexOf(item);
                if (index >= 0)
                    DoRemoveRange(index, 1, false);
            });
        }

        public void RemoveAt(int index) => Change(() => DoRemoveRange(index, 1, false));

        public void RemoveRange(int index, int count) => Change(() => DoRemoveRange(index, count, true));

        public void Clear() => Change(() => DoRemoveRange(0, Items.Count, true));

        public EventableCollectionEventsSubscription<T> CreateSubscription(bool needUiDispatch,
            Action<EventableCollection<T>, int> added,
            Action<EventableCollection<T>, int, int> rangeAdded = null,
            Action<EventableCollection<T>, int, int> moved = null,
            Action<EventableCollection<T>, int, T> removed = null,
            Action<EventableCollection<T>, int, List<T>> rangeRemoved = null)
        {
            return new EventableCollectionEventsSubscription<T>(this, needUiDispatch, added, rangeAdded, moved, removed, rangeRemoved);
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items.ToArray()).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        // While OnlyInUiThread is set, a change made off the UI thread is applied there.
        protected void Change(Action change)
        {
            if (OnlyInUiThread)
                UIThreadDispatcher.Dispatch(change);
            else
                change();
        }

        protected virtual void OnAdded(T item)
        {
        }

        protected virtual void OnRemoved(T item)
        {
        }

        protected void DoInsertRange(int index, List<T> items, bool range)
        {
            if (items.Count == 0)
                return;
            Items.InsertRange(index, items);
            items.ForEach(OnAdded);
            if (!range)
                ElementAdded?.Invoke(this, index);
            else
                ElementRangeAdded?.Invoke(this, index, items.Count);
            ElementCountChanged?.Invoke(this);
        }

        protected void DoRemoveRange(int index, int count, bool range)
        {
            if (count == 0)
                return;
            var removed = Items.GetRange(index, count);
            Items.RemoveRange(index, count);
            removed.ForEach(OnRemoved);
            if (!range)
                ElementRemoved?.Invoke(this, index, removed[0]);
            else
                ElementRangeRemoved?.Invoke(this, index, removed);
            ElementCountChanged?.Invoke(this);
        }

        protected void DoMove(int from, int to)
        {
            if (from == to)
                return;
            var item = Items[from];
            Items.RemoveAt(from);
            Items.Insert(to, item);
            ElementMoved?.Invoke(this, from, to);
        }
    }

    public class EventableList<T> : EventableCollection<T>
    {
        public void Add(T item) => Change(() => DoInsertRange(Items.Count, new List<T> { item }, false));

        public void Insert(int index, T item) => Change(() => DoInsertRange(index, new List<T> { item }, false));

        public void InsertRange(int index, IEnumerable<T> items)
        {
            var list = items.ToList();
            Change(() => DoInsertRange(index, list, true));
        }

        public void Move(int from, int to) => Change(() => DoMove(from, to));
    }

    public class EventableCollectionEventsSubscription<T> : IDisposable
    {
        readonly EventableCollection<T> source;
        readonly bool needUiDispatch;
        readonly Action<EventableCollection<T>, int> added;
        readonly Action<EventableCollection<T>, int, int> rangeAdded;
        readonly Action<EventableCollection<T>, int, int> moved;
        readonly Action<EventableCollection<T>, int, T> removed;
        readonly Action<EventableCollection<T>, int, List<T>> rangeRemoved;
        bool disposed;

        internal EventableCollectionEventsSubscription(EventableCollection<T> source, bool needUiDispatch,
            Action<EventableCollection<T>, int> added,
            Action<EventableCollection<T>, int, int> rangeAdded,
            Action<EventableCollection<T>, int, int> moved,
            Action<EventableCollection<T>, int, T> removed,
            Action<EventableCollection<T>, int, List<T>> rangeRemoved)
        {
            this.source = source;
            this.needUiDispatch = needUiDispatch;
            if (added != null)
                source.ElementAdded += this.added = (s, i) => Run(() => added(s, i));
            if (rangeAdded != null)
                source.ElementRangeAdded += this.rangeAdded = (s, i, c) => Run(() => rangeAdded(s, i, c));
            if (moved != null)
                source.ElementMoved += this.moved = (s, i, n) => Run(() => moved(s, i, n));
            if (removed != null)
                source.ElementRemoved += this.removed = (s, i, x) => Run(() => removed(s, i, x));
            if (rangeRemoved != null)
                source.ElementRangeRemoved += this.rangeRemoved = (s, i, x) => Run(() => rangeRemoved(s, i, x));
        }

        void Run(Action action)
        {
            UIThreadDispatcher.Run(() =>
            {
                if (!disposed)
                    action();
            }, needUiDispatch);
        }

        public void Dispose()
        {
            disposed = true;
            source.ElementAdded -= added;
            source.ElementRangeAdded -= rangeAdded;
            source.ElementMoved -= moved;
            source.ElementRemoved -= removed;
            source.ElementRangeRemoved -= rangeRemoved;
        }
    }
}
