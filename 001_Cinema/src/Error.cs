using System.Windows.Forms;

namespace Cinema {
    /// <summary>
    /// Модуль обработки ошибок.
    /// </summary>
    public static class Error {
    }
}
