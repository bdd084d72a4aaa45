/*
 * Static shared state and helpers for the Windows Forms UI. It holds flags read across forms and
 * threads, the current project and network devices, and the saved IP list kept in AppConfig. It
 * also provides unit conversion, colour schemes and clickable panel buttons (IButton).
 * ConnectionLost closes the active form and returns to the network view on the UI thread. Exit
 * stops noise, waits for registered threads, stops the network and writes the log to a file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Cinema;

using System.Xml.Serialization;
using System.Drawing;

namespace Cinema
{
    public static class Interface
    {
        /// <summary>
        /// Turns a Panel into a button: a border strip on its left edge, colours for the normal,
        /// active and disabled states, and an action run on click. Each instance registers in
        /// ButtonList so Activate can clear the previous selection.
        /// </summary>
        public class IButton
        {
            public delegate void ButtonDelegate();

            private Panel _panel;
            private Panel _border = new Panel();
            private int _borderSize = 5;
            private int _enlarge;
            /// <summary>
            /// Panel height captured in Init; Update restores it before adding Enlarge for the
            /// active state.
            /// </summary>
            private int Height;
            private bool _active;

            public string Name = "";
            
            
            public int BorderSize
            {
                get { return _borderSize; }
                set
                {
                    _borderSize = value;
                    // Only the width changes; the strip stays at the left edge.
                    _border.Width = _borderSize;
                }
            }

            public int Enlarge
            {
                get { return _enlarge; }
                set
                {
                    _enlarge = value;
                    // Keeps the strip Enlarge taller than the panel's current height.
                    _border.Height = _panel.Height + _enlarge;
                }
            }

            private bool _enable = true;
            public bool Enabled
            {
                get { return _enable; }
                set
                {
                    _enable = value;
                    // A disabled button cannot stay active.
                    if (!_enable)
                        _active = false;
                    Update();
                }
            }

            public bool Active
            {
                get { return _active; }
            }

            public void DeActivate()
            {
                _active = false;
                Update();
            }

            public void Activate()
            {
                // Clears every other active button first so only this one shows as selected; the
                // click handler goes through here too.
                foreach (IButton b in ButtonList)
                {
                    if (b.Active)
                    {
                        b._active = false;
                        b.Update();
                    }
                }

                _active = true;
                Update();
            }


            private ColorScheme _colors;
            public ColorScheme Colors
            {
                get { return _colors; }
                set
                {
                    _colors = value;
                    // Hover is derived, not copied: Normal + 20 per channel, at most 255, e.g.
                    // R 240 → 255.
                    _colors.Hover = Color.FromArgb(
                        Math.Min(_colors.Normal.R + 20, 255),
                        Math.Min(_colors.Normal.G + 20, 255),
                        Math.Min(_colors.Normal.B + 20, 255));
                    Update();
                }
            }

            public float TextSize
            {
                get { return _textSize; }
                set
                {
                    _textSize = value;
                    Update();
                }
            }
            public float _textSize = 9;


            private ButtonDelegate _action;

            public IButton(Panel panel, string name)
            {
                _panel = panel;
                Init();
                Name = name;
            }

            /// <summary>
            /// Copies another button's settings. Init runs before they are copied, so it paints
            /// with the default scheme and font size. The Colors and TextSize setters then call
            /// Update, which repaints with the copied values.
            /// </summary>
            public IButton(Panel panel, string name, IButton button)
            {
                _panel = panel;
                Init();

                Name = name;
                _enable = button.Enabled;
                _active = button.Active;
                Colors = button.Colors;
                TextSize = button.TextSize;
                Enlarge = button.Enlarge;
                BorderSize = button.BorderSize;
            }

            /// <summary>
            /// The border strip is added to the panel before the loop, so it also gets the click
            /// handler and text colour. Controls added to the panel later get no click handler.
            /// </summary>
            private void Init()
            {
                _panel.Controls.Add(_border);
                _border.Top = 0;
                _border.Left = 0;
                _border.Height = _panel.Height + Enlarge;
                _border.Width = BorderSize;
                _border.BackColor = Colors.BorderEnabled;

                Height = _panel.Height;
               
                _panel.Click += ClickEventHandler;
                foreach (Control c in _panel.Controls)
                {
                    c.Click += ClickEventHandler;
                    c.ForeColor = Colors.TextNormal;
                    c.Font = new Font(c.Font.Name, TextSize);
                }

                // Registration is what lets Activate find and clear the previously active button.
                Interface.ButtonList.Add(this);
            }

            public void Action(ButtonDelegate action)
            {
                _action = action;
            }

            /// <summary>
            /// A click on a disabled button is logged but does nothing else. Otherwise the button
            /// becomes the only active one and then runs its action.
            /// </summary>
            private void ClickEventHandler(object sender, EventArgs e)
            {
                Log.Add("ClickEventHandler " + Name);

                if (!_enable)
                    return;

                Activate();

                if (_action != null)
                {
                    _action();
                }
            }

            /// <summary>
            /// Repaints from _enable and _active: disabled wins over active, and only an active
            /// button grows by Enlarge. Fonts are recreated on every call with the current
            /// TextSize.
            /// </summary>
            public void Update()
            {
                Color newtext = Colors.TextNormal;
                _border.BackColor = Colors.BorderEnabled;
                _panel.Height = Height;
                if (_enable)
                {
                    if (_active)
                    {
                        _panel.Height = Height + Enlarge;
                        _panel.BackColor = Colors.Active;
                        newtext = Colors.TextActive;
                    }
                    else
                    {
                        _panel.BackColor = Colors.Normal;
                        newtext = Colors.TextNormal;
                    }
                }
                else
                {
                    _panel.BackColor = Colors.Disabled;
                    _border.BackColor = Colors.BorderDisabled;
                    newtext = Colors.TextDisabled;
                }

                foreach (Control c in _panel.Controls)
                {
                    c.ForeColor = newtext;
                    c.Font = new Font(c.Font.Name, TextSize);
                }
                _panel.Refresh();
            }

        }


        public enum Style
        {
            Windows,
            Mag
        }

        public enum Sections
        {
            Load,
            Network,
            Room,
            Mapping,
            Control,
            Equaliser,
            Update,
            Configuration,
            Wizard,
            Debug,
            Test,
            Undefined
        }


        public static string Test;


        public static bool Debug = false;
        public static Form ActiveForm = null;
        public static bool ConnectionCancel = false;
        public static bool OneGroupNoise = false;
        public static bool GroupsNoise = false;
        public static bool ChannelsNoise = false;


        public static bool AppExit = false;
        public static bool ReadingData = false;
        public static bool SystemMute = false;

        public static object Form3Locker = new object();
        public static bool Form3Exist = false;

        public static Panel ProjectConnectionsPanel = null;
        public static Form MainForm;

        public static AmpTypes AmpType = AmpTypes.DC;
        public static string AmpIp = "";


        public static bool UpdateFormShown = false;
        public static Form UpdateForm;


        /// <summary>
        /// Requires MainForm and ActivateNetworkDelegate to be set. BeginInvoke queues the close
        /// and the network activation on the UI threads of those forms without waiting for them.
        /// </summary>
        public static void ConnectionLost()
        {
            ConnectionCancel = true;
            Terminal.Stop();
            if (ActiveForm != null)
            {
                ActiveForm.BeginInvoke((MethodInvoker)(() =>
                {
                    ActiveForm.Close();
                }));
            }

            MainForm.BeginInvoke((MethodInvoker)(() =>
            {
                ActivateNetworkDelegate();
            }));
        }

        /// <summary>
        /// Exit joins each of these threads.
        /// </summary>
        public static List<Thread> ThreadList = new List<Thread>(); 
        public static Action ActivateNetworkDelegate;


        public static Color ColorControll;

        /// <summary>
        /// Stored in AppConfig.Data, so it persists only when AppConfig is saved.
        /// </summary>
        public static bool ColorLight
        {
            get { return AppConfig.Data.ColorLight; }
            set { AppConfig.Data.ColorLight = value; }
        }

        public static Thread RotNoiseThread;

        public static bool ChannelSourceSelection;

        public static bool PasportLoaded;
        public static bool ConnectedToGroup;
        public static bool CinemaMode;

        public static EQdataF EQdataF;
        public static Project Project;
        public static TCPnet.Device TcpDev;
        public static UDPnet.Device UdpDev;


        public static List<IButton> ButtonList = new List<IButton>();



        /// <summary>
        /// Takes Celsius; for Imperial it returns Fahrenheit, e.g. 25 gives 77. Any other unit
        /// gives 0.
        /// </summary>
        public static float ConvertTemperature(float c)
        {
            switch (AppConfig.Data.SystemUnit)
            {
                case SystemUnits.SI:
                    return c;

                case SystemUnits.Imperial:
                    return c * 1.8f + 32;
            }
            return 0;
        }

        /// <summary>
        /// Takes metres; Imperial gives whole feet and inches with fractions truncated, e.g. 1.0 m
        /// is 3.28 ft, shown as 3' 3". Any other unit gives "None".
        /// </summary>
        public static string ConvertDistance(float c)
        {
            switch (AppConfig.Data.SystemUnit)
            {
                case SystemUnits.SI:
                    return c.ToString();

                case SystemUnits.Imperial:
                    int feet = (int)(c / 0.3048f);
                    int inch = (int)((c / 0.3048f - feet) * 12);
                    return feet + "' " + inch + "\"";
            }
            return "None";
        }

        public static Sections Section;
        public static void ActivateSection(Sections section)
        {
            Section = section;
        }

        public static List<string> IpList
        {
            get { return AppConfig.Data.IpList; }
        }

        public static void IpListClear()
        {
            IpList.Clear();
        }

        /// <summary>
        /// Blank strings and exact duplicates are ignored; the blank check trims, but the string is
        /// stored as given. Each change is saved to the config at once.
        /// </summary>
        public static void IpListAdd(string ip)
        {
            if (ip.Trim().Length == 0)
                return;

            if (IpList.Contains(ip))
                return;
            
            IpList.Add(ip);
            AppConfig.Save();
        }

        /// <summary>
        /// Moves an existing entry to the front, or inserts a new one there, so the most recently
        /// used address comes first.
        /// </summary>
        public static void IpListAddToTop(string ip)
        {
            if (ip.Trim().Length == 0)
                return;

            if (IpList.Contains(ip))
                IpList.Remove(ip);

            IpList.Insert(0, ip);
            AppConfig.Save();
        }

        public static void IpListDelete(string ip)
        {
            if (!IpList.Contains(ip))
                return;

            IpList.Remove(ip);
            AppConfig.Save();
        }


        /// <summary>
        /// Persists the style, then restarts the application so the new interface is built at
        /// start-up.
        /// </summary>
        public static void SwitchTo(Style style)
        {
            AppConfig.Data.InterfaceVer = style;
            AppConfig.Save();
            Application.Restart();
        }
        /// <summary>
        /// Noise is handled before the network is stopped, because switching it off goes through
        /// TCPnet.
        /// </summary>
        public static void Exit()
        {

            Log.Add("APP Exit Begin");

            // Выключить шумогенератор
            if (Interface.OneGroupNoise)
            {
                Interface.OneGroupNoise = false;
                Generator.Off();
                TCPnet.AudioSystemResend();
                TCPnet.MuteAll(false);
            }


            // Set before the joins so that any registered thread watching it can leave its loop;
            // each Join blocks until that thread ends.
            AppExit = true;
            foreach (Thread t in ThreadList)
            {
                t.Join();
            }


            TCPnet.PCconOn = false;
            Transmiter.Stop();
            TCPnet.StopReceve();

            Log.Add("APP Exit End");

            Log.Add("********** Log End **********");

            // Writes the whole log, including the end markers just added.
            DOS.SaveToFile("Log.txt", Log.ToArray(), false);
        }

        /// <summary>
        /// Colour set used by IButton; the Colors setter overwrites Hover.
        /// </summary>
        public struct ColorScheme
        {
            public Color Normal;
            public Color Active;
            public Color Disabled;
            public Color Hover;
            public Color BorderEnabled;
            public Color BorderDisabled;
            public Color TextNormal;
            public Color TextActive;
            public Color TextDisabled;
            public Color TextHover;


        }
        public static Colors Colors;

        public static Colors LightColors;

        public static Colors DarkColors;

        public static void BackColor(Control con)
        {
            con.BackColor = Color.FromArgb(50, 50, 50);
        }


        public static void ButtonColor(Control con)
        {
            con.BackColor = Color.FromArgb(150, 150, 150);
            con.ForeColor = Color.FromArgb(255, 250, 0);
        }

        public static void TabColor(TabControl con)
        {
            foreach (TabPage page in con.TabPages)
            {
                page.BackColor = Color.FromArgb(50, 50, 50);
            }
            con.BackColor = Color.FromArgb(50, 50, 50);
            con.ForeColor = Color.FromArgb(255, 250, 0);
        }

        /// <summary>
        /// Picks the palette matching ColorLight and gives the button the opposite background:
        /// black for light, white for dark.
        /// </summary>
        public static void ChangeColorScheme(Button button)
        {
            button.BackColor = ColorLight ? Color.Black : Color.White;
            Colors = ColorLight ? LightColors : DarkColors;
        }


        /// <summary>
        /// Fills both palettes that ChangeColorScheme chooses between.
        /// </summary>
        public static void InitColors()
        {
            LightColors.WindowBack = Color.WhiteSmoke;
            LightColors.WindowText = Color.Black;

            LightColors.ButtonBack = Color.Gainsboro;
            LightColors.ButtonText = Color.Black;

            LightColors.Panel = Color.Gainsboro;
            LightColors.Text = Color.Black;


            DarkColors.WindowBack = Color.DimGray;
            DarkColors.WindowText = Color.Black;

            DarkColors.ButtonBack = Color.Silver;
            DarkColors.ButtonText = Color.Black;

            DarkColors.Panel = Color.Gray;
            DarkColors.Text = Color.Black;


        }

    }
}
