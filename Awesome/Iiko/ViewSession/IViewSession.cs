using System;
using System.Windows;

namespace Awesome.Iiko.ViewSession
{
    /// <summary>
    /// Сессия показа окон плагина.
    /// </summary>
    public interface IViewSession
    {
        /// <summary>
        /// Создаёт окно генератором, показывает его и возвращает управление, когда окно закрыто.
        /// </summary>
        void ShowView(Func<Window> generator);

        /// <summary>
        /// Закрывает показанное окно.
        /// </summary>
        void Close();
    }
}
