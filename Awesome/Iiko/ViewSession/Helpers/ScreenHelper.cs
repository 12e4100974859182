using System;
using System.Linq;
using System.Windows.Forms;

namespace Awesome.Iiko.ViewSession.Helpers
{
    /// <summary>
    /// Поиск мониторов.
    /// </summary>
    public static class ScreenHelper
    {
        /// <summary>
        /// Первый монитор, подходящий под условие, или null.
        /// </summary>
        public static Screen GetScreen(Func<Screen, bool> predicate) => Screen.AllScreens.FirstOrDefault(predicate);
    }
}
