/*
 * Wraps a Drawing (the speaker connection diagram) and forwards group, amplifier and colour calls
 * to it. Save writes the drawing's Data to a .prj file as XML after DataPrepare. Load reads that
 * XML into the Drawing of Interface.Project, then calls DataRestore, ParameterChangeSubs and
 * SetGroups in that order.
 */
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Drawing;

namespace Cinema {
    /// <summary>
    /// Проект.
    /// </summary>
    public class Project {
        /// <summary>
        /// Элемент управления: схема подключения акустических систем.
        /// </summary>
        public Drawing Drawing;
        public Project() {
            Drawing = new Drawing(Interface.ProjectConnectionsPanel);
        }
        public Drawing.Group ActiveGroup {
            get { return Drawing.ActiveGroup; }
        }
        public void AddAmp(int id, string model, int portN) {
            Drawing.AddAmp(id, model, portN);
        }
        public bool ActivateGroup(int id) {
            return Drawing.ActivateGroup(id);
        }
        public void Save() {
            SaveFileDialog dialog = new SaveFileDialog();
            // The suggested file name is the ProjectName parameter plus ".prj", so a project named
            // "Hall1" is offered as "Hall1.prj".
            string projectName = Drawing.GetParameter(Drawing.ParameterNames.ProjectName).Value;
            dialog.FileName = projectName + ".prj";
            dialog.Title = "Save project";
            dialog.Filter = "Project files (*.prj)|*.prj|All files (*.*)|*.*";
            if (dialog.ShowDialog() == DialogResult.OK) {
                Log.Add("Save project data to file " + dialog.FileName);
                string fileName = dialog.FileName;
                // Data is prepared just before it is serialized; Load reverses this with
                // DataRestore after deserializing.
                Drawing.DataPrepare();
                XmlSerializer x = new XmlSerializer(typeof(Drawing.DataClass));
                // FileMode.Create overwrites an existing file of the same name.
                using (FileStream s = new FileStream(fileName, FileMode.Create)) {
                    x.Serialize(s, Drawing.Data);
                }
            }
        }
        public void Load() {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = "Open project";
            dialog.Filter = "Project files (*.prj)|*.prj|All files (*.*)|*.*";
            if (dialog.ShowDialog() == DialogResult.OK) {
                Log.Add("Open project data from file " + dialog.FileName);
                XmlSerializer x = new XmlSerializer(typeof(Drawing.DataClass));
                using (FileStream s = new FileStream(dialog.FileName, FileMode.OpenOrCreate)) {
                    // The loaded data goes to the Drawing of Interface.Project, not necessarily
                    // this instance's Drawing.
                    Interface.Project.Drawing.Data = (Drawing.DataClass)x.Deserialize(s);
                    Interface.Project.Drawing.DataRestore();
                    Interface.Project.Drawing.ParameterChangeSubs();
                    Interface.Project.Drawing.SetGroups();
                }
            }
        }
        public Color GroupColor(SpeakerGroupTypes type) {
            return Drawing.GetGroupColor(type);
        }
        public bool GroupExist(SpeakerGroupTypes type) {
            // A group of the given type exists when GetGroup returns a non-null group.
            if (this.Drawing.GetGroup(type) != null)
                return true;
            else
                return false;
        }
    }
}
