/*
 * Row view holder for the call history list. It shows a contact name or number, an icon by contact
 * type, a direction icon, and a status line made of the call kind plus a date label. Multi-select
 * follows the chat holder, but it keys the adapter's selectedCalls by MessageId and drives the
 * fragment's action mode. The date label flows through dateStateHolder: a last-known-date
 * subscription recomputes the state with GetDateState, and DateSubAction rewrites the status text
 * on each change. A tap outside selection mode goes to the static CallClick, which checks call
 * rights and microphone permission before starting a call.
 */
using Android.Content;
using Android.Content.PM;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Support.V4.Content;
using Android.Views;
using Android.Widget;
using iChat.Activities;
using iChat.Adapters;
using iChat.Specifics.ViewHolders;
using iChat.ViewModels;
using Phoera.Binding.Object;
using System;
using System.Collections.Generic;

namespace iChat.ViewHolders
{
    internal class CallViewHolder : GenericMVVMViewHolder<Call>
    {
        /// <summary>
        /// Category of the call's local date compared with the current local day.
        /// </summary>
        private enum DateState
        {
            Today, Yesterday, Other
        }

        /// <summary>
        /// kind and date are joined into tvStatus; Bind sets kind, and DateSubAction sets date.
        /// </summary>
        private string date = "";
        private string kind = "";
        private ImageView ivIcon, ivStatusIcon;
        private TextView tvName, tvStatus;
        /// <summary>
        /// Both fields get the same constructor argument; selection code uses CAdapter and
        /// CallClick uses _adapter.
        /// </summary>
        private CallListAdapter CAdapter;
        private readonly CallListAdapter _adapter;

        private BindingSubscription<string> nameSubscription;
        private BindingSubscription<bool> selSubscription;
        private BindingSubscription<DateTime> onlineSubscription;
        private BindingSubscription<DateTime> dateSub;
        private BindingSubscription<CallViewHolder.DateState> dateStateSub;
        /// <summary>
        /// Every value change runs DateSubAction, which rewrites the date label and the status text.
        /// </summary>
        private BindableHolder<CallViewHolder.DateState> dateStateHolder = new BindableHolder<CallViewHolder.DateState>();

        /// <summary>
        /// Handed to PermissionRequestOwner and compared again in the permission callback.
        /// </summary>
        private const int REQUEST_PERM_AUDIO = 0;

        public CallViewHolder(View itemView, CallListAdapter adapter) : base(itemView)
        {
            CAdapter = adapter;
            ivIcon = itemView.FindViewById<ImageView>(Resource.Id.iv_chat_list_img);
            ivStatusIcon = itemView.FindViewById<ImageView>(Resource.Id.iv_call_list_status);
            tvName = itemView.FindViewById<TextView>(Resource.Id.tv_call_list_name);
            tvStatus = itemView.FindViewById<TextView>(Resource.Id.tv_call_list_status);

            itemView.Click += (s, e) => ShortClickDefault();
            ItemView.LongClick += (s, e) => LongClickDefault();

            _adapter = adapter;
        }

        /// <summary>
        /// In selection mode this toggles the call. Deselecting clears the background and either
        /// ends the action mode at zero or shows the new count. Selecting adds the call and colors
        /// the row.
        /// </summary>
        public void SelectMessage(bool isSelectionModeActive)
        {
            if (isSelectionModeActive)
            {
                if (CAdapter.selectedCalls.Remove(CurrentModel.MessageId))
                {
                    ItemView.Background = null;
                    if (CAdapter.selectedCalls.Count == 0)
                    {
                        CAdapter.fragment.FinishActionMode();
                    }
                    else
                    {
                        CAdapter.fragment.getActionMode().Title = CAdapter.selectedCalls.Count.ToString();
                    }
                }
                else
                {
                    CAdapter.fragment.StartActionMode();
                    CAdapter.selectedCalls.Add(CurrentModel.MessageId, CurrentModel);
                    CAdapter.fragment.getActionMode().Title = CAdapter.selectedCalls.Count.ToString();
                    ItemView.SetBackgroundColor(CAdapter.fragment.Resources.GetColor(Resource.Color.materialBlue100));
                }
            }
            else
            {
                // When the click handlers pass the adapter's own false flag, this turns selection
                // mode on and makes this call the first selected item.
                CAdapter.isSelectionModeActive = !CAdapter.isSelectionModeActive;
                CAdapter.fragment.StartActionMode();
                CAdapter.selectedCalls.Add(CurrentModel.MessageId, CurrentModel);
                CAdapter.fragment.getActionMode().Title = CAdapter.selectedCalls.Count.ToString();
                ItemView.SetBackgroundColor(CAdapter.fragment.Resources.GetColor(Resource.Color.materialBlue100));
            }
        }

