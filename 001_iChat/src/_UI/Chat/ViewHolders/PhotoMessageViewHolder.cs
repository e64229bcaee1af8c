/*
 * Shows a photo message in the chat list and handles downloading, uploading and opening its file.
 * Bind picks a load state from the message's file data and from any running LoadingTask for its
 * id, then sizes the image view from the stored preview dimensions. LoadImageAsync then decodes
 * the message's embedded preview, blurs it until the full file is on the device and subscribes to
 * later bitmap changes. Taps go to LoadFileClick, which starts a download through the static
 * StartLoading, cancels an upload or opens the saved file. Progress and completion reach the views
 * through the task events wired in SubToTask, and Unbind cancels the pending load and detaches
 * those events so a recycled holder stops updating for the old message.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Support.V4.Content;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using iChat.Utils;
using iChat.Utils.CustomViews;
using iChat.ViewHolders;
using iChat.ViewModels;
using Phoera.Binding.Object;
using static iChat.Utils.StorageUsage;
using Path = System.IO.Path;

namespace iChat._UI.Chat.ViewHolders
{
	using Message = iChat.ViewModels.Message;
	class PhotoMessageViewHolder : BaseMessageViewHolder, IRepliable
	{
		ImageView ivPhoto;
		CircleProgressBar pbLoad;
		ImageView ivLoadIcon;
		BindingSubscription<Bitmap> imageSubscription;
		/// <summary>
		/// Current state of the file: Default (not on the device), Loading, Uploading or Loaded. It
		/// decides what a tap does and which icon shows.
		/// </summary>
		LoadStatus loadStatus;
		/// <summary>
		/// Created anew on each Bind and cancelled in Unbind, to stop LoadImageAsync for a message
		/// the holder no longer shows.
		/// </summary>
		CancellationTokenSource source;
		/// <summary>
		/// The task whose events this holder is subscribed to; SubToTask sets it and UnsubToTask
		/// clears it.
		/// </summary>
		LoadingTask currentTask;

		bool IRepliable.CanReply => CanReply;

		/// <summary>
		/// Resend and copy are turned off for photo messages.
		/// </summary>
		protected override bool CanResend => false;
		protected override bool CanCopy => false;
		

		public View Container { get; }

		public View Indicator { get; }

		public PhotoMessageViewHolder(View itemView) : base(itemView)
		{
			View container = itemView.FindViewById(Resource.Id.container);
			View indicator = itemView.FindViewById(Resource.Id.status);
			Container = container;
			Indicator = indicator;
			ivPhoto = itemView.FindViewById<ImageView>(Resource.Id.ivPhoto);
			pbLoad = itemView.FindViewById<CircleProgressBar>(Resource.Id.pbLoad);
			ivLoadIcon = itemView.FindViewById<ImageView>(Resource.Id.ivLoadIcon);

			ivPhoto.Click += (s, e) =>
			{
				// In selection mode a tap goes to message selection instead of loading or opening
				// the file.
				if (MAdapter.IsSelectionModeActive)
				{
					SelectMessage(true);
					return;
				}

				LoadFileClick();
			};
			ivPhoto.LongClick += (s, e) => { SelectMessage(MAdapter.IsSelectionModeActive); };
		}

		async Task LoadImageAsync(Message model, CancellationToken cancellation)
		{
			try
			{
				var loadStatus = this.loadStatus;
				// With no cached bitmap, the embedded BinData is decoded off the UI thread and its
				// size saved as the preview dimensions. The message is then stored again so later
				// binds can size the view before decoding.
				if (model.CachedBitmap == null)
				{
					var bmp = await Task.Run(() => BitmapFactory.DecodeByteArray(model.BinData, 0, model.BinData.Length));
					var tmp = bmp;
					model.FileData.PreviewHeight = tmp.Height;
					model.FileData.PreviewWidth = tmp.Width;
					model.UpdateTextData();
					await Task.Run(() => Storage.AddMessage(model.SenderId, model.ChatId, model.Text,
							model.DeliveryStatus, model.SentDate, model.BinData, model.TextData, model.Type,
							model.ServerId, model.Id, forwarded: model.IsForwarded));
					cancellation.ThrowIfCancellationRequested();
					// The sharp preview is kept only when the file is on the device (Loaded) or
					// being sent (Uploading); otherwise the cached bitmap is a blurred copy.
					if (this.loadStatus == LoadStatus.Loaded || this.loadStatus == LoadStatus.Uploading)
					{
						model.CachedBitmap = tmp;
					}
					else
					{
						var render = Android.Renderscripts.RenderScript.Create(ItemView.Context);
						model.CachedBitmap = await Task.Run(() => ImageUtils.blurRenderScript(render, tmp, 5), cancellation);
					}

				}
				// Stops here if Unbind ran during an await; the exception is caught below and the
				// view is not touched.
				cancellation.ThrowIfCancellationRequested();

				var screenSize = ImageUtils.GetScreenSize(ItemView.Context);
				// Taller images get a third of the screen height and wider ones half the screen
				// width, with the other side scaled to keep the aspect ratio. E.g. a 1200x1600
				// bitmap on a 1080x1920 screen gives a scale of 2.5 and a 480x640 view.
				if (model.CachedBitmap.Height > model.CachedBitmap.Width)
				{
					var scale = model.CachedBitmap.Height / (screenSize.Y / 3.0);
					ivPhoto.LayoutParameters.Height = (int)(screenSize.Y / 3.0);
					ivPhoto.LayoutParameters.Width = (int)(model.CachedBitmap.Width / scale);
				}
				else
				{
					var scale = model.CachedBitmap.Width / (screenSize.X / 2.0);
					ivPhoto.LayoutParameters.Width = (int)(screenSize.X / 2.0);
					ivPhoto.LayoutParameters.Height = (int)(model.CachedBitmap.Height / scale);
				}
				// Sets the bitmap through a binding on CachedBitmap, so a later assignment, such
				// as the resized bitmap from a finished download, also reaches ivPhoto; Unbind
				// disposes it.
				imageSubscription = CurrentModel.GetBinder(m => m.CachedBitmap).Subscribe(v =>
				{
					ivPhoto.SetImageBitmap(v);
				}, true);
			}
			catch (OperationCanceledException) { }
			catch { }
		}

		protected override async void Bind(Message model)
		{
			base.Bind(model);

			// A new token for each bind; Unbind cancelled the previous one.
			source = new CancellationTokenSource();

			rlMessageContainer.SetBackgroundResource(IsFromMe() ? Resource.Drawable.bubble_out : Resource.Drawable.bubble_in);
			if (!model.FileData.Loaded)
			{
				// A running task for this message id means a transfer is in progress: with no
				// server id yet the message is still being sent, otherwise it is downloading.
				var currentTask = LoadingTask.GetForId(model.Id);
				if (currentTask != null)
				{
					if (model.ServerId == 0)
						loadStatus = LoadStatus.Uploading;
					else
						loadStatus = LoadStatus.Loading;
					SubToTask(currentTask);
				}
				else
				{
					loadStatus = LoadStatus.Default;
				}
			}
			else
			{
				try
				{
					// A file marked as loaded but missing from disk, or whose check throws, resets
					// the message to not loaded and saves that, so it can be downloaded again.
					if (File.Exists(model.FileData.FilePath))
					{
						loadStatus = LoadStatus.Loaded;
					}
					else
					{
						model.FileData.FilePath = "";
						model.FileData.Loaded = false;
						model.UpdateTextData();
						Storage.AddMessage(model.SenderId, model.ChatId, model.Text,
							model.DeliveryStatus, model.SentDate, model.BinData, model.TextData, model.Type, model.ServerId, model.Id, forwarded: model.IsForwarded);
						loadStatus = LoadStatus.Default;
					}
				}
				catch
				{
					model.FileData.FilePath = "";
					model.FileData.Loaded = false;
					model.UpdateTextData();
					Storage.AddMessage(model.SenderId, model.ChatId, model.Text,
						model.DeliveryStatus, model.SentDate, model.BinData, model.TextData, model.Type, model.ServerId, model.Id, forwarded: model.IsForwarded);
					loadStatus = LoadStatus.Default;
				}
			}


			switch (loadStatus)
			{
				case LoadStatus.Default:
					ivLoadIcon.SetImageResource(Resource.Drawable.load_24dp);
					pbLoad.Visibility = ViewStates.Visible;
					ivLoadIcon.Visibility = ViewStates.Visible;
					pbLoad.Progress = 0;
					break;
				case LoadStatus.Loading:
					pbLoad.StartAnimation(AnimationUtils.LoadAnimation(ItemView.Context, Resource.Animation.inf_rotate_ccw));
					pbLoad.Visibility = ViewStates.Visible;
					// currentTask here is the field set by SubToTask above, so the bar resumes at
					// the progress already reached.
					pbLoad.Progress = currentTask.ProgressValue;
					ivLoadIcon.Visibility = ViewStates.Visible;
					ivLoadIcon.SetImageResource(Resource.Drawable.load_24dp);
					break;
				case LoadStatus.Uploading:
					pbLoad.StartAnimation(AnimationUtils.LoadAnimation(ItemView.Context, Resource.Animation.inf_rotate_ccw));
					pbLoad.Visibility = ViewStates.Visible;
					pbLoad.Progress = currentTask.ProgressValue;
					ivLoadIcon.Visibility = ViewStates.Visible;
					ivLoadIcon.SetImageResource(Resource.Drawable.upload_24dp);
					break;
				default:
					ivLoadIcon.Visibility = ViewStates.Gone;
					pbLoad.Visibility = ViewStates.Gone;
					break;
			}

			// The stored preview dimensions size the view at once, before LoadImageAsync finishes
			// decoding, using the same rule as there.
			if (model?.FileData?.PreviewWidth.HasValue == true && model?.FileData?.PreviewHeight.HasValue == true)
			{
				int pw = model.FileData.PreviewWidth.Value, ph = model.FileData.PreviewHeight.Value;
				var screenSize = ImageUtils.GetScreenSize(ItemView.Context);
				if (ph > pw)
				{
					var scale = ph / (screenSize.Y / 3.0);
					ivPhoto.LayoutParameters.Height = (int)(screenSize.Y / 3.0);
					ivPhoto.LayoutParameters.Width = (int)(pw / scale);
				}
				else
				{
					var scale = pw / (screenSize.X / 2.0);
					ivPhoto.LayoutParameters.Width = (int)(screenSize.X / 2.0);
					ivPhoto.LayoutParameters.Height = (int)(ph / scale);
				}
			}

			await LoadImageAsync(model, source.Token);
		}

		public override void Unbind()
		{
			base.Unbind();
			ivPhoto.SetImageDrawable(null);
			// Cancelling first makes an in-flight LoadImageAsync stop at its next check instead of
			// writing into a view now bound to another message.
			source?.Cancel();
			if (currentTask != null) UnsubToTask(currentTask);
			imageSubscription?.Dispose();
			imageSubscription = null;
			pbLoad.ClearAnimation();
		}

		void LoadFileClick()
		{
			switch (loadStatus)
			{
				case LoadStatus.Default:
					// Without storage permission, the request goes to the adapter's activity with
					// code 5 and nothing starts; the user taps again after granting it.
					if (ContextCompat.CheckSelfPermission(ItemView.Context, Android.Manifest.Permission.WriteExternalStorage) != Android.Content.PM.Permission.Granted)
					{
						((Android.App.Activity)MAdapter.context).RequestPermissions(new[]{
							Android.Manifest.Permission.WriteExternalStorage,
							Android.Manifest.Permission.ReadExternalStorage
						}, 5);
						return;
					}
					loadStatus = LoadStatus.Loading;
					pbLoad.StartAnimation(AnimationUtils.LoadAnimation(ItemView.Context, Resource.Animation.inf_rotate_ccw));
					pbLoad.Visibility = ViewStates.Visible;
					// StartLoading writes the file itself; this holder only follows the task's
					// events.
					SubToTask(StartLoading(CurrentModel));
					ivLoadIcon.SetImageResource(Resource.Drawable.cancel_24dp);
					break;
				case LoadStatus.Uploading:
					currentTask?.Cancel();
					break;
				// Opens the local file in another app through a FileProvider URI. The MIME type
				// comes from the stored value, then from the file name, then from the extension.
				case LoadStatus.Loaded:
					ivLoadIcon.Visibility = ViewStates.Invisible;
					pbLoad.Visibility = ViewStates.Invisible;
					pbLoad.Progress = 0;
					try
					{
						if (File.Exists(CurrentModel.FileData.FilePath))
						{
							Intent intent = new Intent(Intent.ActionView);
							intent.SetDataAndType(FileProvider.GetUriForFile(ItemView.Context, ItemView.Context.PackageName, new Java.IO.File(CurrentModel.FileData.FilePath)),
								CurrentModel.FileData.FileMime ?? Java.Net.URLConnection.GuessContentTypeFromName(CurrentModel.FileData.FilePath) ?? MimeTypeMap.GetMimeType(Path.GetExtension(CurrentModel.FileData.FilePath)));
							intent.AddFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission);
							intent.AddFlags(ActivityFlags.NewTask);
							ItemView.Context.StartActivity(intent);
						}
						else
						{
							// The file is gone, so the download icon is shown again.
							ivLoadIcon.SetImageResource(Resource.Drawable.load_24dp);
							pbLoad.Visibility = ViewStates.Visible;
							ivLoadIcon.Visibility = ViewStates.Visible;
							pbLoad.Progress = 0;
						}
					}
					catch (System.Exception)
					{
						Toast.MakeText(ItemView.Context, "Не удалось открыть файл", ToastLength.Short).Show();
					}
					break;
			}
		}


		/// <summary>
		/// UnsubToTask must remove these handlers before the holder is reused, because the task can
		/// outlive the binding.
		/// </summary>
		public void SubToTask(LoadingTask task)
		{
			task.OnDone += Task_OnDone;
			task.OnProgress += Task_OnProgress;
			task.OnError += Task_OnError;
			currentTask = task;
		}

		public void UnsubToTask(LoadingTask task)
		{
			task.OnDone -= Task_OnDone;
			task.OnProgress -= Task_OnProgress;
			task.OnError -= Task_OnError;
			currentTask = null;
		}

		void Task_OnError(bool isUploading, string msg)
		{
			// Upload failures show no toast; download failures show the task's message. Both
			// return the holder to Default so the next tap retries.
			if (!isUploading) Toast.MakeText(ItemView.Context, msg, ToastLength.Short).Show();
			loadStatus = LoadStatus.Default;
			ivLoadIcon.SetImageResource(Resource.Drawable.load_24dp);
			pbLoad.Progress = 0;
			pbLoad.ClearAnimation();
		}

		void Task_OnProgress(float progress)
		{
			pbLoad.Progress = progress;
		}

		/// <summary>
		/// Both branches mark the file Loaded and hide the indicators; after a download the image
		/// is also refreshed from CachedBitmap.
		/// </summary>
		async void Task_OnDone(long arg1, bool isUploading, long arg3)
		{
			if (isUploading)
			{
				loadStatus = LoadStatus.Loaded;
				ivLoadIcon.Visibility = ViewStates.Invisible;
				pbLoad.Visibility = ViewStates.Invisible;
				pbLoad.Progress = 0;
			}
			else
			{
				loadStatus = LoadStatus.Loaded;
				ivLoadIcon.Visibility = ViewStates.Invisible;
				pbLoad.Visibility = ViewStates.Invisible;
				pbLoad.Progress = 0;
				ivPhoto.SetImageBitmap(CurrentModel.CachedBitmap);
			}
		}

		/// <summary>
		/// Being static, it holds only the message and the path, not the holder. Bind later finds
		/// the task through LoadingTask.GetForId with the same message id.
		/// </summary>
		public static LoadingTask StartLoading(Message model)
		{
			var destDir = Path.Combine(Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDownloads).AbsolutePath, "iChat");
			Directory.CreateDirectory(destDir);

			// The target name comes from the message text; an existing file gets a counter, e.g.
			// photo.jpg, then photo(1).jpg, then photo(2).jpg.
			var fileName = Path.GetFileName(model.Text ?? "");
			var path = Path.Combine(destDir, fileName);
			int i = 1;
			while (File.Exists(path))
			{
				var filePath = Path.GetFileNameWithoutExtension(fileName);
				var fileExt = Path.GetExtension(fileName);
				path = Path.Combine(destDir, $"{filePath}({i}){fileExt}");
				i++;
			}

			// The task body reports progress through p, completion through d with the message id
			// and the written length, and failures through e with a message.
			var loadingTask = LoadingTask.StartTask(async (p, d, e, ct) =>
			{
				using (var file = new FileStream(path, FileMode.Create, FileAccess.Write))
				{
					try
					{
						bool result = await ChatClient.DownloadFileAsync(file, model.Text, model.FileData.FileId, model.ChatId, model.FileData.FileSize, model.SenderId, (c, s) =>
						{
							// Turns bytes into a percentage, e.g. 512 of 2048 gives 25.0.
							var progVal = (float)(c / ((double)s / (double)100));
							p(progVal);
							return true;
						});
						if (result)
						{
							d(model.Id, file.Length);
						}
						else
						{
							e("Ошибка загрузки файла");
						}
					}
					catch (ChatClient.TransferException te)
					{
						e(te.Message);
					}
					catch (Exception)
					{
						e("Ошибка загрузки файла");
					}

					return;
				}
			}, id: model.Id);

			// These handlers sit on the task itself, not on any holder: a finished file is
			// recorded on the message and a failed one is deleted.
			loadingTask.OnDone += (arg1, arg2, arg3) =>
			{
				Task_OnDone1(arg1, arg2, arg3, model, path);
			};
			loadingTask.OnError += (arg1, arg2) =>
			{
				File.Delete(path);
			};

			return loadingTask;
		}

		/// <summary>
		/// Marks the message as loaded at rpath, builds a smaller preview from the downloaded image
		/// and stores it as BinData. The image is decoded with sampling near half the screen width,
		/// rotated by its orientation data, resized and compressed as JPEG at quality 25.
		/// </summary>
		static async void Task_OnDone1(long arg1, bool arg2, long arg3, Message model, string rpath)
		{
			model.FileData.FilePath = rpath;
			model.FileData.Loaded = true;
			model.UpdateTextData();
			MemoryStream ms = null;
			try
			{
				var screenSize = ImageUtils.GetScreenSize(ChatApplication.CurrentApp);
				int height = (int)(screenSize.X / 2.0);
				int width = (int)(screenSize.X / 2.0);
				var bmp = await Task.Run(() =>
				{
					var dat = ImageUtils.ReadBitmapDimensions(rpath);
					// E.g. a 4000x3000 photo on a 1080-wide screen gives a width of 540 and a
					// height of 405; each side is at least 100.
					height = (int)Math.Max(dat.Height * screenSize.X / 2.0 / dat.Width, 100);
					width = (int)Math.Max(screenSize.X / 2.0, 100);
					Bitmap tmp = ImageUtils.DecodeSampledBitmapFromPath(rpath, width, height);
					Bitmap roated = ImageUtils.ModifyOrientation(tmp, rpath);
					// ModifyOrientation may return the same bitmap; the original is recycled only
					// when a separate rotated copy came back.
					if (tmp != roated)
					{
						tmp.Recycle();
					}
					return roated;
				});
				Bitmap fullBmp = bmp;
				try
				{
					model.CachedBitmap = await Task.Run(() => ImageUtils.getResizedBitmap(fullBmp, width, height, true));

					ms = new MemoryStream();
					await model.CachedBitmap.CompressAsync(Bitmap.CompressFormat.Jpeg, 25, ms);
				}
				finally
				{
					// The full bitmap is recycled unless the resize returned it as the cached
					// bitmap.
					if (model.CachedBitmap != fullBmp) fullBmp.Recycle();
				}
			}
			catch
			{
				GC.Collect();
			}

			// If no JPEG stream was created, the existing BinData is stored again, so the record
			// keeps its preview.
			await Task.Run(() => Storage.AddMessage(model.SenderId, model.ChatId, model.Text,
				model.DeliveryStatus, model.SentDate, ms == null ? model.BinData : ms.ToArray(), model.TextData, model.Type, model.ServerId, model.Id, forwarded: model.IsForwarded));
			ms?.Dispose();
			GC.Collect();
		}

		void StopLoading()
		{
		}
	}
}
