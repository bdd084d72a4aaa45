/*
 * Wraps file dialogs and whole-file reads and writes for the rest of the program. The open-file
 * filter is built up in a static string, so ClearOpenFileFiltr, then one or more AddOpenFileFiltr
 * calls, must come before OpenFileFiltr. Load methods log errors and return what they hold. Save
 * methods report success as a bool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Cinema
{
    public static class DOS
    {
        /// <summary>
        /// Shared by every caller of OpenFileFiltr, so entries added by one caller stay until
        /// ClearOpenFileFiltr resets it.
        /// </summary>
        private static string Filter = "";

        public static void ClearOpenFileFiltr()
        {
            Filter = "";
        }


        public static void AddOpenFileFiltr(string caption, string extension)
        {
            // The bar goes in only between pairs: adding ("Text (*.txt)", "*.txt") then ("All",
            // "*.*") gives "Text (*.txt)|*.txt|All|*.*".
            Filter += (Filter.Length == 0 ? "" : "|") + caption + "|" + extension;
        }

        public static string OpenFileFiltr(string caption)
        {
            OpenFileDialog fd = new OpenFileDialog();
            fd.Title = caption;
            fd.Filter = Filter;
            // A cancelled dialog gives an empty string, which callers must check before using the
            // name.
            if (fd.ShowDialog() == DialogResult.OK) return fd.FileName;
            return "";
        }

        public static string OpenXMLfile_old()
        {
            OpenFileDialog fd = new OpenFileDialog();
            fd.Title = "Load configuration";
            fd.Filter = "Config files (*.xml)|*.xml";
            if (fd.ShowDialog() == DialogResult.OK) return fd.FileName;
            return "";
        }

        public static string OpenConfigFile_old()
        {
            OpenFileDialog fd = new OpenFileDialog();
            fd.Title = "Load configuration";
            fd.Filter = "Config files (*.xml)|*.xml|Backup files (*.bkp)|*.bkp|All files (*.*)|*.*";
            if (fd.ShowDialog() == DialogResult.OK) return fd.FileName;
            return "";
        }

        /// <summary>
        /// Reads with the system default code page, one array element per line.
        /// </summary>
        public static string[] LoadStringFile(string fileName)
        {
            List<string> list = new List<string>();
            try
            {
                StreamReader fs = new StreamReader(fileName, Encoding.Default);
                string line = "";
                while ((line = fs.ReadLine()) != null)
                {
                    list.Add(line);

                }
                fs.Dispose();
            }
            catch (Exception e)
            {
                // Errors are logged, not rethrown, so the caller gets whatever lines were read
                // before the failure, or an empty array.
                Log.Add("File error : (" + fileName + ")");
                Log.Add(e.Message);
            }
            return list.ToArray();
        }

        public static byte[] LoadBinFile(string fileName)
        {
            // Stays empty if the file cannot be opened, so the caller gets a zero-length array
            // instead of null.
            byte[] data = new byte[0];
            try
            {
                FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                data = new byte[fs.Length];
                fs.Read(data, 0, (int)fs.Length);
                fs.Dispose();
            }
            catch (Exception e)
            {
                Log.Add("File error : (" + fileName + ")");
                Log.Add(e.Message);
            }
            return data;
        }

        public static bool SaveToFile(string fileName, string[] text, bool append)
        {
            // The log entry is written before the attempt, so it appears even when saving fails.
            Log.Add("Save Log To File " + fileName);
            try
            {
                // With append true the lines go after existing content, otherwise the file is
                // replaced.
                StreamWriter fs = new StreamWriter(fileName, append, Encoding.Default);

                for (int i = 0; i < text.Length; i++) fs.WriteLine(text[i]); fs.Flush();
                fs.Close();
                fs.Dispose();

            }
            catch (Exception e)
            {
                // Unlike the other methods, this overload shows a message box and does not log the
                // error.
                MessageBox.Show(e.Message);
                return false;
            }
            return true;
        }

        public static bool SaveToFile(string fileName, byte[] data)
        {
            try
            {
                // FileMode.Create truncates an existing file.
                FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write);
                fs.Write(data, 0, data.Length);
                fs.Flush();
                fs.Close();
                fs.Dispose();
            }
            catch (Exception e)
            {
                Log.Add("File error : (" + fileName + ")");
                Log.Add(e.Message);
                return false;
            }
            return true;
        }


        public static bool Exist(string filePath)
        {
            return File.Exists(filePath);
        }

        public static string[] FindFiles(string mask)
        {
            // Searches the application's startup folder and all its subfolders for names matching
            // the mask, for example "*.xml".
            return Directory.GetFiles(Application.StartupPath, mask, SearchOption.AllDirectories);
        }
    }
}
