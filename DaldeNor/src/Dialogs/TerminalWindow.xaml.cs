/*
 * Hosts a terminal control in its own window, marked as detached. The control's close request
 * closes the window. Its dock request is passed on through DockRequested before the window closes.
 */
using System;
using System.Windows;

namespace DaldeNor.Dialogs
{
    public partial class TerminalWindow : Window
    {
        public Controls.TerminalControl Terminal => WindowTerminal;

        public event Action? DockRequested;

        public TerminalWindow()
        {
            InitializeComponent();
            WindowTerminal.IsDetached = true;
            
            WindowTerminal.CloseRequested += () => Close();
            WindowTerminal.DockRequested += () =>
            {
                DockRequested?.Invoke();
                Close();
            };
        }
    }
}