        public void UnselectMessage()
        {
            CAdapter.selectedCalls.Remove(CurrentModel.MessageId);
            ItemView.Background = null;
        }

        private void ShortClickDefault()
        {
            // A null adapter counts as not being in selection mode, so the tap goes straight to
            // CallClick.
            if (CAdapter?.isSelectionModeActive ?? false)
            {
                SelectMessage(CAdapter.isSelectionModeActive);
            }
            else
            {
                CallClick();
            }
        }

        private void LongClickDefault()
        {
            if (CAdapter != null)
            {
                SelectMessage(CAdapter.isSelectionModeActive);
            }
        }

        /// <summary>
        /// Today shows the local time and Yesterday shows a fixed word. Anything else shows the
        /// local short date. The whole status line is then rebuilt from kind and the new label.
        /// </summary>
        private void DateSubAction(CallViewHolder.DateState s)
        {
            switch (s)
            {
                case CallViewHolder.DateState.Today:
                    this.date = this.currentModel.CallDate.ToLocalTime().ToShortTimeString();
                    break;
                case CallViewHolder.DateState.Yesterday:
                    this.date = "Вчера";
                    break;
                default:
                    this.date = this.currentModel.CallDate.ToLocalTime().ToShortDateString();
                    break;
            }
            tvStatus.Text = kind + date;
        }

        /// <summary>
        /// With no model the result is Other. Example: a call at 23:50 on the previous day, checked
        /// at 00:10, gives Yesterday, and a call two days back gives Other. Other cannot change as
        /// days pass, so dateSub is disposed at that point and recomputation stops.
        /// </summary>
        private CallViewHolder.DateState GetDateState()
        {
            if (this.currentModel == null)
            {
                return DateState.Other;
            }
            var date = this.currentModel.CallDate.ToLocalTime();
            var now = DateTime.Now.Date;
            if (now.Date == date.Date)
            {
                return DateState.Today;
            }
            if (now.Date.AddDays(-1.0) == date.Date)
            {
                return DateState.Yesterday;
            }
            this.dateSub?.DisposeAndNull(ref this.dateSub);
            return DateState.Other;
        }

        protected override void Bind(Call model)
        {
            base.Bind(model);

            // dateStateSub is made before the date subscriptions below, so any value they push
            // into dateStateHolder reaches DateSubAction.
            dateStateSub = dateStateHolder.Subscribe(DateSubAction, true);
            // Selected picks between two selector drawables, and the selectedCalls check right
            // after sets the background again.
            selSubscription = model.GetBinder<Call, bool>(x => x.Selected).Subscribe(v =>
            {
                ItemView.SetBackgroundResource(v ? Resource.Drawable.callSelector : Resource.Drawable.chatSelector);
            }, true);
            // Comparing with true treats a null adapter or a null dictionary as not selected.
            if (CAdapter?.selectedCalls?.ContainsKey(model.MessageId) == true)
            {
                ItemView.SetBackgroundColor(CAdapter.fragment.Resources.GetColor(Resource.Color.materialBlue100));
            }
            else
            {
                ItemView.Background = null;
            }
            //Пользователь
            if (model.Internal)
            {
                // Internal calls take the name from the contact subscription. SipContact entries
                // get the green icon; both branches register the same date subscription.
                nameSubscription = ChatApplication.GetContactNameSubscription(model.Id, v => tvName.Text = v, true);
                ContactType contactExist = ChatApplication.GetContactType(model.Id);
                if (contactExist == ContactType.SipContact)
                {
                    ivIcon.SetImageResource(Resource.Drawable.ic_contact_icon_green_36dp);
                    dateSub = ChatApplication.GetLastKnownDateSubscription(l => dateStateHolder.Value = GetDateState(), false);
                }
                else
                {
                    ivIcon.SetImageResource(Resource.Drawable.ic_contact_icon_24dp);
                    dateSub = ChatApplication.GetLastKnownDateSubscription(l => dateStateHolder.Value = GetDateState(), false);
                }
            }
            //Внешний контакт
            else
            {
                // External calls show the raw number with the plain contact icon.
                dateSub = ChatApplication.GetLastKnownDateSubscription(l => dateStateHolder.Value = GetDateState(), false);
                tvName.Text = model.Number;
                ivIcon.SetImageResource(Resource.Drawable.ic_contact_icon_24dp);
            }

            // Any type other than Incoming or Outgoing is shown as missed, with the name in red.
            // The status text joins the call kind and the date label; DateSubAction refreshes it
            // when the label changes, e.g. after midnight.
            switch (model.CallType)
            {
                case CallType.Incoming:
                    ivStatusIcon.SetImageResource(Resource.Drawable.ic_baseline_call_received_18px);
                    tvName.SetTextColor(ItemView.Context.Resources.GetColor(Resource.Color.textColorPrimary));
                    kind = "Входящий | ";
                    break;
                case CallType.Outgoing:
                    ivStatusIcon.SetImageResource(Resource.Drawable.ic_baseline_call_made_18px);
                    tvName.SetTextColor(ItemView.Context.Resources.GetColor(Resource.Color.textColorPrimary));
                    kind = "Исходящий | ";
                    break;
                default:
                    ivStatusIcon.SetImageResource(Resource.Drawable.ic_baseline_call_missed_18px);
                    tvName.SetTextColor(ItemView.Context.Resources.GetColor(Resource.Color.materialRedA200));
                    kind = "Пропущенный | ";
                    break;
            }
            tvStatus.Text = kind + date;
        }

