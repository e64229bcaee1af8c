/*
 * Request outcomes carry a success flag and error text; renames add the new name.
 */
namespace iChat
{
    public abstract class RequestResult
    {
        public bool Success { get; set; }

        public string ErrorMsg { get; set; }
    }

    public sealed class RenameResult : RequestResult
    {
        public string NewName { get; set; }
    }
}
