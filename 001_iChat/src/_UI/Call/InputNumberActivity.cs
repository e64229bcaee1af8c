/*
 * Shows a phone-style dial pad and starts a voice call to the number typed into it. OnCreate binds
 * the views, sets up the toolbar and inflates twelve keys into a grid. Each key writes into the
 * input field through AddCharacter or deletes around the cursor. Pressing the call card first
 * needs microphone permission: if it is missing, the permission is requested and
 * OnRequestPermissionsResult starts the call once it is granted; otherwise CallActivity.StartCall
 * gets the field's text at once.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.Content;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using iChat.Activities;
using Console = System.Console;

namespace iChat._UI.Call
{
    [Activity(Label = "InputNumberActivity",ScreenOrientation = ScreenOrientation.Portrait)]
    public class InputNumberActivity : AppLockableActivity
    {
        /// <summary>
        /// The three arrays are parallel: index i gives a key's main label, its Cyrillic letter
        /// line and its Latin letter line. The grid lays them out in that order, three per row.
        /// </summary>
        private String[] numbers = new String[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "*", "0", "del" };
        /// <summary>
        /// Index 10, the 0 key, holds "+", which is shown larger and matches the character its long
        /// press inserts.
        /// </summary>
        private String[] ru = new String[] { "", "абвг", "деёжз", "ийкл", "мноп", "рсту", "фхцч", "шщъы", "ьэюя", "", "+", "" };
        private String[] en = new String[] { "", "abc", "def", "ghi", "jkl", "mno", "pqrs", "tuv", "wxyz", "", "", "" };
        private GridLayout gridLayout;
        private TextView tvName;
        private EditText tvInput;
        private CardView btCall;

        private Android.Support.V7.Widget.Toolbar toolbar;

        /// <summary>
        /// Request code sent back to OnRequestPermissionsResult, used to tell the microphone
        /// request apart.
        /// </summary>
        private const int REQUEST_PERM_AUDIO = 4;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            try
            {
                SetContentView(Resource.Layout.activity_input_number);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

            tvInput = FindViewById<EditText>(Resource.Id.tvInputNumber);
            tvName = FindViewById<TextView>(Resource.Id.nameTextView);
            btCall = FindViewById<CardView>(Resource.Id.cv_call);

            // Keeps the system keyboard from opening when the field gets focus, so input comes
            // from the grid keys while the cursor and selection still work.
            tvInput.ShowSoftInputOnFocus = false;

            InitToolbar();
            InitKeyboard();
            btCall.Click += (s, e) =>
            {
                // The permission is checked on every press, so a permission revoked later is asked
                // for again, and the call is then left to OnRequestPermissionsResult.
                if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.RecordAudio) !=
                    Android.Content.PM.Permission.Granted)
                {
                    RequestPermissions(new String[]{Android.Manifest.Permission.RecordAudio}, REQUEST_PERM_AUDIO);
                    return;
                }


                CallActivity.StartCall(this, tvInput.Text);
            };
        }

        public override void OnRequestPermissionsResult(int requestCode,
            string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            // Only the first result is read, matching the single permission requested; the call
            // uses the field's text as it is when the answer arrives.
            if (grantResults.Length > 0 && grantResults[0] == Android.Content.PM.Permission.Granted)
            {
                switch (requestCode)
                {
                    case REQUEST_PERM_AUDIO:
                        CallActivity.StartCall(this, tvInput.Text);
                        break;
                }
            }
            else
            {
                switch (requestCode)
                {
                    case REQUEST_PERM_AUDIO:
                        Toast.MakeText(this, "Без доступа к микрофону невозможно позвонить", ToastLength.Long).Show();
                        break;
                }
            }

            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        private void InitKeyboard()
        {
            gridLayout = FindViewById<GridLayout>(Resource.Id.nam);
            for (var i = 0; i < numbers.Length; i++)
            {

                var lInflater = (LayoutInflater)GetSystemService(Context.LayoutInflaterService);
                var view = lInflater.Inflate(Resource.Layout.layout_number, gridLayout, false);

                var tv = view.FindViewById<TextView>(Resource.Id.tv_number);
                var tvRu = view.FindViewById<TextView>(Resource.Id.tv_ru);
                var tvEn = view.FindViewById<TextView>(Resource.Id.tv_en);

                // The column is i % 3, so keys 2, 5, 8 and 11 form the right column and get no
                // right margin; every key keeps a 3-pixel bottom gap.
                if (i % 3 != 2)
                {
                    var param = (GridLayout.LayoutParams) view.LayoutParameters;
                    param.SetMargins(0, 0, 3, 3);
                }
                else
                {
                    var param = (GridLayout.LayoutParams)view.LayoutParameters;
                    param.SetMargins(0, 0, 0, 3);
                }

                // A C# for loop shares one i across iterations, so without this copy every handler
                // would read i == 12 and index past the arrays.
                int finalI = i;
                view.Click += delegate (object s, EventArgs e)
                {
                    if (!numbers[finalI].Equals("del"))
                    {
                        AddCharacter(numbers[finalI]);
                        return;
                    }
                    // With a selection, the selected range is removed and the cursor stays at its
                    // start, e.g. "12345" with 2..4 selected becomes "125" with the cursor at 2.
                    // Without one, the character before the cursor goes, e.g. cursor 3 in "12345"
                    // gives "1245" with the cursor at 2. At position 0 nothing changes.
                    var cursorPosition = tvInput.SelectionStart;
                    if (tvInput.SelectionStart != tvInput.SelectionEnd)
                    {
                        string str = tvInput.Text.Substring(0, tvInput.SelectionStart);
                        if (tvInput.SelectionEnd != tvInput.Text.Length)
                            str += tvInput.Text.Substring(tvInput.SelectionEnd);
                        tvInput.Text = str;
                    }
                    else if (tvInput.SelectionStart > 0)
                    {
                        string str = tvInput.Text.Substring(0, tvInput.SelectionStart - 1);
                        cursorPosition--;
                        if (tvInput.SelectionEnd != tvInput.Text.Length)
                            str += tvInput.Text.Substring(tvInput.SelectionEnd);
                        tvInput.Text = str;
                    }
                    // Min keeps the cursor inside the new text.
                    tvInput.SetSelection(System.Math.Min(tvInput.Text.Length, cursorPosition));

                };

                tv.Text = numbers[i];
                tvRu.Text = ru[i];
                tvEn.Text = en[i];
                // The 0 key hides its Latin line, enlarges the "+" hint and inserts "+" on a long
                // press.
                if (numbers[i].Equals("0"))
                {
                    tvEn.Visibility = ViewStates.Gone;
                    tvRu.TextSize = 20;
                    view.LongClick += View_LongClick;
                }

                gridLayout.AddView(view);
            }
        }

        /// <summary>
        /// Replaces the current selection, or inserts at the cursor, with dat and moves the cursor
        /// past it, e.g. "123" with the cursor at 1 and dat "9" becomes "1923" with the cursor at
        /// 2.
        /// </summary>
        public void AddCharacter(String dat)
        {
            string str = "";
            var cursorPosition = tvInput.SelectionStart;
            str = tvInput.Text.Substring(0, tvInput.SelectionStart);
            str += dat;
            if (tvInput.SelectionEnd != tvInput.Text.Length)
                str += tvInput.Text.Substring(tvInput.SelectionEnd);
            tvInput.Text = str;
            tvInput.SetSelection(cursorPosition + dat.Length);
        }

        private void View_LongClick(object sender, View.LongClickEventArgs e)
        {
            AddCharacter("+");
        }

        private void InitToolbar()
        {
            toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);
            SupportActionBar.Title = "Телефон";
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetDisplayShowHomeEnabled(true);
        }
        /// <summary>
        /// The toolbar's up arrow acts like the back button.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                OnBackPressed();
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }

    }
}