        /// <summary>
        /// Releases every subscription from Bind, so a recycled holder no longer writes into views
        /// for the old call.
        /// </summary>
        public override void Unbind()
        {
            base.Unbind();
            nameSubscription?.DisposeAndNull(ref nameSubscription);
            selSubscription?.DisposeAndNull(ref selSubscription);
            onlineSubscription?.DisposeAndNull(ref onlineSubscription);
            dateStateSub?.DisposeAndNull(ref dateStateSub);
            dateSub?.DisposeAndNull(ref dateSub);
        }

        private void CallClick()
        {
            // Uses the fragment's activity as the permission owner, falls back to the view's
            // context, and passes null if neither implements IPermissionRequestOwner.
            CallClick(ItemView.Context, currentModel, _adapter?.fragment?.Activity as IPermissionRequestOwner ?? ItemView.Context as IPermissionRequestOwner);
        }

        /// <summary>
        /// Internal contacts need auth ToMe, and external numbers need CanMakeExtCalls. The dialog
        /// or the permission callback starts the call with the model later.
        /// </summary>
        internal static void CallClick(Context context, Call modelToCall, IPermissionRequestOwner permissions)
        {
            if (modelToCall.Internal)
            {
                if (ChatApplication.GetContactAuth(modelToCall.Id) != UserAuth.ToMe)
                {
                    Android.Widget.Toast.MakeText(context, "Данный пользователь не добавлен в ваш контакт лист", ToastLength.Short).Show();
                    return;
                }
            }
            else
            {
                if (!ChatApplication.CanMakeExtCalls)
                {
                    Android.Widget.Toast.MakeText(context, "Вы не можете совершать внешние звонки", ToastLength.Long).Show();
                    return;
                }
            }
            // Shared by the dialog's positive button and the permission callback. Internal calls
            // start by contact Id and external calls start by Number.
            void YesHandler(object sender, Android.Content.DialogClickEventArgs e)
            {
                if (modelToCall.Internal)
                {
                    CallActivity.StartCall(context, modelToCall.Id);
                }
                else
                {
                    CallActivity.StartCall(context, modelToCall.Number);
                }
            }
            if (ContextCompat.CheckSelfPermission(context, Android.Manifest.Permission.RecordAudio) != Permission.Granted)
            {
                // No dialog is shown here. If the user grants the permission, the call starts
                // directly in YesHandler without a confirmation. Only the first result is
                // checked, because a single permission is requested.
                permissions.RequestPermission(REQUEST_PERM_AUDIO, (requestCode, perms, grantResults) =>
                {
                    if (grantResults.Length > 0 && grantResults[0] == Permission.Granted && requestCode == REQUEST_PERM_AUDIO)
                        YesHandler(null, null);
                }, Android.Manifest.Permission.RecordAudio);
                return;
            }

            // With the microphone permission already granted, a themed dialog asks for
            // confirmation first, and Cancel does nothing.
            var builder = new Android.App.AlertDialog.Builder(new ContextThemeWrapper(context, Resource.Style.AlertDialogTheme));
            builder.SetPositiveButton("Вызов", YesHandler)
                .SetNegativeButton("Отмена", (s, ee) => { })
                .SetMessage("Начать аудиовызов");
            var alert = builder.Create();
            alert.Show();
            // Dialog buttons exist only after Show, so their colors are set afterwards.
            alert.GetButton((int)DialogButtonType.Negative).SetTextColor(context.Resources.GetColor(Resource.Color.textColorSecondary));
            alert.GetButton((int)DialogButtonType.Positive).SetTextColor(context.Resources.GetColor(Resource.Color.textColorSecondary));
        }
    }
}
