using CYNOVIA.Core.Models;
using CYNOVIA.Core.VFS;

namespace DaldeNor.Controls
{
    /// <summary>
    /// One panel tab; Path defaults to the C: drive root until set.
    /// </summary>
    public class PanelTabItem
    {
        public string Title { get; set; } = "Tab";
        public string Path { get; set; } = "C:\\";
        public IFileSystemProvider Provider { get; set; }
        public ConnectionProfile Profile { get; set; }
    }
}
