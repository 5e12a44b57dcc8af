using System.Windows.Controls;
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

    /// <summary>
    /// The two file panels side by side with a splitter between them.
    /// </summary>
    public partial class DualPanelControl : UserControl
    {
        public FilePanelControl LeftPanel => LeftPanelControl;
        public FilePanelControl RightPanel => RightPanelControl;

        public DualPanelControl()
        {
            InitializeComponent();
        }
    }
}
