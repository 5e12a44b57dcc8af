using System.Windows;

namespace DaldeNor.Dialogs
{
    /// <summary>
    /// Asks for one line of text; InputText holds it once ShowDialog returns true.
    /// </summary>
    public partial class InputDialog : Window
    {
        public string InputText => TxtInput.Text;

        public InputDialog(string title, string prompt, string defaultText = "")
        {
            InitializeComponent();
            Title = title;
            TxtPrompt.Text = prompt;
            TxtInput.Text = defaultText;
            Loaded += (s, e) =>
            {
                TxtInput.Focus();
                TxtInput.SelectAll();
            };
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
