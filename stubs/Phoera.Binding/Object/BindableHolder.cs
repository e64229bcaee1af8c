// Stand-in for Phoera.Binding's BindableHolder and its subscriptions: a value that tells its subscribers when it changes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Phoera.Binding.Object
{
    public abstract class BindableHolder
    {
        internal event Action Changed;

        internal abstract object UntypedValue { get; }

        protected void RaiseChanged()
        {
            Changed?.Invoke();
        }
    }

    public class BindableHolder<T> : BindableHolder
    {
        T value;
        readonly Action<T> onChanged;
        readonly IEqualityComparer<T> comparer;

        public BindableHolder(object owner = null, string name = null, T value = default, Action<T> onChanged = null, IEqualityComparer<T> comparer = null)
        {
            this.value = value;
            this.onChanged = onChanged;
            this.comparer = comparer ?? EqualityComparer<T>.Default;
        }

        public T Value
        {
            get => value;
            set
            {
                if (comparer.Equals(this.value, value))
                    return;
                this.value = value;
                onChanged?.Invoke(value);
                RaiseChanged();
            }
        }

        internal override object UntypedValue => value;

        public BindingSubscription<T> Subscribe(Action<T> action, bool needUiDispatch)
        {
            return new BindingSubscription<T>(this, action, needUiDispatch);
        }
    }

    public class BindingSubscription<T> : IDisposable
    {
        readonly BindableHolder<T> holder;
        readonly Action<T> action;
        readonly bool needUiDispatch;
        bool disposed;

        internal BindingSubscription(BindableHolder<T> holder, Action<T> action, bool needUiDispatch)
        {
            this.holder = holder;
            this.action = action;
            this.needUiDispatch = needUiDispatch;
            holder.Changed += Raise;
            Raise();
        }

        void Raise()
        {
            UIThreadDispatcher.Run(() =>
            {
                if (!disposed)
                    action(holder.Value);
            }, needUiDispatch);
        }

        public void Dispose()
        {
            disposed = true;
            holder.Changed -= Raise;
        }

        public void DisposeAndNull(ref BindingSubscription<T> subscription)
        {
            Dispose();
            subscription = null;
        }
    }

    public class StringFormatSubscription : IDisposable
    {
        readonly Action<string> action;
        readonly string format;
        readonly bool needUiDispatch;
        readonly BindableHolder[] holders;
        bool disposed;

        public StringFormatSubscription(Action<string> action, string format, bool needUiDispatch, params BindableHolder[] holders)
        {
            this.action = action;
            this.format = format;
            this.needUiDispatch = needUiDispatch;
            this.holders = holders;
            foreach (var h in holders)
                h.Changed += Raise;
            Raise();
        }

        void Raise()
        {
            UIThreadDispatcher.Run(() =>
            {
                if (!disposed)
                    action(string.Format(format, holders.Select(h => h.UntypedValue).ToArray()));
            }, needUiDispatch);
        }

        public void Dispose()
        {
            disposed = true;
            foreach (var h in holders)
                h.Changed -= Raise;
        }
    }
}
