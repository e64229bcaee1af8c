using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Phoera.Binding;

namespace iChat.Utils
{
	/// <summary>
	/// A running file transfer of one message, kept by message id so a rebound row can find it
	/// again. Its events are raised on the UI thread; a finished task is forgotten.
	/// </summary>
	public class LoadingTask
	{
		static readonly ConcurrentDictionary<long, LoadingTask> tasks = new ConcurrentDictionary<long, LoadingTask>();

		readonly CancellationTokenSource cancel = new CancellationTokenSource();

		public long Id { get; }
		public bool IsUploading { get; }
		public float ProgressValue { get; private set; }

		public event Action<long, bool, long> OnDone;
		public event Action<float> OnProgress;
		public event Action<bool, string> OnError;

		LoadingTask(long id, bool isUploading)
		{
			Id = id;
			IsUploading = isUploading;
		}

		public static LoadingTask GetForId(long id) => tasks.TryGetValue(id, out var task) ? task : null;

		/// <summary>
		/// Runs the work with its progress, done(id, size) and error(message) callbacks.
		/// </summary>
		public static LoadingTask StartTask(Func<Action<float>, Action<long, long>, Action<string>, CancellationToken, Task> work, long id, bool isUploading = false)
		{
			var task = tasks[id] = new LoadingTask(id, isUploading);
			ShowService();
			Task.Run(async () =>
			{
				try
				{
					await work(task.Progress, task.Done, task.Error, task.cancel.Token);
				}
				catch (Exception)
				{
					task.Error(task.cancel.IsCancellationRequested ? "Передача отменена" : "Ошибка передачи файла");
				}
			});
			return task;
		}

		public void Cancel() => cancel.Cancel();

		// LoadingService shows the data transfer notification while any transfer runs.
		static void ShowService()
		{
			var intent = new Android.Content.Intent(ChatApplication.CurrentApp, typeof(iChat._UI.LoadingService));
			if (tasks.IsEmpty)
				ChatApplication.CurrentApp.StopService(intent);
			else
				ChatApplication.CurrentApp.StartService(intent);
		}

		void Progress(float value)
		{
			ProgressValue = value;
			UIThreadDispatcher.Dispatch(() => OnProgress?.Invoke(value));
		}

		void Done(long id, long size)
		{
			tasks.TryRemove(Id, out _);
			ShowService();
			UIThreadDispatcher.Dispatch(() => OnDone?.Invoke(id, IsUploading, size));
		}

		void Error(string message)
		{
			tasks.TryRemove(Id, out _);
			ShowService();
			UIThreadDispatcher.Dispatch(() => OnError?.Invoke(IsUploading, message));
		}
	}
}
