/*
 * Shows a modal message dialog and reports which answer was clicked. CyberMessageBox builds a
 * CyberDialogWindow whose icon comes from the dialog type. Its buttons come from the given answer
 * labels or, when none are given, from the button set. Open picks an owner and blocks in
 * ShowDialog until the window closes. Each click stores the button's position in ChosenIndex and
 * sets DialogResult, which closes the window. The caller gets that index back, or -1 if the window
 * was closed another way.
 */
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

namespace DaldeNor.Dialogs
{
    /// <summary>
    /// The application's message dialog: an icon by type and one button per answer. ChosenIndex
    /// is the index of the answer clicked, or -1 when the window was closed without one.
    /// </summary>
    public partial class CyberDialogWindow : Window
    {
        public int ChosenIndex { get; private set; } = -1;

        public CyberDialogWindow(string message, string title, CyberDialogType type, CyberDialogButtons buttons = CyberDialogButtons.Ok, params string[] answers)
        {
            InitializeComponent();
            Title = title;
            TxtTitle.Text = title;
            TxtMessage.Text = message;
            TxtIcon.Text = type switch
            {
                CyberDialogType.Warning => "⚠️",
                CyberDialogType.Error => "⛔",
                CyberDialogType.Question => "❓",
                _ => "ℹ️"
            };
            // Given answers override the button set, so Ask can pass Ok and still show its own
            // labels. With YesNo and no answers, "Ano" is index 0 and "Ne" is index 1.
            if (answers.Length == 0)
            {
                answers = buttons switch
                {
                    CyberDialogButtons.OkCancel => new[] { "OK", "Zrušit" },
                    CyberDialogButtons.YesNo => new[] { "Ano", "Ne" },
                    _ => new[] { "OK" }
                };
            }
            for (int i = 0; i < answers.Length; i++)
            {
                // Copies the loop counter so each handler keeps its own index; capturing i
                // directly would give every button answers.Length.
                int index = i;
                // With a single answer, the same button is both the default and the cancel button.
                var button = new Button
                {
                    Content = answers[i],
                    MinWidth = 90,
                    Margin = new Thickness(8, 0, 0, 0),
                    IsDefault = i == 0,
                    IsCancel = i == answers.Length - 1,
                    Style = TryFindResource("GlowButtonStyle") as Style
                };
                button.Click += (s, e) =>
                {
                    ChosenIndex = index;
                    // Setting DialogResult closes the modal window; only the first answer yields
                    // true.
                    DialogResult = index == 0;
                };
                ButtonsPanel.Children.Add(button);
            }
            // Starts fully transparent and fades in over 150 ms once loaded.
            Opacity = 0;
            Loaded += (s, e) => BeginAnimation(OpacityProperty, new DoubleAnimation(1, System.TimeSpan.FromMilliseconds(150)));
        }
    }

    public static class CyberMessageBox
    {
        /// <summary>
        /// A null owner falls back to the visible main window, or none at start.
        /// </summary>
        private static int Open(Window? owner, CyberDialogWindow dialog)
        {
            owner ??= Application.Current?.MainWindow;
            // A hidden owner is not used; the dialog is centred on screen instead.
            if (owner != null && owner.IsVisible) dialog.Owner = owner;
            else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dialog.ShowDialog();
            return dialog.ChosenIndex;
        }

        public static int Ask(Window? owner, string message, string title, CyberDialogType type, params string[] answers) =>
            Open(owner, new CyberDialogWindow(message, title, type, CyberDialogButtons.Ok, answers));

        public static void Show(Window? owner, string message, string title, CyberDialogType type) =>
            Open(owner, new CyberDialogWindow(message, title, type, CyberDialogButtons.Ok));

        /// <summary>
        /// Yes is index 0, while closing without a choice gives -1, which reads as false.
        /// </summary>
        public static bool Confirm(Window? owner, string message, string title, CyberDialogType type) =>
            Open(owner, new CyberDialogWindow(message, title, type, CyberDialogButtons.YesNo)) == 0;
    }
}
