using System;
using Android.App;
using Android.Content;

namespace iChat
{
	/// <summary>
	/// A waiting dialog with a fixed message; Dispose closes it and may be called more than once.
	/// </summary>
	public class ProgressDialogHolder : IDisposable
	{
		readonly string message;
		ProgressDialog dialog;

		public ProgressDialogHolder(string message)
		{
			this.message = message;
		}

		public void Show(Context context)
		{
			Dispose();
			dialog = ProgressDialog.Show(context, null, message, true, false);
		}

		public void Dispose()
		{
			dialog?.Dismiss();
			dialog = null;
		}
	}
}
