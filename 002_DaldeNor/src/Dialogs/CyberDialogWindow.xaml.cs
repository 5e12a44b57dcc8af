using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace DaldeNor.Dialogs
{
    /// <summary>
    /// Picks how a message dialog is shown.
    /// </summary>
    public enum CyberDialogType
    {
        Info,
        Warning,
        Error,
        Question
    }

    /// <summary>
    /// Picks which buttons a dialog shows.
    /// </summary>
    public enum CyberDialogButtons
    {
        Ok,
        OkCancel,
        YesNo
    }
}
