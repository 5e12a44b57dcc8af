using System.Windows.Input;
using DaldeNor.Controls;

namespace DaldeNor
{
    public partial class MainWindow
    {
        private void WireNetwork(FilePanelControl panel)
        {
        }

        private bool HandleNetworkKey(Key key, bool shift) => false;

        private void OpenSshForActiveTab(TerminalControl terminal)
        {
        }
    }
}
