/*
 * Holds what the guest screen shows: a state line, a description, a QR image of the payment link
 * and a status that picks the colour of the state line. The three public setters differ only in
 * the status they pass. Each call regenerates the QR image and notifies the bindings of every
 * property at once.
 */
using System.ComponentModel;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Plugin.Ixtano.App.Utils;
using Plugin.Ixtano.App.Wpf.Enums;

namespace Plugin.Ixtano.App.Wpf.Views.GuestScreen
{
    /// <summary>
    /// Состояние экрана гостя: надпись, пояснение и QR-код ссылки на оплату
    /// </summary>
    public sealed class GuestQrCodeViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string State { get; private set; }
        public string Description { get; private set; }
        public BitmapSource QrImage { get; private set; }
        public AccessStatus Status { get; private set; }

        /// <summary>
        /// Derived from Status: Success is green, Fail is red and None is black.
        /// </summary>
        public Brush StateBrush => Status == AccessStatus.Success ? Brushes.Green : Status == AccessStatus.Fail ? Brushes.Red : Brushes.Black;

        public void SetNormalState(string state, string description, string qrValue) => Set(AccessStatus.None, state, description, qrValue);

        public void SetSuccessState(string state, string description, string qrValue) => Set(AccessStatus.Success, state, description, qrValue);

        public void SetFailState(string state, string description, string qrValue) => Set(AccessStatus.Fail, state, description, qrValue);

        private void Set(AccessStatus status, string state, string description, string qrValue)
        {
            Status = status;
            State = state;
            Description = description;
            // The QR image is rebuilt on every call, even when qrValue is unchanged.
            QrImage = QrCodeHelper.GetImage(qrValue);
            // An empty property name tells WPF that every property changed, which also refreshes
            // the computed StateBrush.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }
    }
}
