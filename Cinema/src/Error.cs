using System.Windows.Forms;

namespace Cinema {
    /// <summary>
    /// Модуль обработки ошибок.
    /// </summary>
    public static class Error {
        public static void Show(string text) {
            Log.Show(text, "Error");
        }
    }
}
