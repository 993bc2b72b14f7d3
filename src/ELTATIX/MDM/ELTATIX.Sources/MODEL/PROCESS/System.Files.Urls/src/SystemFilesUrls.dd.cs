/*
 * Pairs a file id with its URL in System.Files.Urls results.
 */
#nullable enable

namespace ELTATIX.Sources.MODEL
{
    public class FileUrl
    {
        public string FileId { get; set; } = null!;
        public string Url { get; set; } = null!;
    }
}
