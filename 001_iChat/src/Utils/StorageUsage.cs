using System.Collections.Generic;

namespace iChat.Utils
{
	public static class StorageUsage
	{
		/// <summary>
		/// Mime type by file extension (with or without the dot), for files the platform cannot
		/// name; unknown extensions give a generic binary type.
		/// </summary>
		public static class MimeTypeMap
		{
			static readonly Dictionary<string, string> types = new Dictionary<string, string>
			{
				["jpg"] = "image/jpeg",
				["jpeg"] = "image/jpeg",
				["png"] = "image/png",
				["gif"] = "image/gif",
				["bmp"] = "image/bmp",
				["webp"] = "image/webp",
				["txt"] = "text/plain",
				["pdf"] = "application/pdf",
				["doc"] = "application/msword",
				["docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
				["xls"] = "application/vnd.ms-excel",
				["xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
				["zip"] = "application/zip",
				["mp3"] = "audio/mpeg",
				["mp4"] = "video/mp4",
				["apk"] = "application/vnd.android.package-archive",
			};

			public static string GetMimeType(string extension)
			{
				var key = (extension ?? "").TrimStart('.').ToLowerInvariant();
				return types.TryGetValue(key, out var type) ? type : "application/octet-stream";
			}
		}
	}
}
