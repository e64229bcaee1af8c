/*
 * Binds a file message row and follows that message's transfer through LoadingTask. Bind
 * subscribes to a task that is still running for the message's local id, and Unbind drops it, so a
 * recycled row does not follow another message. A tap cancels the transfer, opens a file that is
 * on disk, asks for storage permission or starts a download. ShowState turns currentTask and the
 * on-disk check into the icon and the progress bar.
 */
using System;
using System.IO;
using Android.Content;
using Android.Support.V4.Content;
using Android.Views;
using Android.Widget;
using iChat.Utils;
using iChat.Utils.CustomViews;
using iChat.ViewHolders;
using iChat.ViewModels;
using static iChat.Utils.StorageUsage;

namespace iChat._UI.Chat.ViewHolders
{
	using Message = iChat.ViewModels.Message;
	/// <summary>
	/// File message row: name and size, a tap downloads the file (or cancels the transfer) and
	/// opens it once it is on disk.
	/// </summary>
	class FileMessageViewHolder : BaseMessageViewHolder, IRepliable
	{
		readonly TextView tvFileName;
		readonly TextView tvFileSize;
		readonly ImageView ivLoadIcon;
		readonly CircleProgressBar pbLoad;
		LoadingTask currentTask;

		public View Container { get; }
		public View Indicator { get; }
		bool IRepliable.CanReply => CanReply;

		protected override bool CanResend => false;

		public FileMessageViewHolder(View itemView) : base(itemView)
		{
			Container = itemView.FindViewById(Resource.Id.container);
			Indicator = itemView.FindViewById(Resource.Id.status);
			tvFileName = itemView.FindViewById<TextView>(Resource.Id.tvFileName);
			tvFileSize = itemView.FindViewById<TextView>(Resource.Id.tvFileSize);
			ivLoadIcon = itemView.FindViewById<ImageView>(Resource.Id.ivLoadIcon);
			pbLoad = itemView.FindViewById<CircleProgressBar>(Resource.Id.pbLoad);
			ivLoadIcon.Click += (s, e) =>
			{
				if (MAdapter.IsSelectionModeActive)
					SelectMessage(true);
				else
					LoadFileClick();
			};
		}

		protected override void Bind(Message model)
		{
			base.Bind(model);
			tvFileName.Text = model.Text;
			tvFileSize.Text = FormatSize(model.FileData.FileSize);
			// A transfer started earlier keeps running in LoadingTask's id-keyed table while the
			// row scrolls away, so a rebound row picks it up again here, and ShowState restores
			// its progress.
			var task = LoadingTask.GetForId(model.Id);
			if (task != null)
				SubToTask(task);
			ShowState();
		}

		public override void Unbind()
		{
			base.Unbind();
			if (currentTask != null)
				UnsubToTask(currentTask);
		}

		/// <summary>
		/// Uses binary units with at most one decimal: 500 gives "500 Б", 1536 gives "1.5 КБ" and
		/// 2621440 gives "2.5 МБ". The decimal separator follows the current culture.
		/// </summary>
		static string FormatSize(long size)
		{
			if (size < 1024)
				return size + " Б";
			if (size < 1024 * 1024)
				return (size / 1024.0).ToString("0.#") + " КБ";
			return (size / 1024.0 / 1024.0).ToString("0.#") + " МБ";
		}

		/// <summary>
		/// Both the flag and the file are checked, so a file marked as loaded but removed from disk
		/// shows the load icon again, and a tap downloads it anew.
		/// </summary>
		bool IsLoaded => CurrentModel.FileData.Loaded && File.Exists(CurrentModel.FileData.FilePath);

		void ShowState()
		{
			pbLoad.Visibility = currentTask != null ? ViewStates.Visible : ViewStates.Gone;
			pbLoad.Progress = currentTask?.ProgressValue ?? 0;
			ivLoadIcon.SetImageResource(currentTask != null ? Resource.Drawable.cancel_24dp : IsLoaded ? Resource.Drawable.file_24dp : Resource.Drawable.load_24dp);
		}

		void LoadFileClick()
		{
			if (currentTask != null)
			{
				// Only cancels the token; the row resets when the task later raises its done or
				// error event.
				currentTask.Cancel();
				return;
			}
			if (IsLoaded)
			{
				OpenFile();
				return;
			}
			// Without write permission the request is made and nothing starts, so the user taps
			// again once permission is granted.
			if (ContextCompat.CheckSelfPermission(ItemView.Context, Android.Manifest.Permission.WriteExternalStorage) != Android.Content.PM.Permission.Granted)
			{
				((Android.App.Activity)MAdapter.context).RequestPermissions(new[] { Android.Manifest.Permission.WriteExternalStorage, Android.Manifest.Permission.ReadExternalStorage }, 5);
				return;
			}
			SubToTask(PhotoMessageViewHolder.StartLoading(CurrentModel));
			ShowState();
		}

		void OpenFile()
		{
			try
			{
				var path = CurrentModel.FileData.FilePath;
				var intent = new Intent(Intent.ActionView);
				// The content URI uses the package name as the provider authority. The mime type
				// comes from the message, or else from the file extension, and an unknown
				// extension gives application/octet-stream.
				intent.SetDataAndType(FileProvider.GetUriForFile(ItemView.Context, ItemView.Context.PackageName, new Java.IO.File(path)),
					CurrentModel.FileData.FileMime ?? MimeTypeMap.GetMimeType(Path.GetExtension(path)));
				intent.AddFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.NewTask);
				ItemView.Context.StartActivity(intent);
			}
			catch (Exception)
			{
				Toast.MakeText(ItemView.Context, "Не удалось открыть файл", ToastLength.Short).Show();
			}
		}

		void SubToTask(LoadingTask task)
		{
			task.OnDone += Task_OnDone;
			task.OnProgress += Task_OnProgress;
			task.OnError += Task_OnError;
			currentTask = task;
		}

		void UnsubToTask(LoadingTask task)
		{
			task.OnDone -= Task_OnDone;
			task.OnProgress -= Task_OnProgress;
			task.OnError -= Task_OnError;
			currentTask = null;
		}

		void Task_OnProgress(float progress) => pbLoad.Progress = progress;

		void Task_OnDone(long id, bool isUploading, long size)
		{
			UnsubToTask(currentTask);
			ShowState();
		}

		void Task_OnError(bool isUploading, string message)
		{
			// Only failed downloads show a toast; an upload error just resets the row.
			if (!isUploading)
				Toast.MakeText(ItemView.Context, message, ToastLength.Short).Show();
			UnsubToTask(currentTask);
			ShowState();
		}
	}
}
