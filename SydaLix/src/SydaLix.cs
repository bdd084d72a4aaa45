/*
 * Provides a tab strip built from plain buttons and panels: MyTabs is the UserControl that lays
 * them out, Tab owns one header button, one content panel and a "-" remove button, and
 * TabCollection keeps the ordered list and adds or removes each tab's button and panel as direct
 * children of MyTabs. Every change to the list ends in MyTabs.ShowControl, which lines the header
 * buttons up left to right and stretches every panel over the same area below them, so the panel
 * brought to front by Tab.Activate is the one seen. While a tab is selected, controls added to
 * MyTabs from outside are moved by the ControlAdded handler into that tab's panel. TabCollection
 * sets LocalControl around its own additions so a tab's button and panel stay where they are.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Design;

namespace SydaLix
{
    /// <summary>
    /// ParentControlDesigner lets the forms designer treat MyTabs as a container, so controls
    /// dropped on it in the designer are added to its Controls and pass through
    /// TabControl_ControlAdded.
    /// </summary>
    [System.ComponentModel.Designer("System.Windows.Forms.Design.ParentControlDesigner, System.Design", typeof(System.ComponentModel.Design.IDesigner))]
    public class MyTabs : UserControl
    {
        private System.ComponentModel.IContainer components = null;
        private Button buttonNewTab;
        private void QuickAccess()
        {
            TabControl_ControlAdded(null, null);
        }
        /// <summary>
        /// Text of the label placed on the first tab in MyTabPagesInit; it is copied once, so
        /// changing it later does not update that label.
        /// </summary>
        public string Build = "010";
        /// <summary>
        /// Layout values in pixels read by ShowControl; set them through the matching properties so
        /// the layout is redone.
        /// </summary>
        private int buttonHeight = 23;
        public bool autosize = true;
        private int buttonSpace = 3;
        private int vPaddingTop = 3;
        private int vSpace = 3;
        private int vPaddingBot = 3;
        private int hPaddingLeft = 3;
        private int hPaddingRight = 3;
        /// <summary>
        /// Order matters: InitializeComponent adds the "+" button before hooking ControlAdded,
        /// TabPages must exist before MyTabPagesInit calls NewTab, and each NewTab runs ShowControl
        /// against the new collection.
        /// </summary>
        public MyTabs()
        {
            InitializeComponent();
            this.TabPages = new TabCollection(this);
            MyTabPagesInit();
        }
        /// <summary>
        /// Starts with two tabs, Tab1 and Tab2, and selects Tab1. The build label goes in through
        /// Tabs[0].Controls, which is the panel's collection, so it never reaches
        /// MyTabs.ControlAdded; its Name "label1" is what TabControl_ControlAdded looks up to show
        /// the panel's child count and names.
        /// </summary>
        void MyTabPagesInit()
        {
            NewTab();
            NewTab();
            SelectTab(Tabs[0]);

            Label labelBuild = new Label();
            labelBuild.Location = new Point(10, 10);
            labelBuild.Text = Build;
            labelBuild.AutoSize = true;
            labelBuild.Name = "label1";
            labelBuild.Size = new System.Drawing.Size(77, 13);
            labelBuild.TabIndex = 26;
            Tabs[0].Controls.Add(labelBuild);
        }
        /// <summary>
        /// Picks the lowest free "TabN" name by counting up from 1: with Tab1 and Tab3 present the
        /// loop stops at Tab2. Names are compared as exact strings through ContainsKey, so a tab
        /// renamed away from the pattern frees its number.
        /// </summary>
        public void NewTab()
        {
            int i = 1;
            string name = "Tab" + i;
            while (TabPages.ContainsKey(name))
            {
                i++;
                name = "Tab" + i;
            }
            TabPages.Add(new Tab(name));
        }
        /// <summary>
        /// Tab.Activate needs the tab's Parent, which TabCollection sets on Add, AddRange and
        /// Insert, so pass a tab that already belongs to this control.
        /// </summary>
        public void SelectTab(Tab tab)
        {
            tab.Activate();
        }
        /// <summary>
        /// Returns a fresh array on each call, so callers can remove tabs while looping over it;
        /// writing to the array does not change the collection.
        /// </summary>
        public Tab[] Tabs
        {
            get
            {
                return TabPages.Items;
            }
        }
        /// <summary>
        /// Like the other layout properties below, the setter stores the value without range checks
        /// and lays everything out again at once through ShowControl.
        /// </summary>
        public int ButtonHeight
        {
            get
            {
                return buttonHeight;
            }
            set
            {
                buttonHeight = value;
                ShowControl();
            }
        }

        public bool Autosize
        {
            get
            {
                return autosize;
            }
            set
            {
                autosize = value;
                ShowControl();
            }
        }

        public int ButtonSpace
        {
            get
            {
                return buttonSpace;
            }
            set
            {
                buttonSpace = value;
                ShowControl();
            }
        }

        public int VPaddingTop
        {
            get
            {
                return vPaddingTop;
            }
            set
            {
                vPaddingTop = value;
                ShowControl();
            }
        }

        public int VSpace
        {
            get
            {
                return vSpace;
            }
            set
            {
                vSpace = value;
                ShowControl();
            }
        }

        public int VPaddingBot
        {
            get
            {
                return vPaddingBot;
            }
            set
            {
                vPaddingBot = value;
                ShowControl();
            }
        }

        public int HPaddingLeft
        {
            get
            {
                return hPaddingLeft;
            }
            set
            {
                hPaddingLeft = value;
                ShowControl();
            }
        }

        public int HPaddingRight
        {
            get
            {
                return hPaddingRight;
            }
            set
            {
                hPaddingRight = value;
                ShowControl();
            }
        }

        /// <summary>
        /// Read-only: the collection is created once in the constructor with this control as its
        /// Parent, and every tab change goes through it.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Editor("System.Windows.Forms.Design.TabPageCollectionEditor, System.Design, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", typeof(System.Drawing.Design.UITypeEditor))]
        [MergableProperty(false)]
        public TabCollection TabPages { get; }
        /// <summary>
        /// True only while TabCollection is adding a tab's own button and panel to Controls;
        /// TabControl_ControlAdded then returns early, otherwise those controls would be moved into
        /// the selected tab's panel.
        /// </summary>
        public bool LocalControl = false;
        /// <summary>
        /// Places header buttons left to right from HPaddingLeft, each as wide as its measured text
        /// plus 18, with ButtonSpace between. With the defaults and text measured at 30 wide, the
        /// first button is 48 wide at X 3 and the next starts at 54. All panels get the same
        /// rectangle under the buttons: at the default size 353x185 that is (3, 29) with size
        /// 347x153. Reading Handle creates the window handle if it does not exist yet.
        /// </summary>
        public void ShowControl()
        {
            int X = this.HPaddingLeft;
            Graphics g = Graphics.FromHwnd(this.Handle);
            foreach (Tab tab in TabPages)
            {
                SizeF size = g.MeasureString(tab.ButtonActivate.Text, tab.ButtonActivate.Font);
                tab.ButtonActivate.Size = new System.Drawing.Size((int)size.Width + 18, ButtonHeight);
                tab.ButtonActivate.Location = new System.Drawing.Point(X, VPaddingTop);
                X += tab.ButtonActivate.Width + buttonSpace;

                tab.Panel.Location = new System.Drawing.Point(HPaddingLeft, VPaddingTop + ButtonHeight + VSpace);
                tab.Panel.Size = new System.Drawing.Size(
                    this.Size.Width - HPaddingLeft - HPaddingRight,
                    this.Size.Height - VPaddingTop - ButtonHeight - VSpace - VPaddingBot);

                tab.Panel.BackColor = Color.WhiteSmoke;
            }
        }

        /// <summary>
        /// Set by Tab.Activate and cleared by TabCollection.Remove; while null, controls added to
        /// MyTabs stay direct children.
        /// </summary>
        public Tab SelectedTab;
        private void buttonNewTab_Click(object sender, EventArgs e)
        {
            NewTab();
        }
        /// <summary>
        /// Moves a control added directly to MyTabs into the selected tab's panel; adding it to the
        /// panel's collection takes it out of MyTabs.Controls. The "+" button escapes this because
        /// it is added before the handler is hooked.
        /// </summary>
        private void TabControl_ControlAdded(object sender, ControlEventArgs e)
        {
            if (LocalControl)
                return;

            if (SelectedTab == null)
                return;


            SelectedTab.Panel.Controls.Add(e.Control);
            SelectedTab.Controls.Add(e.Control);

            e.Control.BringToFront();
            e.Control.Refresh();

            // Then, if the first tab still holds the build label, the label shows the selected
            // tab's child count followed by the names of its panel's children, the tab's own
            // "RemoveTab" button among them.
            Control label = this.Tabs[0].GetControl("label1");
            if (label == null)
                return;

            label.Text = SelectedTab.Controls.Count.ToString() + " ";
            foreach (Control c in SelectedTab.Panel.Controls)
            {
                label.Text += " " + c.Name;
            }

        }

        private void MyTabs_DragDrop(object sender, DragEventArgs e)
        {
            IDataObject data = e.Data;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// The "+" button sits at X 330 of the 353-wide control, 20 wide, anchored top-right so it
        /// keeps to the right edge when MyTabs resizes. ControlAdded is subscribed after the button
        /// is added, so the button is not moved into a tab.
        /// </summary>
        private void InitializeComponent()
        {
            this.buttonNewTab = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // buttonNewTab
            // 
            this.buttonNewTab.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
            this.buttonNewTab.Location = new System.Drawing.Point(330, 3);
            this.buttonNewTab.Name = "buttonNewTab";
            this.buttonNewTab.Size = new System.Drawing.Size(20, 20);
            this.buttonNewTab.TabIndex = 0;
            this.buttonNewTab.Text = "+";
            this.buttonNewTab.UseVisualStyleBackColor = true;
            this.buttonNewTab.Click += new System.EventHandler(this.buttonNewTab_Click);
            // 
            // MyTabs
            // 
            this.AllowDrop = true;
            this.Controls.Add(this.buttonNewTab);
            this.Name = "MyTabs";
            this.Size = new System.Drawing.Size(353, 185);
            this.ControlAdded += new System.Windows.Forms.ControlEventHandler(this.TabControl_ControlAdded);
            this.DragDrop += new System.Windows.Forms.DragEventHandler(this.MyTabs_DragDrop);
            this.ResumeLayout(false);
        }
    }

    /// <summary>
    /// One tab: a header button that activates it, a content panel, and a "-" button inside the
    /// panel that removes it. The header button and panel become children of MyTabs, while Tab
    /// itself is a plain object holding references to them.
    /// </summary>
    public class Tab
    {
        public MyTabs Parent;
        public string Name;
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Category("Appearance")]
        public Panel Panel;
        public Button ButtonActivate;
        public Button ButtonRemove;
        /// <summary>
        /// Leaves Name, Panel and both buttons null; Init must run before the tab is added or its
        /// Controls used.
        /// </summary>
        public Tab()
        {
        }

        /// <summary>
        /// Leaves Parent null until TabCollection.Add, AddRange or Insert sets it; Activate and
        /// Remove read Parent.
        /// </summary>
        public Tab(string text)
        {
            Init(text);
        }
        /// <summary>
        /// Sets Parent at once, so Activate and Remove work even before a collection holds the tab.
        /// </summary>
        public Tab(MyTabs tabControl, string key, string text)
        {
            Parent = tabControl;
            Init(text);
        }
        /// <summary>
        /// Alias for the panel's children; adding here bypasses MyTabs.ControlAdded.
        /// </summary>
        public Control.ControlCollection Controls { get { return Panel.Controls; } }
        /// <summary>
        /// Name and header text both come from text. ButtonRemove is placed against the right edge
        /// of the panel's default width and anchored top-right, so it stays at the right edge when
        /// ShowControl resizes the panel.
        /// </summary>
        public void Init(string text)
        {
            this.Name = text;

            ButtonActivate = new Button() { Text = text, FlatStyle = FlatStyle.Flat, Name = "TabButton" };
            ButtonActivate.Click += Activate;

            Panel = new Panel();
            ButtonRemove = new Button() { Text = "-", FlatStyle = FlatStyle.Flat, Name = "RemoveTab" };
            Panel.Controls.Add(ButtonRemove);
            ButtonRemove.Size = new System.Drawing.Size(20, 20);
            ButtonRemove.Location = new Point(Panel.Width - ButtonRemove.Width, 1);
            ButtonRemove.Anchor = (AnchorStyles.Top | AnchorStyles.Right);

            ButtonRemove.Click += Remove;
        }

        /// <summary>
        /// Searches only the panel's direct children and returns the first whose Name matches
        /// exactly, or null.
        /// </summary>
        public Control GetControl(string name)
        {
            foreach (Control c in this.Controls)
            {
                if (c.Name == name)
                {
                    return c;
                }
            }
            return null;
        }
        void Remove(object sender, EventArgs e)
        {
            Remove();
        }
        /// <summary>
        /// Hands the work to the collection, which detaches, destroys and reselects; Parent must be
        /// set.
        /// </summary>
        public void Remove()
        {
            Parent.TabPages.Remove(this);
        }
        void Activate(object sender, EventArgs e)
        {
            Activate();
        }
        /// <summary>
        /// All panels share one rectangle, so bringing this one to front is what shows it; header
        /// buttons are separate children and stay visible.
        /// </summary>
        public void Activate()
        {
            Panel.BringToFront();
            this.Parent.SelectedTab = this;
        }

        /// <summary>
        /// Clear detaches the panel's children without disposing them, so controls placed in the
        /// tab survive; the panel and both buttons are disposed and the click handlers unhooked.
        /// </summary>
        public void Destroy()
        {
            Panel.Controls.Clear();
            Panel.Dispose();

            ButtonActivate.Click -= Activate;
            ButtonActivate.Dispose();

            ButtonRemove.Click -= Remove;
            ButtonRemove.Dispose();
        }
    }

    /// <summary>
    /// Ordered list of tabs for one MyTabs; list order drives header button order in ShowControl.
    /// Each add path sets the tab's Parent, wraps its Controls.Add calls in LocalControl and
    /// finishes with ShowControl.
    /// </summary>
    public class TabCollection
    {
        List<Tab> Tabs = new List<Tab>();
        /// <summary>
        /// Copy of the list; Clear loops over it so Remove can change the list during the loop.
        /// </summary>
        public Tab[] Items
        {
            get
            {
                return Tabs.ToArray();
            }
        }
        public TabCollection(MyTabs parent)
        {
            Parent = parent;
        }

        /// <summary>
        /// Out-of-range indices give null instead of throwing.
        /// </summary>
        public virtual Tab this[int index]
        {
            get
            {
                if (0 <= index && index < Tabs.Count)
                {
                    return Tabs[index];
                }
                else
                {
                    return null;
                }
            }
        }
        /// <summary>
        /// First tab whose Name equals key, or null; names are not forced to be unique.
        /// </summary>
        public virtual Tab this[string key]
        {
            get
            {
                foreach (Tab tab in Tabs)
                {
                    if (tab.Name == key)
                    {
                        return tab;
                    }
                }
                return null;
            }
        }
        public MyTabs Parent { get; }
        public int Count
        {
            get
            {
                return Tabs.Count;
            }
        }
        public void Add(Tab tab)
        {
            tab.Parent = Parent;
            Tabs.Add(tab);

            Parent.LocalControl = true;
            Parent.Controls.Add(tab.ButtonActivate);
            Parent.Controls.Add(tab.Panel);
            Parent.LocalControl = false;

            Parent.ShowControl();
        }
        public void Add(string key, string text)
        {
            Tab tab = new Tab(Parent, key, text);
            Tabs.Add(tab);

            Parent.LocalControl = true;
            Parent.Controls.Add(tab.ButtonActivate);
            Parent.Controls.Add(tab.Panel);
            Parent.LocalControl = false;

            Parent.ShowControl();
        }
        /// <summary>
        /// All tabs join the list before any control is added, and ShowControl runs once at the
        /// end.
        /// </summary>
        public void AddRange(Tab[] tabRange)
        {
            Tabs.AddRange(tabRange);
            Parent.LocalControl = true;
            foreach (Tab tab in tabRange)
            {
                tab.Parent = Parent;
                Parent.Controls.Add(tab.ButtonActivate);
                Parent.Controls.Add(tab.Panel);
            }
            Parent.LocalControl = false;
            Parent.ShowControl();
        }
        /// <summary>
        /// Removes and destroys every tab as Remove does; the "+" new-tab button and any other
        /// direct child of MyTabs stay.
        /// </summary>
        public virtual void Clear()
        {
            foreach (Tab tab in Items)
                Remove(tab);
            Parent.ShowControl();
        }
        public bool Contains(Tab tab)
        {
            return Tabs.Contains(tab);
        }
        public virtual bool ContainsKey(string key)
        {
            foreach (Tab tab in Tabs)
            {
                if (tab.Name == key)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Non-generic, so foreach over TabPages yields object and each item is cast by the loop's
        /// declared type, as in ShowControl.
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator()
        {
            return Tabs.GetEnumerator();
        }
        public int IndexOf(Tab tab)
        {
            return Tabs.IndexOf(tab);
        }
        /// <summary>
        /// Position of the first tab with this Name, or -1.
        /// </summary>
        public virtual int IndexOfKey(string key)
        {
            int i = 0;
            foreach (Tab tab in Tabs)
            {
                if (tab.Name == key)
                {
                    return i;
                }
                i++;
            }
            return -1;
        }
        /// <summary>
        /// The constructor sets Name from text, then Name is overwritten with key while the header
        /// still shows text: Insert(0, "a", "Alpha") gives a tab named "a" labelled Alpha.
        /// List.Insert throws ArgumentOutOfRangeException when index is above Count. Only the list
        /// position follows index; the controls are appended to MyTabs, and ShowControl places the
        /// button by list order.
        /// </summary>
        public void Insert(int index, string key, string text)
        {
            Tab tab = new Tab(Parent, key, text);
            tab.Name = key;
            Tabs.Insert(index, tab);
            Parent.LocalControl = true;
            Parent.Controls.Add(tab.ButtonActivate);
            Parent.Controls.Add(tab.Panel);
            Parent.LocalControl = false;
            Parent.ShowControl();
        }
        /// <summary>
        /// Same as Add except for the position in the list.
        /// </summary>
        public void Insert(int index, Tab tab)
        {
            tab.Parent = Parent;
            Tabs.Insert(index, tab);
            Parent.LocalControl = true;
            Parent.Controls.Add(tab.ButtonActivate);
            Parent.Controls.Add(tab.Panel);
            Parent.LocalControl = false;
            Parent.ShowControl();
        }
        /// <summary>
        /// After Destroy the tab's controls are disposed, so the tab cannot be added again. When
        /// the selected tab goes, the first tab left, if any, is selected.
        /// </summary>
        public void Remove(Tab tab)
        {
            Tabs.Remove(tab);
            Parent.Controls.Remove(tab.ButtonActivate);
            Parent.Controls.Remove(tab.Panel);
            tab.Destroy();
            if (Parent.SelectedTab == tab)
            {
                Parent.SelectedTab = null;
                Tabs.FirstOrDefault()?.Activate();
            }
            Parent.ShowControl();
        }
        /// <summary>
        /// Unlike Remove, the tab is not destroyed, so its button and panel stay usable and the tab
        /// can be added again. Tabs[index] throws ArgumentOutOfRangeException for an index outside
        /// 0..Count-1 before anything changes.
        /// </summary>
        public void RemoveAt(int index)
        {
            Parent.Controls.Remove(Tabs[index].ButtonActivate);
            Parent.Controls.Remove(Tabs[index].Panel);
            Tabs.RemoveAt(index);
            Parent.ShowControl();
        }
        /// <summary>
        /// The loop runs to the end, so with duplicate names the last match is removed; like
        /// RemoveAt it does not destroy the tab. ShowControl runs even when no tab matches.
        /// </summary>
        public virtual void RemoveByKey(string key)
        {
            Tab tab = null;
            foreach (Tab t in Tabs)
            {
                if (t.Name == key)
                {
                    tab = t;
                }
            }
            if (tab != null)
            {
                Parent.Controls.Remove(tab.ButtonActivate);
                Parent.Controls.Remove(tab.Panel);
                Tabs.Remove(tab);
            }
            Parent.ShowControl();
        }

    }
}
