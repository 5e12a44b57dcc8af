using System;
using System.ComponentModel;

namespace CYNOVIA.Core.Models
{
    public enum FileSystemType
    {
        Local,
        Archive,
        Iso,
        Ftp,
        Sftp
    }

    /// <summary>
    /// One row of a panel listing, whatever provider it comes from. Only IsSelected raises
    /// PropertyChanged, because the panel's checkbox binds to it.
    /// </summary>
    public class FileSystemItem : INotifyPropertyChanged
    {
        private bool _isSelected;

        public string Name { get; set; } = "";
        public string FullPath { get; set; } = "";
        public string Extension { get; set; } = "";
        public long Size { get; set; }
        public long CompressedSize { get; set; }
        public bool IsDirectory { get; set; }
        public bool IsParentLink { get; set; }
        public DateTime? CreationTime { get; set; }
        public DateTime? LastModifiedTime { get; set; }
        public FileSystemType SourceType { get; set; }
        public string FileTypeDescription { get; set; } = "";
        public string IconKey { get; set; } = "";
        public string Permissions { get; set; } = "";

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        /// <summary>
        /// A local file the panel can open in place as an archive.
        /// </summary>
        public bool IsArchive => !IsDirectory && SourceType == FileSystemType.Local && VFS.ArchiveFileSystemProvider.IsArchiveFile(FullPath);

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// 1536 gives "1.5 KB"; values below 1 KB stay in bytes ("512 B").
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB", "PB" };
            double value = bytes;
            int unit = 0;
            while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            return unit == 0 ? $"{bytes} B" : $"{value:0.#} {units[unit]}";
        }
    }

    public class OperationProgress
    {
        public string OperationName { get; set; } = "";
        public string CurrentItemName { get; set; } = "";
        public long TotalBytes { get; set; }
        public long BytesTransferred { get; set; }
        public double SpeedBytesPerSec { get; set; }

        public int Percentage => TotalBytes > 0 ? (int)Math.Clamp(BytesTransferred * 100 / TotalBytes, 0, 100) : 0;

        public string FormattedSpeed => FileSystemItem.FormatBytes((long)SpeedBytesPerSec) + "/s";
    }
}
