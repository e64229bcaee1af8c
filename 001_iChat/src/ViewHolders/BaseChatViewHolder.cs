/*
 * Base view holder for chat message rows that adds click-driven multi-select against shared state
 * on MAdapter. A short click toggles selection when selection mode is on. Otherwise it stores the
 * message in ClickedItem and opens the context menu. A long click selects. Selection keeps the
 * adapter's SelectedMessages and SelectedCopyableMessages dictionaries keyed by message Id, the
 * action mode title and counts on the adapter's context, and the row background in step. MAdapter
 * must be set before Bind or any click, because every path reads it.
 */
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Views;
using iChat.Adapters;
using iChat.Specifics.ViewHolders;
using iChat.ViewModels;
using Phoera.Binding.Object;
using System;
using System.Collections.Generic;

namespace iChat.ViewHolders
{
    using Message = iChat.ViewModels.Message;
    public abstract class BaseChatViewHolder : GenericMVVMViewHolder<Message>, View.IOnCreateContextMenuListener
    {
        protected virtual bool CanCopy => false;

        /// <summary>
        /// Subclasses override these copy hooks; the base supplies an empty string.
        /// </summary>
        protected virtual string GetCopyText()
        {
            return "";
        }

        protected virtual string GetFullCopyText()
        {
            return "";
        }

        /// <summary>
        /// Disposes the subscriptions made in Bind, so a recycled holder stops reacting to the
        /// previous model's highlight and forward changes.
        /// </summary>
        public override void Unbind()
        {
            base.Unbind();
            highlightSub?.Dispose();
            highlightSub = null;
            forwardSub?.DisposeAndNull(ref forwardSub);
        }

        public MessagePartitionerAdapter MAdapter { get; set; }

        protected BaseChatViewHolder(View itemView) : base(itemView)
        {
            itemView.Click += (s, e) => ShortClickDefault();
            ItemView.LongClick += (s, e) => LongClickDefault();
            // Some layouts may lack this view, so Bind checks ForwardMark for null before
            // subscribing to IsForwarded.
            ForwardMark = itemView.FindViewById(Resource.Id.ic_message_forward);
        }

        protected void ShortClickDefault()
        {
            if (MAdapter.IsSelectionModeActive)
            {
                SelectMessage(MAdapter.IsSelectionModeActive);
            }
            else
            {
                MAdapter.ClickedItem = CurrentModel;
                ItemView.ShowContextMenu();
            }
        }

        /// <summary>
        /// Passes the current mode through, so outside selection mode this starts a selection with
        /// this message, and inside it toggles this message.
        /// </summary>
        protected void LongClickDefault()
        {
            SelectMessage(MAdapter.IsSelectionModeActive);
        }

        private View ForwardMark;
        private IDisposable highlightSub;
        private BindingSubscription<bool> forwardSub;

