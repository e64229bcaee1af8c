/*
 * Bindable model for one call-history entry. Internal tells whether Id or Number identifies the
 * other party. MessageId keys selection, and CallDate and Selected sit behind BindableHolder
 * fields.
 */
using iChat.Adapters;
using Phoera.Binding.Object;
using System;

namespace iChat.ViewModels
{
    public class Call : BindableObject
    {
        public DateTime CallDate
        {
            get => callDate.Value;
            set => callDate.Value = value;
        }
        public CallType CallType { get; set; }
        public bool Internal { get; set; }
        public string Number { get; set; }
        public long Id { get; set; }
        public long MessageId { get; set; }

        public bool Selected
        {
            get => selected.Value;
            set => selected.Value = value;
        }

        private BindableHolder<DateTime> callDate;
        private BindableHolder<bool> selected;
    }
}
