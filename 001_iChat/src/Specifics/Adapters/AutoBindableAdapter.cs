/*
 * Base RecyclerView adapter that chooses each row's view holder from a list of factories tested in
 * order. GetItemViewType returns the index of the first factory whose Check accepts the item, or
 * factories.Length when none does or the item is null. OnCreateViewHolder maps that index back to
 * its factory and sends the fallback index to the other factory. Subclasses supply GetItem. The
 * adapter binds holders through BindableViewHolder.Bind and clears them with Unbind when
 * RecyclerView recycles them.
 */
using System;
using Android.Content;
using Android.Support.V4.App;
using Android.Support.V7.Widget;
using Android.Util;
using Android.Views;
using Android.App;
using Android.Widget;
using Android.Runtime;
using Phoera.Binding.Collections;
using Phoera.Binding.Object;
using iChat;

namespace iChat.Specifics.Adapters
{
    public abstract class AutoBindableAdapter<T> : RecyclerView.Adapter where T : class
    {
        /// <summary>
        /// Equals the fallback view type, one past the last factory index.
        /// </summary>
        public int MaxViewType { get => factories.Length; }

        readonly VHF[] factories;
        readonly VHF other;

        /// <summary>
        /// At least one factory is required: a null array throws ArgumentNullException and an empty
        /// one throws ArgumentException.
        /// </summary>
        protected AutoBindableAdapter(VHF otherFactory, params VHF[] factories)
        {
            this.other = otherFactory;
            if (factories == null)
                throw new ArgumentNullException("factories");

            if (factories.Length == 0)
                throw new ArgumentException("factories");

            this.factories = factories;
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            (holder as ViewHolders.BindableViewHolder).Bind(GetItem(position));
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            // Any type at or past factories.Length is the fallback; with two factories, type 2
            // uses the other factory.
            if (viewType >= factories.Length)
                return other.Create(parent, this);

            return factories[viewType].Create(parent, this);

        }
        protected abstract T GetItem(int position);

        public override int GetItemViewType(int position)
        {
            var item = GetItem(position);
            if (item != null)
            {
                var type = item.GetType();
                // The first match wins, so a narrow factory must come before a broad one. With
                // [narrow, broad], an item both accept gets 0 and an item only the broad one
                // accepts gets 1. If the order is reversed, the narrow factory is never reached.
                for (int i = 0; i < factories.Length; i++)
                {
                    if (factories[i].Check(item))
                    {
                        return i;
                    }
                }

            }
            return factories.Length;
        }

        /// <summary>
        /// Dropping the model reference means a recycled row no longer holds its old item.
        /// </summary>
        public override void OnViewRecycled(Java.Lang.Object holder)
        {
            (holder as ViewHolders.BindableViewHolder).Unbind();
        }
        public abstract void OnPause();
        public abstract void OnResume();


        #region VHF

        /// <summary>
        /// Pairs a type test with a way to build the row view and its holder; Create builds the
        /// view first, then wraps it in the holder.
        /// </summary>
        public abstract class VHF
        {
            public abstract bool Check(T data);

            public ViewHolders.BindableViewHolder Create(ViewGroup parent, AutoBindableAdapter<T> adapter)
            {
                return this.CreateViewHolder(CreateView(parent.Context, parent), adapter);
            }

            protected abstract View CreateView(Context context, ViewGroup parent);
            protected abstract ViewHolders.BindableViewHolder CreateViewHolder(View view, AutoBindableAdapter<T> adapter);


            private class ByResource<VM> : VHF where VM : class, T
            {
                internal int Id;
                internal Func<View, AutoBindableAdapter<T>, ViewHolders.GenericMVVMViewHolder<VM>> vhFactory;

                internal Predicate<VM> additionalCheck;

                protected override View CreateView(Context context, ViewGroup parent)
                {
                    // attachToRoot is false because RecyclerView attaches the row itself.
                    return LayoutInflater.FromContext(context).Inflate(Id, parent, false);
                }

                protected override ViewHolders.BindableViewHolder CreateViewHolder(View view, AutoBindableAdapter<T> adapter)
                {
                    return this.vhFactory.Invoke(view, adapter);
                }

                /// <summary>
                /// Accepts only items of type VM; the optional predicate can reject some of them,
                /// and without a predicate all are accepted.
                /// </summary>
                public override bool Check(T data)
                {
                    if (data is VM vm)
                    {
                        return additionalCheck?.Invoke(vm) ?? true;
                    }
                    return false;
                }
            }

            private class ByFunc<VM> : VHF where VM : class, T
            {
                internal Func<Context, ViewGroup, View> vFactory;
                internal Func<View, AutoBindableAdapter<T>, ViewHolders.GenericMVVMViewHolder<VM>> vhFactory;
                internal Predicate<VM> additionalCheck;

                protected override View CreateView(Context context, ViewGroup parent)
                {
                    return vFactory(context, parent);
                }

                protected override ViewHolders.BindableViewHolder CreateViewHolder(View view, AutoBindableAdapter<T> adapter)
                {
                    return vhFactory(view, adapter);
                }

                public override bool Check(T data)
                {
                    if (data is VM vm)
                    {
                        return additionalCheck?.Invoke(vm) ?? true;
                    }
                    return false;
                }
            }

            /// <summary>
            /// Builds a factory that inflates layoutId for each new row.
            /// </summary>
            public static VHF ById<VM>(Func<View, AutoBindableAdapter<T>, ViewHolders.GenericMVVMViewHolder<VM>> factory, int layoutId, Predicate<VM> additionalCheck = null) where VM : class, T
            {
                return new ByResource<VM>()
                {
                    Id = layoutId,
                    vhFactory = factory,
                    additionalCheck = additionalCheck
                };
            }

            /// <summary>
            /// Builds a factory whose view comes from viewFactory instead of a layout resource.
            /// </summary>
            public static VHF ByFactory<VM>(Func<View, AutoBindableAdapter<T>, ViewHolders.GenericMVVMViewHolder<VM>> factory, Func<Context, ViewGroup, View> viewFactory, Predicate<VM> additionalCheck = null) where VM : class, T
            {
                return new ByFunc<VM>()
                {
                    vFactory = viewFactory,
                    vhFactory = factory,
                    additionalCheck = additionalCheck
                };
            }
        }
        #endregion

    }

}
