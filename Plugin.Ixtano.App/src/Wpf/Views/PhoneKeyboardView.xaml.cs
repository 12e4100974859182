/*
 * Numeric keypad window for a guest's phone number. Digit buttons append their caption to the
 * text, and the back-arrow button removes the last character. OK and Cancel hand control to the
 * caller's callbacks, which must also close the window, since neither handler closes it.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Plugin.Ixtano.App.Wpf.Views
{
    /// <summary>
    /// Цифровая клавиатура для ввода телефона гостя
    /// </summary>
    public partial class PhoneKeyboardView : Window
    {
        private Action<string> _onOk;
        private Action _onCancel;

        public PhoneKeyboardView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Создаёт окно: OK передаёт набранный телефон (может быть пустым), Отмена вызывает onCancel
        /// </summary>
        public static Window Generator(string title, string message, Action<string> onOk, Action onCancel)
        {
            var view = new PhoneKeyboardView { Title = title, _onOk = onOk, _onCancel = onCancel };
            view.HeaderText.Text = title;
            view.MessageText.Text = message;
            return view;
        }

        private void OnDigit(object sender, RoutedEventArgs e)
        {
            // Every keypad button must have a string as its Content, or this cast throws.
            var key = (string)((Button)e.OriginalSource).Content;
            var text = PhoneText.Text;
            // Example: "99890" followed by ← gives "9989"; ← on empty text leaves it empty.
            PhoneText.Text = key == "←" ? (text.Length > 0 ? text.Substring(0, text.Length - 1) : text) : text + key;
        }

        /// <summary>
        /// Only spaces at the ends are trimmed; the length and format of the number are not
        /// checked.
        /// </summary>
        private void OnOk(object sender, RoutedEventArgs e) => _onOk(PhoneText.Text.Trim());

        private void OnCancel(object sender, RoutedEventArgs e) => _onCancel();
    }
}
