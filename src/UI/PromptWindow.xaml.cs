/*
 * Modal single-line input dialog that can only be created through Ask, because the constructor is
 * private. Ask fills the labels, shows either the text box or the password box, focuses that box
 * once the window has loaded, and blocks in ShowDialog.
 */
using System.Windows;
using System.Windows.Input;

namespace GuluPet.UI
{
    public partial class PromptWindow : Window
    {
        private PromptWindow()
        {
            InitializeComponent();
        }

        public string Value
        {
            get
            {
                // Whichever input is visible decides the result, so password mode returns the
                // masked text and never the text box.
                if (ValuePassword.Visibility == Visibility.Visible) return ValuePassword.Password;
                return ValueBox.Text;
            }
        }

        /// <summary>弹出输入框，点击确定返回文本，取消返回 null。</summary>
        public static string Ask(Window owner, string title, string message, bool password = false, string initial = "")
        {
            var w = new PromptWindow { Owner = owner };
            w.TitleText.Text = title;
            w.MessageText.Text = message;
            if (password)
            {
                w.ValueBox.Visibility = Visibility.Collapsed;
                w.ValuePassword.Visibility = Visibility.Visible;
                w.ValuePassword.Password = initial ?? "";
            }
            else
            {
                w.ValueBox.Text = initial ?? "";
            }
            w.Loaded += (s, e) =>
            {
                if (password) w.ValuePassword.Focus();
                else { w.ValueBox.Focus(); w.ValueBox.SelectAll(); }
            };
            // Setting DialogResult closes the dialog. True yields the entered text, and any other
            // close, including the title bar button, yields null.
            return w.ShowDialog() == true ? w.Value : null;
        }

        private void Ok_Click(object sender, RoutedEventArgs e) { DialogResult = true; }
        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Enter confirms and Escape cancels from anywhere in the window, just like the two
            // buttons.
            if (e.Key == Key.Enter) { DialogResult = true; e.Handled = true; }
            else if (e.Key == Key.Escape) { DialogResult = false; e.Handled = true; }
        }
    }
}
