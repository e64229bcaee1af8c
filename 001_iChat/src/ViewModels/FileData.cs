/*
 * Attachment metadata that round-trips as JSON. ToString serializes the public properties with
 * Json.NET, and FromObject parses such a string back. Message keeps this JSON in TextData and
 * exposes the parsed form as its FileData property.
 */
using Newtonsoft.Json;

namespace iChat.ViewModels
{
    public class FileData
    {
        public long FileId { get; set; }
        public long FileSize { get; set; }
        public string FilePath { get; set; }
        public string FileUrl { get; set; }
        public string FileMime { get; set; }
        public bool Loaded { get; set; }
        public int? PreviewWidth { get; set; }
        public int? PreviewHeight { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }

        public static FileData FromObject(string data)
        {
            return JsonConvert.DeserializeObject<FileData>(data);
        }
    }
}
