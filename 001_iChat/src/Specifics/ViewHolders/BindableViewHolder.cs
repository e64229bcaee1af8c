/*
 * Lets a generic adapter bind any holder through Bind(object). GenericMVVMViewHolder casts the
 * object to T and keeps it as the current model until Unbind clears it.
 */
using Android.Support.V7.Widget;
using Android.Views;
using iChat;

namespace iChat.Specifics.ViewHolders
{
    public abstract class BindableViewHolder : RecyclerView.ViewHolder
    {
        public BindableViewHolder(View itemView) : base(itemView)
        {
        }
        
        public abstract void Unbind();
        public abstract void Bind(object obj);
    }

    public class GenericMVVMViewHolder<T> : BindableViewHolder where T : class
    {
        protected T currentModel;
        public T CurrentModel { get => currentModel; }

        public GenericMVVMViewHolder(View itemView) : base(itemView)
        {

        }

        protected virtual void Bind(T model)
        {
            currentModel = model;
        }

        public override void Bind(object obj)
        {
            // An object that is not a T becomes a null model.
            Bind(obj as T);
        }

        public override void Unbind()
        {
            this.currentModel = null;
        }
    }
}
