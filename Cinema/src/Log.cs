/*
 * Keeps a program-wide in-memory list of text lines. Nothing here writes it out or trims it, so it
 * grows until Clear is called. The Show overloads append the text first, then show a modal
 * MessageBox and return the button the user chose. The four Level_ flags start true and are not
 * read by any method here.
 */
using System.Collections.Generic;
using System.Linq;

using System.Windows.Forms;


namespace Cinema
{
    /// <summary>
    /// Болтозвон
    /// </summary>
    public static class Log
    {
        private static List<string> log = new List<string>();

        public static bool Level_binary = true;
        public static bool Level_transit = true;
        public static bool Level_method = true;
        public static bool Level_process = true;
        

        public static void Add(string text)
        {
            log.Add(text);
        }
        public static string[] ToArray()
        {
            return log.ToArray();
        }

        public static void Clear()
        {
            log.Clear();
        }

        public static void AddRange(string[] texts)
        {
            log.AddRange(texts);
        }


        public static DialogResult Show(string text)
        {
            Add(text);
            return MessageBox.Show(text);
        }

        public static DialogResult Show(string text, string caption)
        {
            Add(text);
            return MessageBox.Show(text, caption);
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons)
        {
            Add(text);
            return MessageBox.Show(text, caption, buttons);

        }
    }
}