        public void SelectMessage(bool isSelectionModeActive)
        {
            if (isSelectionModeActive)
            {
                // Remove returning true means the message was already selected, so this call
                // deselects it.
                if (MAdapter.SelectedMessages.Remove(CurrentModel.Id))
                {
                    MAdapter.SelectedCopyableMessages.Remove(CurrentModel.Id);
                    ItemView.Background = null;
                    // Removing the last selected message clears the title and counts and ends the
                    // action mode.
                    if (MAdapter.SelectedMessages.Count == 0)
                    {
                        MAdapter.context.getActionMode().Title = "";
                        MAdapter.context.SetSelectedItemCount(0, 0);
                        MAdapter.context.FinishActionMode();
                    }
                    else
                    {
                        MAdapter.context.getActionMode().Title = MAdapter.SelectedMessages.Count.ToString();
                        MAdapter.context.SetSelectedItemCount(MAdapter.SelectedMessages.Count, MAdapter.SelectedCopyableMessages.Count);
                    }
                }
                else
                {
                    MAdapter.context.StartActionMode();
                    // Add cannot meet a duplicate key here, because Remove just returned false for
                    // this Id.
                    MAdapter.SelectedMessages.Add(CurrentModel.Id, CurrentModel);
                    // Only messages with CanCopy (text or call) join SelectedCopyableMessages, so
                    // the second count passed to SetSelectedItemCount can be lower than the first.
                    if (CurrentModel.CanCopy)
                    {
                        MAdapter.SelectedCopyableMessages.Add(CurrentModel.Id, CurrentModel);
                    }
                    MAdapter.context.getActionMode().Title = MAdapter.SelectedMessages.Count.ToString();
                    MAdapter.context.SetSelectedItemCount(MAdapter.SelectedMessages.Count, MAdapter.SelectedCopyableMessages.Count);
                    ItemView.SetBackgroundColor(MAdapter.context.Resources.GetColor(Resource.Color.materialBlue100));
                }
            }
            else
            {
                // Selection starts from empty dictionaries. The flag is toggled rather than set,
                // so when the click handlers pass the adapter's false flag it becomes true.
                MAdapter.SelectedMessages.Clear();
                MAdapter.SelectedCopyableMessages.Clear();
                MAdapter.IsSelectionModeActive = !MAdapter.IsSelectionModeActive;
                MAdapter.context.StartActionMode();
                MAdapter.SelectedMessages.Add(CurrentModel.Id, CurrentModel);
                if (CurrentModel.CanCopy)
                {
                    MAdapter.SelectedCopyableMessages.Add(CurrentModel.Id, CurrentModel);
                }
                ItemView.SetBackgroundColor(MAdapter.context.Resources.GetColor(Resource.Color.materialBlue100));
                MAdapter.context.getActionMode().Title = MAdapter.SelectedMessages.Count.ToString();
                MAdapter.context.SetSelectedItemCount(MAdapter.SelectedMessages.Count, MAdapter.SelectedCopyableMessages.Count);
            }
        }

        protected override void Bind(Message model)
        {
            base.Bind(model);
            // Sets the background now and again on each IsHighlighted change, so a highlight and a
            // selection both show the selection color.
            UpdateBackground(model);
            highlightSub = model.GetBinder<Message, bool>(x => x.IsHighlighted)
                .Subscribe(r => UpdateBackground(model), true);
            if (ForwardMark != null)
            {
                forwardSub = model.GetBinder<Message, bool>(x => x.IsForwarded)
                    .Subscribe(r => ForwardMark.Visibility = r ? ViewStates.Visible : ViewStates.Gone, true);
            }
        }

        /// <summary>
        /// Highlighted or selected rows get the selection color, and any other row gets a null
        /// background, which clears color left on a recycled holder.
        /// </summary>
        private void UpdateBackground(Message model)
        {
            if (model.IsHighlighted || MAdapter.SelectedMessages.ContainsKey(model.Id))
            {
                ItemView.SetBackgroundColor(MAdapter.context.Resources.GetColor(Resource.Color.materialBlue100));
            }
            else
            {
                ItemView.Background = null;
            }
        }

        /// <summary>
        /// Drops this message from both dictionaries and clears its background, without touching
        /// the action mode title or counts.
        /// </summary>
        public void UnselectMessage()
        {
            MAdapter.SelectedMessages.Remove(this.CurrentModel.Id);
            ItemView.Background = null;
            MAdapter.SelectedCopyableMessages.Remove(CurrentModel.Id);
        }

        /// <summary>
        /// True only for the holder's own failed messages, and only when the subclass allows
        /// resending.
        /// </summary>
        private bool NeedResent => CanResend && currentModel.IsOwnSender() && currentModel.DeliveryStatus == DeliveryStatus.Failed;
        protected virtual bool CanResend => true;

        public void OnCreateContextMenu(IContextMenu menu, View v, IContextMenuContextMenuInfo menuInfo)
        {
        }
    }
}
