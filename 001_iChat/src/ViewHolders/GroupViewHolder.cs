/*
 * Shows a contact group header reading "name (count)", kept current from the group's Name and
 * Count binders. The subscription is replaced on each Bind and disposed on Unbind.
 */
using System;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using iChat.Specifics.ViewHolders;
using iChat.ViewModels;
using Phoera.Binding.Object;

namespace iChat.ViewHolders
{
	public class GroupViewHolder : GenericMVVMViewHolder<ContactGroup>
    {
        readonly TextView header;

        public GroupViewHolder(View itemView) : base(itemView)
        {
            header = itemView.FindViewById<TextView>(Resource.Id.header);
        }

        private StringFormatSubscription headerTextSubscription;
        private BindingSubscription<bool> isExpandedSubcription;

        protected override void Bind(ContactGroup model)
        {
            base.Bind(model);
            headerTextSubscription?.Dispose();
            // Formats both bound values into the pattern and writes each result to the header; a
            // group "Work" with 3 members reads "Work (3)".
            headerTextSubscription = new StringFormatSubscription(t =>
            {
                header.Text = t;
            }, "{0} ({1})", true, model.GetBinder(x => x.Name), model.GetBinder(x => x.Count));
        }

        public override void Unbind()
        {
            base.Unbind();
            headerTextSubscription?.Dispose();
            headerTextSubscription = null;
        }
    }
}
