/*
 * Request bodies for uploading, creating folders and renaming. Property names are lowercase so
 * they serialize as the same JSON field names, and every field is nullable.
 */
using System.Collections.Generic;

namespace FTPRushCore.Protocol.GoogleDrive.Request
{
    public class UploadFile
    {
        public string? name { get; set; }

        public IList<string>? parents { get; set; }
    }

    public class CreateFolder
    {

        public string? name { get; set; }

        public string? mimeType { get; set; }

        public IList<string>? parents { get; set; }
    }

    public class RenameFile
    {
        public string? name { get; set; }

        public IList<string>? parents { get; set; }
    }
}
