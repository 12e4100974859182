/*
 * Window that displays the guest-screen QR view model; Generator stretches it over a non-primary
 * monitor when one is found.
 */
using System.Windows;
using Awesome.Iiko.ViewSession.Helpers;

namespace Plugin.Ixtano.App.Wpf.Views.GuestScreen
{
    /// <summary>
    /// QR-код оплаты на экране гостя (не основном мониторе)
    /// </summary>
    public partial class GuestQrCodeView : Window
    {
        public GuestQrCodeViewModel Model { get; } = new GuestQrCodeViewModel();

        public GuestQrCodeView()
        {
            InitializeComponent();
            // Bindings read from Model, which is created together with the window and never
            // replaced.
            DataContext = Model;
        }

        /// <summary>
        /// Создаёт окно во весь экран гостя
        /// </summary>
        public static Window Generator()
        {
            var view = new GuestQrCodeView();
            var screen = ScreenHelper.GetScreen(item => !item.Primary);
            // When no non-primary screen is found, the window keeps the placement set in its XAML.
            if (screen != null)
            {
                // Manual startup location is needed for Left and Top to take effect.
                view.WindowStartupLocation = WindowStartupLocation.Manual;
                view.Left = screen.Bounds.Left;
                view.Top = screen.Bounds.Top;
                view.Width = screen.Bounds.Width;
                view.Height = screen.Bounds.Height;
            }
            return view;
        }
    }
}
