using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace Cinema {
    /// <summary>
    /// Модуль системных сообщений для пользователя. Выводит строки из каталога в заголовок программы, ожидает выполнения 
    /// заданного метода (задача) и выводит заготовленную строку выполнения.
    /// </summary>
    public static class Quest {
        /// <summary>
        /// Очередь сообщений.
        /// </summary>
        static List<string> Quests = new List<string>();
        /// <summary>
        /// Метод, вызываемый после сообщения.
        /// </summary>
        static Action Handler;
        /// <summary>
        /// Внешняя ширина каталога сообщений.
        /// </summary>
        static int Width = 250;
        /// <summary>
        /// Форма, на которой помещается каталог сообщений.
        /// </summary>
        static Form QuestForm;
        /// <summary>
        /// Элемент управления: каталог сообщений.
        /// </summary>
        static Label caption;
        /// <summary>
        /// Добавить сообщение.
        /// </summary>
        /// <param name="line">Текст сообщения</param>
        public static void Add(string line) {
            Quests.Add(line);
        }
        /// <summary>
        /// Очистить очередь сообщений.
        /// </summary>
        public static void Clear() {
            Quests.Clear();
        }

        public static void Show(Control parent, Action handler) {
            Handler = handler;
            // Each Show builds a new label and form, replacing the references to any earlier ones.
            caption = new Label();
            caption.AutoSize = false;
            caption.TextAlign = ContentAlignment.MiddleCenter;
            caption.Anchor = AnchorStyles.None;
            caption.BackColor = SystemColors.Control;
            caption.Location = new Point(0, 0);
            // The label spans the full catalogue width and is one text line high; its text starts
            // empty.
            caption.Size = new Size(Width, 15);
            caption.Name = "caption";
            caption.Text = "";

            QuestForm = new Form();
            // Width plus 25 leaves room for the window frame around the 250-wide label, giving a
            // 275 by 70 window.
            QuestForm.Size = new Size(Width + 25, 70);
            // Equal minimum, maximum and size fix the window at that size even though the border
            // style is sizable.
            QuestForm.MinimumSize = new Size(Width + 25, 70);
            QuestForm.MaximumSize = new Size(Width + 25, 70);
            QuestForm.Controls.Add(caption);
            // Without a control box the window shows no close button, so the user cannot dismiss
            // it from the title bar.
            QuestForm.ControlBox = false;
            QuestForm.FormBorderStyle = FormBorderStyle.SizableToolWindow;
        }
    }
}
