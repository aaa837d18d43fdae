/*
 * Holds one directory-listing entry's attributes; only IsSelected raises change notifications, so
 * changes to the other properties do not reach a bound view.
 */
using FluentFTP;
using System;

namespace FTPRushCore.Models
{
    public class RushFileInfo : BaseModel
    {
        private bool _isSelected = false;

        public string Name     { get; set; } = string.Empty;
        public long   Size     { get; set; }
        public long   AllocationSize { get; set; }
        public DateTime LastWriteTime { get; set; } = DateTime.MinValue;
        public DateTime LastAccessTime { get; set; } = DateTime.MinValue;
        public DateTime CreationTime { get; set; } = DateTime.MinValue;
        public bool   Dir          { get; set; }
        public string MD5 { get; set; } = string.Empty;
        public string ID { get; set; } = string.Empty;
        /// <summary>
        /// A public field rather than a property, so it stays outside the change-notification path.
        /// </summary>
        public ImageType ImageType = ImageType.None;
        public bool   ManualAdd { get; set; } = false;

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                SetProperty(ref _isSelected, value);
            }
        }
    }
}
