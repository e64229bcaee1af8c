/*
 * Shows the call list and lets the user select calls in a contextual action mode and delete them.
 * The fragment is itself the ActionMode callback. StartActionMode starts a mode only when none is
 * active, and OnCreateActionMode stores it. FinishActionMode and OnDestroyActionMode clear the
 * adapter's selection and the highlighted rows. Deleting goes through a confirmation dialog and
 * removes the calls from Storage and from ChatApplication.Calls.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Support.V4.App;
using Java.Interop;
using Java.Lang;
using iChat._UI.Main.Search;
using iChat.ViewModels;
using iChat.ViewHolders;
using Android.Support.V7.Widget.Helper;
using iChat.Adapters;


namespace iChat.Fragments
{
    public class CallListFragment : BaseFragment, ActionMode.ICallback {
		CallListAdapter adapter;
		LinearLayoutManager layoutManager;
		View rootView;
		RecyclerView recyclerView;
		ActionMode actionMode;

        public override int IconRes => Resource.Drawable.ic_add_call;

        public override int Color => Resource.Color.tab_third;

        public override string SearchAction => "CallsDefault";

        public override void OnFabClick()
        {
            var intent = new Intent(Context, typeof(SearchActivity));
            // The FAB opens search in a call-from-contacts mode rather than the fragment's own
            // SearchAction, and with ExpandSearch off.
            intent.PutExtra("SearchAction", "CallsFromContactList");
            intent.PutExtra("ExpandSearch", false);
            StartActivity(intent);
        }
        public event Action OnRelease;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) {
			rootView = inflater.Inflate(Resource.Layout.abc_list, container, false);
			recyclerView = rootView.FindViewById<RecyclerView>(Resource.Id.abc_list_recycler_view);
			layoutManager = new LinearLayoutManager(Context);
			recyclerView.SetLayoutManager(layoutManager);

			adapter = new CallListAdapter(this);
            recyclerView.SetAdapter(adapter);
            return rootView;
        }



        public override void OnPause() 
		{
			base.OnPause();
			OnRelease?.Invoke();
		}
        public override void OnResume()
        {
            base.OnResume();
            // Returns to the top only when the list is already near it: a first visible position
            // of 3 jumps to 0, while position 12 keeps its place.
            if (adapter.ItemCount > 0 && layoutManager.FindFirstVisibleItemPosition() < 5)
                recyclerView.ScrollToPosition(0);
        }

        public ActionMode getActionMode() {return this.actionMode;}

		public void FinishActionMode() 
		{
			if (adapter != null) 
			{
                actionMode?.Finish();
                adapter?.selectedCalls.Clear();
				adapter.isSelectionModeActive = false;

				// Only on-screen holders are unselected here; the loop runs from the first to the
				// last visible adapter position.
				for (int i = layoutManager.FindFirstVisibleItemPosition(); i <= layoutManager.FindLastVisibleItemPosition(); i++) 
				{
					(recyclerView.FindViewHolderForAdapterPosition (i) as CallViewHolder)?.UnselectMessage();
				}
				actionMode = null;
			}

		}

		public void StartActionMode() 
		{
			if (this.actionMode == null)
				this.Activity.StartActionMode(this);

		}

		public bool OnActionItemClicked(ActionMode mode, IMenuItem item) {
            AlertDialog.Builder d = new AlertDialog.Builder(new ContextThemeWrapper(Context, Resource.Style.AlertDialogStyle));
            d.SetPositiveButton("Да", (s, ee) => {
                // The selection is copied first because the Clear below and FinishActionMode empty
                // the same dictionary that DeleteCalls needs.
                var selectedCalls = adapter.selectedCalls.Values.ToList<Call>();
				adapter.selectedCalls.Clear();
				FinishActionMode();
				DeleteCalls(selectedCalls);  
            });
            d.SetNegativeButton("Отмена", (s, ee) => { });
            d.SetMessage("Удалить выбранные звонки?");
            AlertDialog alert = d.Create();
            // The buttons are coloured only after Show because AlertDialog creates them when the
            // dialog is shown.
            alert.Show();
            alert.GetButton((int)DialogButtonType.Negative).SetTextColor(Resources.GetColor(Resource.Color.tab_third));
            alert.GetButton((int)DialogButtonType.Positive).SetTextColor(Resources.GetColor(Resource.Color.tab_third));

            return true;
		}

		public void DeleteCalls(List<Call> list) 
		{
			// An empty list touches neither storage nor the in-memory list.
			if (list.Count > 0)
			{
                // Storage deletes by each call's MessageId; the same Call objects are then removed
                // from ChatApplication.Calls.
                Storage.DeleteCalls(from s in list select s.MessageId);
				
				foreach (Call call in list) 
					ChatApplication.Calls.Remove(call);
			}
		}

		public bool OnCreateActionMode(ActionMode mode, IMenu menu) {
			this.actionMode = mode;
			MenuInflater inflater = mode.MenuInflater;
			inflater.Inflate(Resource.Menu.call_cab_menu, menu);
			return true;
		}

		public void OnDestroyActionMode(ActionMode mode) {
			
			FinishActionMode();
		}

		public bool OnPrepareActionMode(ActionMode mode, IMenu menu) {
			// Returning false tells Android the menu was not changed.
			return false;
		}
    }
}
