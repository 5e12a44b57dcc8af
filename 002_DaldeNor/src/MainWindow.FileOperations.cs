using System.Threading.Tasks;
using System.Windows.Input;
using DaldeNor.Controls;

namespace DaldeNor
{
    public partial class MainWindow
    {
        private void WireFileOperations(FilePanelControl panel)
        {
        }

        private Task<bool> HandleFileKeyAsync(Key key, bool shift) => Task.FromResult(false);
    }
}
