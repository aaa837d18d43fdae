namespace FTPRushCore.Protocol.DropBox.Request
{
    public class ListFolder
    {
        // "" is the root of the Dropbox
        public string path { get; set; }

        /// <summary>
        /// Defaults to the root of the Dropbox.
        /// </summary>
        public ListFolder()
        {
            path = string.Empty;
        }
    }
}
