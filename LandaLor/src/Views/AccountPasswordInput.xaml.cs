/*
 * Keeps a PasswordBox and a plain TextBox holding the same text and shows one at a time. A hint
 * appears only while the text is empty. Whichever box the user edits copies its text into the
 * other, and the eye button swaps which box is visible.
 */
using System.Windows;
using System.Windows.Controls;

namespace LandaLor.Views
{
    public partial class AccountPasswordInput : UserControl
    {
        /// <summary>
        /// Set while one box is copied into the other, so the change event that the copy raises
        /// returns at once instead of copying back.
        /// </summary>
        private bool _syncing;
        public AccountPasswordInput()
        {
            InitializeComponent();
        }
        public string Placeholder { get => Hint.Text; set { Hint.Text = value; System.Windows.Automation.AutomationProperties.SetName(HiddenPassword, value); System.Windows.Automation.AutomationProperties.SetName(VisiblePassword, value); } }
        public string Password { get => HiddenPassword.Password; set { HiddenPassword.Password = value; } }

        private void Password_Changed(object sender, RoutedEventArgs e)
        {
            // The handler can run while InitializeComponent is still building the tree, before the
            // other box's field is assigned.
            if (_syncing || VisiblePassword == null) return;
            _syncing = true; VisiblePassword.Text = HiddenPassword.Password; Hint.Visibility = Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            _syncing = false;
        }
        private void Visible_Changed(object sender, TextChangedEventArgs e)
        {
            if (_syncing || HiddenPassword == null) return;
            _syncing = true; HiddenPassword.Password = VisiblePassword.Text; Hint.Visibility = Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            _syncing = false;
        }
        private void Toggle_Click(object sender, RoutedEventArgs e)
        {
            var visible = VisiblePassword.Visibility != Visibility.Visible;
            VisiblePassword.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            HiddenPassword.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
            Eye.ToolTip = visible ? "Ẩn mật khẩu" : "Hiện mật khẩu";
            System.Windows.Automation.AutomationProperties.SetName(Eye, Eye.ToolTip?.ToString());
            // Moves focus to the box now shown and puts the caret at the end, so typing continues
            // after the existing text.
            if (visible) { VisiblePassword.Focus(); VisiblePassword.CaretIndex = VisiblePassword.Text.Length; }
            else HiddenPassword.Focus();
        }
        /// <summary>
        /// Setting Password to empty runs Password_Changed, which also empties the visible box and
        /// shows the hint.
        /// </summary>
        public void Clear() { Password = ""; HiddenPassword.Visibility = Visibility.Visible; VisiblePassword.Visibility = Visibility.Collapsed; Eye.ToolTip = "Hiện mật khẩu"; }
    }
}
