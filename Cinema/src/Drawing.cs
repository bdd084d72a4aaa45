/*
 * Implements a WinForms editor that draws amplifiers, splitting connectors and speaker groups into
 * an off-screen bitmap, routes the lines wired between their ports, and copies the result to a
 * panel. Mouse handlers on the panel hit-test entities and ports, drag cases, pan the view, and
 * create or re-drop lines, while checks on direction, impedance and AES channel decide whether a
 * drop is kept. A set of named parameters drives SetGroups, which creates and removes speaker
 * groups to match the chosen 5.1 or 7.1 layout. A second panel shows a rack view that places amps
 * eight per column and draws the Ethernet, 485 and AES links between them. Everything persisted
 * lives in Data: DataPrepare turns object references into hash keys before saving, and DataRestore
 * rewires them after loading. Each change runs Update, which rebuilds the whole back buffer, and
 * then Show, which copies it to the screen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Cinema
{
    public class Drawing
    {
        /// <summary>
        /// Static, so every instance shares it. The panel constructor adds one per instance, and no
        /// code here lowers it.
        /// </summary>
        public static int countP = 0;
        /// <summary>
        /// True between a left press and the matching left release. panel_MouseMove only moves
        /// nodes, entities or the view while it is set.
        /// </summary>
        private bool MouseLDown;
        /// <summary>
        /// The loose end of the line being drawn or re-dropped. Its Location follows the mouse in
        /// unshifted coordinates, and every left release resets it to null, whether or not the drop
        /// is kept.
        /// </summary>
        private Node ActiveNode;
        /// <summary>
        /// Set by ActivateGroup to the first group with the requested id. It keeps its old value
        /// when no id matches.
        /// </summary>
        public Group ActiveGroup = null;
        /// <summary>
        /// The case being dragged. Its DragPoint holds the press offset, so the case keeps its grip
        /// point under the cursor while it moves.
        /// </summary>
        private Entity ActiveEntity;
        /// <summary>
        /// The entity under the cursor on the last mouse move. Its Active flag is cleared before
        /// another entity is highlighted or when the cursor leaves every entity.
        /// </summary>
        private Entity MarkedEntity;
        /// <summary>
        /// The entity at the far end of the hovered port's line. It is highlighted together with
        /// ActiveLine and cleared once the cursor is off every port.
        /// </summary>
        private Entity MarkedConnectedEntity;
        /// <summary>
        /// The line of the hovered port. It is drawn in ActiveLineColor while its Active flag is
        /// set.
        /// </summary>
        private Line ActiveLine;
        /// <summary>
        /// Panning mode. A left press on empty space starts it, and the left release ends it.
        /// </summary>
        private bool Drag = false;
        /// <summary>
        /// The last click position on the rack panel.
        /// </summary>
        private Point MouseClick;
        /// <summary>
        /// Set by SetRackPanel. Every rack method reads it, so SetRackPanel has to run before
        /// WizardRackDraw or any rack click.
        /// </summary>
        private Panel rackPanel;

        /// <summary>
        /// The rack back buffer and its Graphics, both created in SetRackPanel. The rack view is
        /// drawn here, and WizardRackShow copies it to the panel.
        /// </summary>
        private Bitmap bufRack;
        private Graphics gbufRack;
        /// <summary>
        /// Graphics for the rack panel window, taken again on each WizardRackShow call.
        /// </summary>
        private Graphics RackPanelGraph;

        /// <summary>
        /// Items of the audio-design combo box. SetGroups, GroupsUpdate and AesPairCorrect compare
        /// against the literal texts "5.1" and "7.1", so these entries must keep that exact
        /// spelling.
        /// </summary>
        public readonly string[] aSystemText = new string[] { "None", "5.1", "7.1" };
        /// <summary>
        /// The band of a speaker port. Speaker.GetRange maps range codes to these values, and
        /// DrawGroup prints them beside each group port.
        /// </summary>
        public enum BandTypes { Hi, Mid, Low, Top, Bot, FR }
        /// <summary>
        /// Unshifted points drawn as dots by DrawMarks. panel_MouseMove clears and refills the list
        /// on every move.
        /// </summary>
        private List<Point> MarkList = new List<Point>();
        /// <summary>
        /// The line currently being drawn. DrawLink paints it on every Update. A kept drop adds it
        /// to LineList and replaces it with a fresh empty line, so the committed line is not
        /// painted again as the one in progress.
        /// </summary>
        Line Link = new Line(Point.Empty, Point.Empty);

        /// <summary>
        /// A fixed 2000 by 2000 back buffer. Anything routed or dragged beyond that area is cut off
        /// in the view.
        /// </summary>
        private Bitmap buf = new Bitmap(2000, 2000);
        /// <summary>
        /// This first Graphics is replaced in the panel constructor and in SetPanel by one that
        /// draws into buf.
        /// </summary>
        private Graphics gbuf = Graphics.FromImage(new Bitmap(2000, 2000));

        /// <summary>
        /// Replaced by the panel's own Graphics in the constructor, in SetPanel and on each resize.
        /// Show copies buf through it.
        /// </summary>
        private Graphics GraphPanel = Graphics.FromImage(new Bitmap(2000, 2000));

        /// <summary>
        /// A placeholder until the constructor or SetPanel supplies the real panel.
        /// </summary>
        private Panel MainPanel = new Panel();
        /// <summary>
        /// The case size of new amps. Its width also sets where the amp line bus starts in
        /// GenerateLineNodes.
        /// </summary>
        Size AmpSize = new Size(150, 50);
        Size AcoustSize = new Size(50, 50);
        /// <summary>
        /// Assigns lanes to the vertical runs of lines that start at amps. GenerateLineNodes clears
        /// and refills it on every redraw.
        /// </summary>
        Bus AmpBus = new Bus();

        /// <summary>
        /// The context menu of the main panel. RightClick rebuilds it, and MenuMouseClick reads its
        /// Tag and SelectedIndex.
        /// </summary>
        private ListBox MenuList = new ListBox();
        /// <summary>
        /// The context menu of the rack panel. Its rows map to AESmodeArray by index.
        /// </summary>
        private ListBox RackMenuList = new ListBox();

        /// <summary>
        /// All persisted state: the entity lists, lines, parameters, font settings and view offset.
        /// </summary>
        public DataClass Data = new DataClass();
        public PointF Scale = PointF.Empty;

        /// <summary>
        /// The left X of the amp, connector and group columns used by Arrange. GroupRelocate also
        /// uses PositionGroupX.
        /// </summary>
        public int PositionAmpX = 20;
        public int PositionConX = 220;
        public int PositionGroupX = 500;
        /// <summary>
        /// The width of every new connector. Output ports are placed on this right edge when they
        /// are created.
        /// </summary>
        private int ConnectorWidth = 90;
        /// <summary>
        /// A general 20 px spacing. It is used to stack new amps and connectors, for the first drop
        /// below an amp, and for the top of the group stack.
        /// </summary>
        private int Interval = 20;
        /// <summary>
        /// The hit radius of ports in PointOn, in px. Half of it is the radius of the drawn port
        /// circles.
        /// </summary>
        private int Range = 10;
        /// <summary>
        /// The horizontal spacing between lanes of a bus. It is also the largest distance a corner
        /// is cut back when lines are rounded.
        /// </summary>
        private int BusLineStep = 10;
        /// <summary>
        /// The extra drop per port for lines leaving an amp. It gives lines from neighbouring ports
        /// separate horizontal legs.
        /// </summary>
        private int AmpLineStep = 10;

        /// <summary>
        /// The mouse position at the press that started panning.
        /// </summary>
        private Point DragPoint = new Point(0, 0);
        /// <summary>
        /// The ShiftPoint value at the press that started panning. The pan offset is added to this
        /// value rather than summed move by move.
        /// </summary>
        private Point ShiftStart = new Point(0, 0);
        /// <summary>
        /// Colours of cases, text, lines, ports and nodes. The Active variants mark hovered items.
        /// </summary>
        public Color CaseColor = Color.Black;
        public Color ActiveCaseColor = Color.Magenta;
        public Color CaseTextColor = Color.Black;
        public Color LineColor = Color.Black;
        public Color ActiveLineColor = Color.Magenta;
        public Color PortColor = Color.Yellow;
        public Color ActivePortColor = Color.Magenta;
        public Color NodeColor = Color.Yellow;
        public Color ActiveNodeColor = Color.Magenta;
        public Color HallMainColor = Color.Gainsboro;
        public Color HallSideColor = Color.White;

        /// <summary>
        /// Switches between Bezier-rounded corners and straight polylines. The setter redraws and
        /// shows the diagram at once.
        /// </summary>
        private bool roundedLine = true; public bool RoundedLine
        {
            get { return roundedLine; }
            set
            {
                roundedLine = value; Update(); Show();
            }
        }

        /// <summary>
        /// The counter behind NewId. It starts at -1, so the first id handed out after ResetId is
        /// 0.
        /// </summary>
        private int Id = -1;

        /// <summary>
        /// Raised with a group's id when row 0 of its context menu, "Edit Group speakers", is
        /// clicked.
        /// </summary>
        public delegate void EditGroupHandleDelegate(int id);
        public event EditGroupHandleDelegate EditGroupHandleEvent;

        /// <summary>
        /// The order matches the rack menu items "AES 1-8", "AES 9-16", "None", and RackMenu_Click
        /// indexes this array by the selected row.
        /// </summary>
        private AESModes[] AESmodeArray = new AESModes[] { AESModes.AES_1_8, AESModes.AES_9_16, AESModes.AES_0_0 };

        /// <summary>
        /// The horizontal distance between rack columns. Rack r starts at X = 40 + 200·r, so the
        /// four racks start at 40, 240, 440 and 640.
        /// </summary>
        private int RackStepX { get { return 200; } }

        /// <summary>
        /// Back colours for new speakers. GetSpeakerBackColor gives additional groups the outer
        /// colour and all other groups the inner one.
        /// </summary>
        public Color ColorHallIn = Color.Gainsboro;
        public Color ColorHallOut = Color.White;

        /// <summary>
        /// A working list that SetAesList fills from the fixed tables below. Each call clears it
        /// first.
        /// </summary>
        public List<AesChannel> AesChannelList = new List<AesChannel>();
        /// <summary>
        /// AES 1-8 channel names for a 5.1 system, indexed 0 to 5.
        /// </summary>
        public readonly List<AesChannel> AesChannelList_1_8_51 = new List<AesChannel>(new AesChannel[]
        {
            new AesChannel(0,"L"),
            new AesChannel(1,"R"),
            new AesChannel(2,"C"),
            new AesChannel(3,"LFE"),
            new AesChannel(4,"LSS"),
            new AesChannel(5,"RSS")
        });

        /// <summary>
        /// AES 1-8 channel names for a 7.1 system. Channels 6 and 7 carry the rear pair.
        /// </summary>
        public readonly List<AesChannel> AesChannelList_1_8_71 = new List<AesChannel>(new AesChannel[]
        {
            new AesChannel(0,"L"),
            new AesChannel(1,"R"),
            new AesChannel(2,"C"),
            new AesChannel(3,"LFE"),
            new AesChannel(4,"LSS"),
            new AesChannel(5,"RSS"),
            new AesChannel(6,"LRS"),
            new AesChannel(7,"RRS")
        });

        /// <summary>
        /// The auxiliary names share the AES channel of their main group: LSSA with LSS on 4, and
        /// RSSA with RSS on 5.
        /// </summary>
        public readonly List<AesChannel> AesChannelList_1_8_71A = new List<AesChannel>(new AesChannel[]
        {
            new AesChannel(0,"L"),
            new AesChannel(1,"R"),
            new AesChannel(2,"C"),
            new AesChannel(3,"LFE"),
            new AesChannel(4,"LSS"),
            new AesChannel(4,"LSSA"),
            new AesChannel(5,"RSS"),
            new AesChannel(5,"RSSA"),
            new AesChannel(6,"LRS"),
            new AesChannel(7,"RRS")
        });

        /// <summary>
        /// Channel names of the second AES line in 5.1. Indices restart at 0, and SetAesList
        /// appends this list after the 1-8 list.
        /// </summary>
        public readonly List<AesChannel> AesChannelList_9_16_51 = new List<AesChannel>(new AesChannel[]
        {
            new AesChannel(0,"1-1"),
            new AesChannel(1,"1-2"),
            new AesChannel(2,"2-1"),
            new AesChannel(3,"2-2"),
            new AesChannel(4,"3-1"),
            new AesChannel(5,"3-2")
        });

        /// <summary>
        /// Channel names of the second AES line in 7.1, eight entries, appended after the 1-8 list
        /// for AES 9-16.
        /// </summary>
        public readonly List<AesChannel> AesChannelList_9_16_71 = new List<AesChannel>(new AesChannel[]
        {
            new AesChannel(0,"1-1"),
            new AesChannel(1,"1-2"),
            new AesChannel(2,"2-1"),
            new AesChannel(3,"2-2"),
            new AesChannel(4,"3-1"),
            new AesChannel(5,"3-2"),
            new AesChannel(6,"4-1"),
            new AesChannel(7,"4-2")
        });

        /// <summary>
        /// Builds an instance with no panel, no parameters and null entity lists in Data. Only the
        /// panel constructor sets those up.
        /// </summary>
        public Drawing()
        {

        }

        /// <summary>
        /// Pairs an AES channel index with a display name. Both fields are private and are set only
        /// by the constructor.
        /// </summary>
        public struct AesChannel
        {
            int AesN;
            string Name;

            public AesChannel(int aesN, string name)
            {
                AesN = aesN;
                Name = name;
            }
        }

        /// <summary>
        /// Ties the instance to a panel, creates the default parameter set in six groups,
        /// subscribes to every parameter and draws the empty diagram.
        /// </summary>
        public Drawing(Panel mainpanel)
        {
            // Counts one more instance built with a panel.
            countP++;
            MainPanel = mainpanel;
            // A fresh, hidden menu list is added to the panel. It becomes visible only through
            // RightClick.
            MenuList = new ListBox();
            MenuList.Location = Point.Empty;
            MenuList.Visible = false;
            MainPanel.Controls.Add(MenuList);

            // Any existing subscriptions are removed first so the handlers are attached only once.
            EventsOff();
            EventsOn();

            // Drawing goes into the buf back buffer and is then blitted to the panel.
            GraphPanel = MainPanel.CreateGraphics();
            // gbuf must draw into buf, because Show copies buf to the panel.
            gbuf = Graphics.FromImage(buf);

            // The default font. DataClass.Font falls back to the same face and size when these
            // values are missing.
            Data.FontName = "Muller";
            Data.FontSize = 10;

            // The entity lists start empty. Update and the mouse handlers iterate them, so they
            // must not be null.
            Data.AmpList = new List<Entity>();
            Data.GroupList = new List<Group>();
            Data.ConnectorList = new List<Entity>();

            // Parameter groups are built in display order: Main, Room properties, System, Screen
            // wall, Side walls and Rear wall. Each parameter carries the name of another parameter
            // and a value that decides when it is shown.
            Data.Parameters = new List<ParameterGroup>();

            {
                // The three checkbox flags use ShowAll with "False" as their condition, while the
                // text entries use ShowAll with "True". ShowAll itself starts as "True".
                var parameters = new List<Parameter> {

                new Parameter(ParameterNames.ProjectName, ParameterTypes.Text ,"Project name",  "ProjectName", ParameterNames.ShowAll,"True") ,
                new Parameter(ParameterNames.RoomNumber, ParameterTypes.Text ,"Room number",  "RoomNumber", ParameterNames.ShowAll,"True") ,
                new Parameter(ParameterNames.RoomName, ParameterTypes.Text ,"Room name",  "RoomName", ParameterNames.ShowAll,"True"),
                new Parameter(ParameterNames.ShowAll, ParameterTypes.CheckBox ,"ShowAll",  "True", ParameterNames.ShowAll, "False"),
                new Parameter(ParameterNames.ShowSymmetricBass, ParameterTypes.CheckBox ,"ShowSymmetricBass",  "False", ParameterNames.ShowAll, "False"),
                new Parameter(ParameterNames.ShowNoneSymmetricBass, ParameterTypes.CheckBox ,"ShowNoneSymmetricBass",  "False", ParameterNames.ShowAll, "False")
                };
                Data.Parameters.Add(new ParameterGroup(ParameterNames.Main, "Main", parameters));
            }
            {
                // Room dimensions are text entries that start at "0". SetGroups does not read
                // them.
                var parameters = new List<Parameter> {
                new Parameter(ParameterNames.RoomLength, ParameterTypes.Text ,"Room length",  "0", ParameterNames.ShowAll,"True") ,
                new Parameter(ParameterNames.RoomWidth, ParameterTypes.Text ,"Room width",  "0", ParameterNames.ShowAll,"True") ,
                new Parameter(ParameterNames.HeightAtScreen, ParameterTypes.Text ,"Height at screen",  "0", ParameterNames.ShowAll,"True") ,
                new Parameter(ParameterNames.HeightAtBooth, ParameterTypes.Text  ,"Height at booth",  "0", ParameterNames.ShowAll,"True") ,
                new Parameter(ParameterNames.DistFromScreenToFirstRow, ParameterTypes.Text ,"Dist from screen to first row",  "0", ParameterNames.ShowAll,"True")
                };
                Data.Parameters.Add(new ParameterGroup(ParameterNames.RoomProperties, "Room properties", parameters));
            }
            {
                // The design combo starts at "None", so SetGroups returns without creating groups
                // until 5.1 or 7.1 is chosen.
                var parameters = new List<Parameter> {
                new Parameter(ParameterNames.AudioSystemDesign, ParameterTypes.ComboBox ,"Audio system design", aSystemText, "None", ParameterNames.ShowAll,"True") ,
                new Parameter(ParameterNames.SymmetricRoom, ParameterTypes.CheckBox  ,"Symmetric Room",  "False", ParameterNames.ShowAll,"True") ,
                new Parameter(ParameterNames.BassManegementSpeakersProvided, ParameterTypes.CheckBox  ,"Bass manegement speakers provided",  "False", ParameterNames.ShowAll,"True")
                };
                Data.Parameters.Add(new ParameterGroup(ParameterNames.System, "System", parameters));
            }
            {
                // The Left-Center and Right-Center counts are shown only when ScreenGroupsQuantity
                // is "5". SetGroups creates LC and RC from that quantity alone.
                var parameters = new List<Parameter> {
                new Parameter(ParameterNames.ScreenGroupsQuantity, ParameterTypes.ComboBox  ,"Total Screen Groups", new string[]{ "3", "5" }, "3", ParameterNames.ShowAll,"True") ,
                new Parameter(ParameterNames.ScreenWallLeft, ParameterTypes.Text  ,"Screen wall Left speakers",  "0", ParameterNames.ShowAll,"True") ,
                new Parameter(ParameterNames.ScreenWallLeftCenter, ParameterTypes.Text  ,"Screen wall Left-Center speakers",  "0", ParameterNames.ScreenGroupsQuantity,"5") ,
                new Parameter(ParameterNames.ScreenWallRight, ParameterTypes.Text  ,"Screen wall Right speakers",  "0", ParameterNames.ShowAll,"True") ,
                new Parameter(ParameterNames.ScreenWallRightCenter, ParameterTypes.Text  ,"Screen wall Right-Center speakers",  "0", ParameterNames.ScreenGroupsQuantity,"5") ,
                new Parameter(ParameterNames.ScreenWallCenter, ParameterTypes.Text  ,"Screen wall Center speakers",  "0", ParameterNames.ShowAll,"True") ,
                new Parameter(ParameterNames.ScreenWallLFE, ParameterTypes.Text  ,"Screen wall LFE speakers",  "0", ParameterNames.ShowAll,"True")
                };
                Data.Parameters.Add(new ParameterGroup(ParameterNames.ScreenWall, "Screen wall", parameters));
            }
            {
                // Each-side counts depend on SymmetricRoom being "True" and per-wall counts on
                // "False", matching the two branches of SetGroups. The bass entries follow
                // ShowSymmetricBass or ShowNoneSymmetricBass instead.
                var parameters = new List<Parameter> {
                new Parameter(ParameterNames.SurroundSpeakersEachSideWall, ParameterTypes.Text  ,"Each side wall Surround speakers",  "0", ParameterNames.SymmetricRoom,"True") ,
                new Parameter(ParameterNames.AdditionalGroupSpeakersEachSideWall, ParameterTypes.Text  ,"Each side wall Additional group speakers",  "0", ParameterNames.SymmetricRoom,"True") ,
                new Parameter(ParameterNames.BassManegementSpeakersEachSideWall, ParameterTypes.Text  ,"Each side wall Bass manegement speakers",  "0", ParameterNames.ShowSymmetricBass,"True") ,
                new Parameter(ParameterNames.LeftWallSurroundSpeakers, ParameterTypes.Text   ,"Left wall Surround speakers",  "0", ParameterNames.SymmetricRoom,"False") ,
                new Parameter(ParameterNames.LeftWallAdditionalGroupSpeakers, ParameterTypes.Text   ,"Left wall Additional group speakers",  "0", ParameterNames.SymmetricRoom,"False") ,
                new Parameter(ParameterNames.LeftWallBassManegementSpeakers, ParameterTypes.Text   ,"Left wall Bass manegement speakers",  "0", ParameterNames.ShowNoneSymmetricBass,"True") ,
                new Parameter(ParameterNames.RightWallSurroundSpeakers, ParameterTypes.Text   ,"Right wall Surround speakers",  "0", ParameterNames.SymmetricRoom,"False") ,
                new Parameter(ParameterNames.RightWallAdditionalGroupSpeakers, ParameterTypes.Text   ,"Right wall Additional group speakers",  "0", ParameterNames.SymmetricRoom,"False") ,
                new Parameter(ParameterNames.RightWallBassManegementSpeakers, ParameterTypes.Text   ,"Right wall Bass manegement speakers",  "0", ParameterNames.ShowNoneSymmetricBass,"True")
                };
                Data.Parameters.Add(new ParameterGroup(ParameterNames.SideWalls, "Side walls", parameters));
            }
            {
                // SetGroups reads the per-group rear counts in a symmetric room and the left and
                // right rear counts otherwise, although all nine entries depend only on ShowAll.
                var parameters = new List<Parameter> {
                new Parameter(ParameterNames.RearWallSurroundSpeakersPerGroup, ParameterTypes.Text  ,"Rear wall (per group) Surround speakers",  "0", ParameterNames.ShowAll,"True") ,
                new Parameter(ParameterNames.RearWallAdditionalSpeakersPerGroup, ParameterTypes.Text  ,"Rear wall (per group) Additional speakers",  "0", ParameterNames.ShowAll,"True") ,
                new Parameter(ParameterNames.RearWallBassManagementSpeakersPerGroup, ParameterTypes.Text  ,"Rear wall (per group) Bass manegement speakers",  "0", ParameterNames.ShowAll,"True") ,
                new Parameter(ParameterNames.RearWallLeftSurroundSpeakers, ParameterTypes.Text  ,"Rear wall (Left) Surround speakers",  "0", ParameterNames.ShowAll,"True") ,
                new Parameter(ParameterNames.RearWallLeftAdditionalGroupSpeakers, ParameterTypes.Text  ,"Rear wall (Left) Additional group speakers",  "0", ParameterNames.ShowAll,"True") ,
                new Parameter(ParameterNames.RearWallLeftBassManagementSpeakers, ParameterTypes.Text  ,"Rear wall (Left) Bass manegement speakers",  "0", ParameterNames.ShowAll,"True") ,
                new Parameter(ParameterNames.RearWallRightSurroundSpeakers, ParameterTypes.Text  ,"Rear wall (Right) Surround speakers",  "0", ParameterNames.ShowAll,"True") ,
                new Parameter(ParameterNames.RearWallRightAdditionalGroupSpeakers, ParameterTypes.Text  ,"Rear wall (Right) Additional group speakers",  "0", ParameterNames.ShowAll,"True") ,
                new Parameter(ParameterNames.RearWallRightBassManagementSpeakers, ParameterTypes.Text  ,"Rear wall (Right) Bass manegement speakers",  "0", ParameterNames.ShowAll,"True")
                };
                Data.Parameters.Add(new ParameterGroup(ParameterNames.RearWall, "Rear Wall", parameters));
            }

            // Subscribing after construction means the Value assignments made inside the Parameter
            // constructors raise no events.
            ParameterChangeSubs();

            // The first draw, so the panel shows the cleared background straight away.
            Update();
            Show();
        }

        /// <summary>
        /// Re-raises a change of any parameter in Data.Parameters, passing that parameter's name.
        /// </summary>
        public event ParameterChangedArgument ParameterChanged;

        private void ParameterChangedHandler(ParameterNames parameterName)
        {
            ParameterChanged?.Invoke(parameterName);
        }

        /// <summary>
        /// Subscribes to every parameter currently in Data.Parameters. Parameters added later
        /// forward nothing until this runs again. Running it twice on the same parameter subscribes
        /// it twice, so each of its changes is then raised twice.
        /// </summary>
        public void ParameterChangeSubs()
        {
            foreach (ParameterGroup parameterGroup in Data.Parameters)
            {
                foreach (Parameter parameter in parameterGroup.Parameters)
                {
                    parameter.ParameterChanged += ParameterChangedHandler;
                }
            }
        }

        /// <summary>
        /// Detaches the panel handlers, disposes the main back buffer and its Graphics, and empties
        /// the entity lists and parameters. The instance cannot draw afterwards.
        /// </summary>
        public void Dispose()
        {
            EventsOff();

            buf.Dispose();
            gbuf.Dispose();
            GraphPanel.Dispose();

            Data.AmpList.Clear();
            Data.GroupList.Clear();
            Data.ConnectorList.Clear();

            Data.Parameters.Clear();
        }

        /// <summary>
        /// Moves drawing to another panel and attaches the handlers there. Handlers on the previous
        /// panel are not detached here, so EventsOff has to run first while the old panel is still
        /// current.
        /// </summary>
        public void SetPanel(Panel panel)
        {
            MainPanel = panel;
            GraphPanel = MainPanel.CreateGraphics();
            gbuf = Graphics.FromImage(buf);
            EventsOn();
        }

        /// <summary>
        /// Attaches the main panel and menu handlers. Each call adds one more subscription, so
        /// calls are paired with EventsOff.
        /// </summary>
        public void EventsOn()
        {
            MainPanel.Resize += new EventHandler(panel_Resize);
            MainPanel.MouseUp += new MouseEventHandler(panel_MouseUp);
            MainPanel.MouseDown += new MouseEventHandler(panel_MouseDown);
            MainPanel.MouseMove += new MouseEventHandler(panel_MouseMove);
            MainPanel.MouseWheel += new MouseEventHandler(panel_MouseWheel);
            MenuList.MouseMove += new MouseEventHandler(MenuMouseMove);
            MenuList.MouseClick += new MouseEventHandler(MenuMouseClick);
        }

        /// <summary>
        /// Fresh delegate instances still remove the handlers, because delegates with the same
        /// target and method compare equal. Removing a handler that is not attached does nothing.
        /// </summary>
        public void EventsOff()
        {
            MainPanel.Resize -= new EventHandler(panel_Resize);
            MainPanel.MouseUp -= new MouseEventHandler(panel_MouseUp);
            MainPanel.MouseDown -= new MouseEventHandler(panel_MouseDown);
            MainPanel.MouseMove -= new MouseEventHandler(panel_MouseMove);
            MainPanel.MouseWheel -= new MouseEventHandler(panel_MouseWheel);
            MenuList.MouseMove -= new MouseEventHandler(MenuMouseMove);
            MenuList.MouseClick -= new MouseEventHandler(MenuMouseClick);
        }

        /// <summary>
        /// Finds the smallest X and Y over all amps, connectors and groups, capped at 1000, then
        /// shifts the view so that corner lands at (10, 10). For example, a minimum of (300, 50)
        /// gives ShiftPoint (-290, -40).
        /// </summary>
        public void Find()
        {
            // Starting at 1000 caps the minimum. With no entities at all, the shift becomes (-990,
            // -990).
            var point = new Point(1000, 1000);
            foreach (Entity entity in Data.AmpList)
            {
                point.X = Math.Min(point.X, entity.Location.X);
                point.Y = Math.Min(point.Y, entity.Location.Y);
            }
            foreach (Entity entity in Data.ConnectorList)
            {
                point.X = Math.Min(point.X, entity.Location.X);
                point.Y = Math.Min(point.Y, entity.Location.Y);
            }
            foreach (Entity entity in Data.GroupList)
            {
                point.X = Math.Min(point.X, entity.Location.X);
                point.Y = Math.Min(point.Y, entity.Location.Y);
            }
            // Negating the minimum and adding 10 puts the top-left entity 10 px from the panel's
            // corner.
            point.X = -point.X + 10;
            point.Y = -point.Y + 10;
            Data.ShiftPoint = point;
            Update();
            Show();
        }

        /// <summary>
        /// Sets ActiveGroup to the first group with this id and returns true. Returns false and
        /// leaves ActiveGroup unchanged when no group matches.
        /// </summary>
        public bool ActivateGroup(int id)
        {
            foreach (Group group in Data.GroupList)
            {
                if (group.Id == id)
                {
                    ActiveGroup = group;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Compares Model with the type name exactly, including case, unlike
        /// GetGroup(SpeakerGroupTypes). Color.Empty means no such group exists.
        /// </summary>
        public Color GetGroupColor(SpeakerGroupTypes type)
        {
            foreach (Group group in Data.GroupList)
            {
                if (group.Model == type.ToString())
                {
                    return group.Color;
                }
            }
            return Color.Empty;
        }

        /// <summary>
        /// Returns the first group whose model equals the type name, ignoring case and surrounding
        /// spaces, or null when there is none.
        /// </summary>
        public Group GetGroup(SpeakerGroupTypes type)
        {
            foreach (Group group in Data.GroupList)
            {
                if (group.Model.Trim().ToUpper() == type.ToString().Trim().ToUpper())
                {
                    return group;
                }
            }
            return null;
        }

        /// <summary>
        /// The mode conversion runs only when switching from the other layout, before the new value
        /// is stored.
        /// </summary>
        public void SetGroups(ASystems aSystem)
        {
            switch (aSystem)
            {
                case ASystems.AS51:
                    // Assigning Value raises ParameterChanged, which this class forwards through
                    // its own ParameterChanged event.
                    if (GetParameter(ParameterNames.AudioSystemDesign).Value == "7.1")
                    {
                        ModiGroup(GroupModificator.Modi71to51);
                    }
                    GetParameter(ParameterNames.AudioSystemDesign).Value = "5.1";
                    break;
                case ASystems.AS71:
                    if (GetParameter(ParameterNames.AudioSystemDesign).Value == "5.1")
                    {
                        ModiGroup(GroupModificator.Modi51to71);
                    }
                    GetParameter(ParameterNames.AudioSystemDesign).Value = "7.1";
                    break;
                default:
                    break;
            }
            // Rebuilds the groups from the design value stored just above.
            SetGroups();
        }

        private enum GroupModificator { Modi51to71, Modi71to51 }
        private void ModiGroup(GroupModificator mode)
        {

        }

        /// <summary>
        /// Rebuilds the speaker groups from the current parameters. Nothing happens unless the
        /// system is 5.1 or 7.1. Screen groups take AES channels L 0, R 1, C 2 and LFE 3. LC and RC
        /// share 0 and 1. Side groups use 4 and 5, and rear groups use 6 and 7.
        /// </summary>
        public void SetGroups()
        {
            // Any design text other than "5.1" or "7.1" leaves None.
            ASystems aSystem = ASystems.None;
            if (GetParameter(ParameterNames.AudioSystemDesign).Value == "7.1")
            {
                aSystem = ASystems.AS71;
            }
            if (GetParameter(ParameterNames.AudioSystemDesign).Value == "5.1")
            {
                aSystem = ASystems.AS51;
            }

            // With no valid layout the current groups stay untouched, so switching back to None
            // keeps them.
            if (aSystem != ASystems.AS51 && aSystem != ASystems.AS71) { return; }

            // Ids restart at 0 on each rebuild. GroupsAdd keeps the id of a group that already
            // exists, so only newly created groups get the fresh ids, and NewId skips the ids
            // that existing groups hold.
            ResetId();
            // Each screen group exists while its count is above 0. An empty or non-numeric count
            // reads as 0 and removes the group.
            if (GetParameter(ParameterNames.ScreenWallLeft).ValueInt > 0)
            {
                GroupsAdd(NewId(), SpeakerGroupTypes.L.ToString(), 0, ObjectTypes.Group, HallMainColor);
            }
            else
            {
                GroupsRemove(SpeakerGroupTypes.L);
            }

            if (GetParameter(ParameterNames.ScreenWallRight).ValueInt > 0)
            {
                GroupsAdd(NewId(), SpeakerGroupTypes.R.ToString(), 1, ObjectTypes.Group, HallMainColor);
            }
            else
            {
                GroupsRemove(SpeakerGroupTypes.R);
            }

            if (GetParameter(ParameterNames.ScreenWallCenter).ValueInt > 0)
            {
                GroupsAdd(NewId(), SpeakerGroupTypes.C.ToString(), 2, ObjectTypes.Group, HallMainColor);
            }
            else
            {
                GroupsRemove(SpeakerGroupTypes.C);
            }

            if (GetParameter(ParameterNames.ScreenWallLFE).ValueInt > 0)
            {
                GroupsAdd(NewId(), SpeakerGroupTypes.LFE.ToString(), 3, ObjectTypes.Group, HallMainColor);
            }
            else
            {
                GroupsRemove(SpeakerGroupTypes.LFE);
            }

            // LC and RC follow the 5-group setting alone and reuse channels 0 and 1 of L and R.
            if (GetParameter(ParameterNames.ScreenGroupsQuantity).ValueInt == 5)
            {
                GroupsAdd(NewId(), SpeakerGroupTypes.LC.ToString(), 0, ObjectTypes.Group, HallMainColor);
                GroupsAdd(NewId(), SpeakerGroupTypes.RC.ToString(), 1, ObjectTypes.Group, HallMainColor);
            }
            else
            {
                GroupsRemove(SpeakerGroupTypes.LC);
                GroupsRemove(SpeakerGroupTypes.RC);
            }

            // A symmetric room uses one "each side wall" count to create or remove the left and
            // right groups together. Otherwise each wall has its own count.
            if (GetParameter(ParameterNames.SymmetricRoom).ValueBool)
            {
                // In this branch LSS and RSS get HallMainColor, while the per-wall branch gives
                // them HallSideColor. GroupsAdd updates the back colour of an existing group, so
                // toggling SymmetricRoom recolours them.
                if (GetParameter(ParameterNames.SurroundSpeakersEachSideWall).ValueInt > 0)
                {
                    GroupsAdd(NewId(), SpeakerGroupTypes.LSS.ToString(), 4, ObjectTypes.Group, HallMainColor);
                    GroupsAdd(NewId(), SpeakerGroupTypes.RSS.ToString(), 5, ObjectTypes.Group, HallMainColor);
                }
                else
                {
                    GroupsRemove(SpeakerGroupTypes.LSS);
                    GroupsRemove(SpeakerGroupTypes.RSS);
                }

                if (GetParameter(ParameterNames.AdditionalGroupSpeakersEachSideWall).ValueInt > 0)
                {
                    GroupsAdd(NewId(), SpeakerGroupTypes.LSSA.ToString(), 4, ObjectTypes.Group, HallSideColor);
                    GroupsAdd(NewId(), SpeakerGroupTypes.RSSA.ToString(), 5, ObjectTypes.Group, HallSideColor);
                }
                else
                {
                    GroupsRemove(SpeakerGroupTypes.LSSA);
                    GroupsRemove(SpeakerGroupTypes.RSSA);
                }

                // Bass-management groups need both a speaker count above 0 and the "provided"
                // checkbox. Clearing the checkbox removes them even when counts are set.
                if (GetParameter(ParameterNames.BassManegementSpeakersEachSideWall).ValueInt > 0 && GetParameter(ParameterNames.BassManegementSpeakersProvided).ValueBool)
                {
                    GroupsAdd(NewId(), SpeakerGroupTypes.LSSB.ToString(), 4, ObjectTypes.Group, HallSideColor);
                    GroupsAdd(NewId(), SpeakerGroupTypes.RSSB.ToString(), 5, ObjectTypes.Group, HallSideColor);
                }
                else
                {
                    GroupsRemove(SpeakerGroupTypes.LSSB);
                    GroupsRemove(SpeakerGroupTypes.RSSB);
                }

                // Here one per-group count creates or removes both rear groups, on channels 6 and
                // 7.
                if (GetParameter(ParameterNames.RearWallSurroundSpeakersPerGroup).ValueInt > 0)
                {
                    GroupsAdd(NewId(), SpeakerGroupTypes.LRS.ToString(), 6, ObjectTypes.Group, HallSideColor);
                    GroupsAdd(NewId(), SpeakerGroupTypes.RRS.ToString(), 7, ObjectTypes.Group, HallSideColor);
                }
                else
                {
                    GroupsRemove(SpeakerGroupTypes.LRS);
                    GroupsRemove(SpeakerGroupTypes.RRS);
                }

                if (GetParameter(ParameterNames.RearWallAdditionalSpeakersPerGroup).ValueInt > 0)
                {
                    GroupsAdd(NewId(), SpeakerGroupTypes.LRSA.ToString(), 6, ObjectTypes.Group, HallSideColor);
                    GroupsAdd(NewId(), SpeakerGroupTypes.RRSA.ToString(), 7, ObjectTypes.Group, HallSideColor);
                }
                else
                {
                    GroupsRemove(SpeakerGroupTypes.LRSA);
                    GroupsRemove(SpeakerGroupTypes.RRSA);
                }

                if (GetParameter(ParameterNames.RearWallBassManagementSpeakersPerGroup).ValueInt > 0 && GetParameter(ParameterNames.BassManegementSpeakersProvided).ValueBool)
                {
                    GroupsAdd(NewId(), SpeakerGroupTypes.LRSB.ToString(), 6, ObjectTypes.Group, HallSideColor);
                    GroupsAdd(NewId(), SpeakerGroupTypes.RRSB.ToString(), 7, ObjectTypes.Group, HallSideColor);
                }
                else
                {
                    GroupsRemove(SpeakerGroupTypes.LRSB);
                    GroupsRemove(SpeakerGroupTypes.RRSB);
                }
            }
            else
            {
                // Each wall count creates or removes only its own group, so the left and right
                // sides can differ.
                if (GetParameter(ParameterNames.LeftWallSurroundSpeakers).ValueInt > 0)
                {
                    GroupsAdd(NewId(), SpeakerGroupTypes.LSS.ToString(), 4, ObjectTypes.Group, HallSideColor);
                }
                else
                {
                    GroupsRemove(SpeakerGroupTypes.LSS);
                }

                if (GetParameter(ParameterNames.LeftWallAdditionalGroupSpeakers).ValueInt > 0)
                {
                    GroupsAdd(NewId(), SpeakerGroupTypes.LSSA.ToString(), 4, ObjectTypes.Group, HallSideColor);
                }
                else
                {
                    GroupsRemove(SpeakerGroupTypes.LSSA);
                }

                if (GetParameter(ParameterNames.LeftWallBassManegementSpeakers).ValueInt > 0 && GetParameter(ParameterNames.BassManegementSpeakersProvided).ValueBool)
                {
                    GroupsAdd(NewId(), SpeakerGroupTypes.LSSB.ToString(), 4, ObjectTypes.Group, HallSideColor);
                }
                else
                {
                    GroupsRemove(SpeakerGroupTypes.LSSB);
                }

                if (GetParameter(ParameterNames.RightWallSurroundSpeakers).ValueInt > 0)
                {
                    GroupsAdd(NewId(), SpeakerGroupTypes.RSS.ToString(), 5, ObjectTypes.Group, HallSideColor);
                }
                else
                {
                    GroupsRemove(SpeakerGroupTypes.RSS);
                }

                if (GetParameter(ParameterNames.RightWallAdditionalGroupSpeakers).ValueInt > 0)
                {
                    GroupsAdd(NewId(), SpeakerGroupTypes.RSSA.ToString(), 5, ObjectTypes.Group, HallSideColor);
                }
                else
                {
                    GroupsRemove(SpeakerGroupTypes.RSSA);
                }

                if (GetParameter(ParameterNames.RightWallBassManegementSpeakers).ValueInt > 0 && GetParameter(ParameterNames.BassManegementSpeakersProvided).ValueBool)
                {
                    GroupsAdd(NewId(), SpeakerGroupTypes.RSSB.ToString(), 5, ObjectTypes.Group, HallSideColor);
                }
                else
                {
                    GroupsRemove(SpeakerGroupTypes.RSSB);
                }

                if (GetParameter(ParameterNames.RearWallLeftSurroundSpeakers).ValueInt > 0)
                {
                    GroupsAdd(NewId(), SpeakerGroupTypes.LRS.ToString(), 6, ObjectTypes.Group, HallSideColor);
                }
                else
                {
                    GroupsRemove(SpeakerGroupTypes.LRS);
                }

                if (GetParameter(ParameterNames.RearWallLeftAdditionalGroupSpeakers).ValueInt > 0)
                {
                    GroupsAdd(NewId(), SpeakerGroupTypes.LRSA.ToString(), 6, ObjectTypes.Group, HallSideColor);
                }
                else
                {
                    GroupsRemove(SpeakerGroupTypes.LRSA);
                }

                if (GetParameter(ParameterNames.RearWallLeftBassManagementSpeakers).ValueInt > 0 && GetParameter(ParameterNames.BassManegementSpeakersProvided).ValueBool)
                {
                    GroupsAdd(NewId(), SpeakerGroupTypes.LRSB.ToString(), 6, ObjectTypes.Group, HallSideColor);
                }
                else
                {
                    GroupsRemove(SpeakerGroupTypes.LRSB);
                }

                if (GetParameter(ParameterNames.RearWallRightSurroundSpeakers).ValueInt > 0)
                {
                    GroupsAdd(NewId(), SpeakerGroupTypes.RRS.ToString(), 7, ObjectTypes.Group, HallSideColor);
                }
                else
                {
                    GroupsRemove(SpeakerGroupTypes.RRS);
                }

                if (GetParameter(ParameterNames.RearWallRightAdditionalGroupSpeakers).ValueInt > 0)
                {
                    GroupsAdd(NewId(), SpeakerGroupTypes.RRSA.ToString(), 7, ObjectTypes.Group, HallSideColor);
                }
                else
                {
                    GroupsRemove(SpeakerGroupTypes.RRSA);
                }

                if (GetParameter(ParameterNames.RearWallRightBassManagementSpeakers).ValueInt > 0 && GetParameter(ParameterNames.BassManegementSpeakersProvided).ValueBool)
                {
                    GroupsAdd(NewId(), SpeakerGroupTypes.RRSB.ToString(), 7, ObjectTypes.Group, HallSideColor);
                }
                else
                {
                    GroupsRemove(SpeakerGroupTypes.RRSB);
                }
            }
            // A final restack. GroupsAdd restacks after each new group, but removals do not.
            GroupRelocate();
        }

        /// <summary>
        /// Adds a group with any model name. An unknown name gets type User, and the id continues
        /// from the counter left by the last SetGroups or NewId call.
        /// </summary>
        public Group AddGroup(string type, int aesN)
        {
            return GroupsAdd(NewId(), type, aesN, ObjectTypes.Group, HallSideColor);
        }

        /// <summary>
        /// Moves past ids already held by groups. With ids {0, 1, 3} and the counter at -1,
        /// successive calls return 2 and then 4.
        /// </summary>
        private int NewId()
        {
            Id++;
            while (Data.GroupList.Exists(group => group.Id == Id)) { Id++; }
            return Id;
        }

        private void ResetId()
        {
            Id = -1;
        }

        /// <summary>
        /// Stacks groups at X = 500, starting at Y = 20. Each step is (speakers + 1)·PortSpace +
        /// 150. For example, two speakers with PortSpace 25 advance Y by 225. Groups with no colour
        /// become gray.
        /// </summary>
        public void GroupRelocate()
        {
            // The first group starts at Y = 20.
            var py = Interval;
            foreach (Group group in Data.GroupList)
            {
                if (group.Color == Color.Empty)
                {
                    group.Color = Color.Gray;
                }
                // The height counts ports, so three ports at 25 px give 100. UpdateGroupPorts
                // below resets the width to 100, and DrawGroup widens it to fit the text on the
                // next redraw.
                group.Size = new Size(80, group.PortSpace * (group.Ports().Count + 1));
                // The Location setter also moves the nodes of wired ports, so attached lines
                // follow the group.
                group.Location = new Point(PositionGroupX, py);
                py += ((group.Speakers.Count + 1) * group.PortSpace) + 150;
                group.UpdateGroupPorts();
            }
        }

        /// <summary>
        /// Returns the existing group when both the parsed type and the model (case- and
        /// space-insensitive) match. In that case only its AES channel and back colour are updated
        /// and the passed id is discarded. An unparsable model becomes type User.
        /// </summary>
        private Group GroupsAdd(int id, string model, int aesN, ObjectTypes type, Color backColor)
        {
            // Parsing ignores case. When it fails, the type stays User.
            var type2 = SpeakerGroupTypes.User;
            try
            {
                type2 = (SpeakerGroupTypes)Enum.Parse(typeof(SpeakerGroupTypes), model, true);
            }
            catch { }
            Group group;
            // Both type and model must match, so User groups with different names stay separate
            // groups.
            foreach (Group item in Data.GroupList)
            {
                if (item.SpeakerGroupType == type2 && item.Model.Trim().ToUpper() == model.Trim().ToUpper())
                {
                    item.AesN = aesN;
                    item.BackColor = backColor;
                    return item;
                }
            }
            // A new group starts gray from the Entity constructor, and its back colour is not set
            // here. It gets the back colour only when a later call finds it as an existing group.
            group = new Group(id, model, aesN, type);
            Data.GroupList.Add(group);
            // Restacks so the new group gets a place below the others.
            GroupRelocate();
            return group;
        }

        /// <summary>
        /// Removes the last group of that type, with the lines wired to its speakers. When none
        /// exists, nothing happens.
        /// </summary>
        private void GroupsRemove(SpeakerGroupTypes type)
        {
            // Ends holding the last match, because each later match overwrites the earlier one.
            Group group = null;
            foreach (Group item in Data.GroupList)
            {
                if (item.SpeakerGroupType == type)
                {
                    group = item;
                }
            }
            // Remove(Entity) frees the group's lines before RemoveGroup drops its speakers and the
            // group itself.
            if (group != null) { Remove(group); }
        }

        private void RackMenuList_MouseMove(object sender, MouseEventArgs e)
        {
            // Selects the row under the cursor, so the following click acts on the hovered row.
            Point p = RackMenuList.PointToClient(Cursor.Position);
            int idx = RackMenuList.IndexFromPoint(p);
            if (idx < 0) { return; }
            RackMenuList.SelectedIndex = idx;
        }

        private void rackPanel_MouseClick(object sender, MouseEventArgs e)
        {
            MouseClick = e.Location;
            RackMenuList.Visible = false;
            Point click = e.Location;
            // Clicks outside every amp close the menu and return without a redraw.
            var selection = PointOnRack(click);
            if (selection.Entity == null) { return; }
            switch (e.Button)
            {
                case MouseButtons.Left: break;
                case MouseButtons.Right:
                    // Keeps the menu inside the panel's right edge, while its top follows the
                    // click.
                    RackMenuList.Location = new Point(Math.Min(click.X, rackPanel.Width - RackMenuList.Width), click.Y);
                    RackMenuShow(selection);
                    break;
            }

            // A left click on an amp only redraws the rack.
            WizardRackDraw();
            WizardRackShow();
            rackPanel.Update();
        }

        private void RackMenuShow(Selection clickOn)
        {
            // Only amps get menu rows. For other types the list stays empty but is still shown.
            RackMenuList.Items.Clear();
            if (clickOn.Entity == null) { return; }
            switch (clickOn.Entity.Type)
            {
                case ObjectTypes.Amplifier:
                    RackMenuList.Items.Add("AES 1-8");
                    RackMenuList.Items.Add("AES 9-16");
                    RackMenuList.Items.Add("None");
                    break;
            }
            // The height is the row count times the row height, plus 4 px.
            RackMenuList.Height = RackMenuList.ItemHeight * RackMenuList.Items.Count + 4;
            // Tag carries the clicked amp to RackMenu_Click.
            RackMenuList.Tag = clickOn.Entity;
            RackMenuList.Visible = true;
        }

        private void RackMenu_Click(object sender, EventArgs e)
        {
            // Applies the mode of the selected row to the amp stored by RackMenuShow, then hides
            // the menu and redraws.
            var entity = (Entity)RackMenuList.Tag;
            if (entity == null) { return; }
            entity.AESMode = AESmodeArray[RackMenuList.SelectedIndex];
            RackMenuList.Visible = false;
            WizardRackDraw();
        }

        private Selection PointOnRack(Point click)
        {
            // The last amp whose rack rectangle holds the click wins. The coordinates are the rack
            // panel's own, with no view shift.
            Entity entity = null;
            foreach (Entity amp in Data.AmpList)
            {
                if (Geometry.PointInRect(click, new Rectangle(amp.RackPanel.Location, amp.RackPanel.Size)))
                {
                    entity = amp;
                }
            }
            return new Selection(null, null, entity);
        }

        public void SetRackPanel(Panel panel)
        {

            // The handlers move from the previous rack panel to the new one, so only one panel
            // reacts to clicks and paint requests.
            if (rackPanel != null)
            {
                rackPanel.MouseClick -= new MouseEventHandler(rackPanel_MouseClick);
                rackPanel.Resize -= new EventHandler(rackPanel_Resize);
                rackPanel.Paint -= new PaintEventHandler(rackPanel_Paint);
            }
            rackPanel = panel;
            rackPanel.MouseClick += new MouseEventHandler(rackPanel_MouseClick);
            rackPanel.Resize += new EventHandler(rackPanel_Resize);
            rackPanel.Paint += new PaintEventHandler(rackPanel_Paint);

            // The rack menu is added to the new panel and stays hidden until a right click.
            RackMenuList.Click += new EventHandler(RackMenu_Click);
            RackMenuList.MouseMove += new MouseEventHandler(RackMenuList_MouseMove);
            RackMenuList.Visible = false;
            RackMenuList.ClearSelected();
            rackPanel.Controls.Add(RackMenuList);
            // A fresh 2000 by 2000 rack buffer, which WizardRackDraw draws into.
            bufRack = new Bitmap(2000, 2000);
            gbufRack = Graphics.FromImage(bufRack);
        }

        public void WizardRackDraw()
        {
            // The legend colours come from the AES mode values with full alpha added.
            Color colAES_1_8 = ColorAlpha(Color.FromArgb((int)AESModes.AES_1_8));
            Color colAES_9_16 = ColorAlpha(Color.FromArgb((int)AESModes.AES_9_16));
            Color colETHERNET = Color.Magenta;
            Color colNull = Color.WhiteSmoke;

            // The whole buffer is cleared to the panel's back colour before each draw.
            var back = rackPanel.BackColor;
            gbufRack.Clear(back);

            // The SMS frame spans X 20 to 290 and encloses both AES legend boxes (40 to 140 and
            // 160 to 260). Its title box overlaps the frame's top edge.
            Rectangle recSMS = new Rectangle(20, 20, 270, 40);
            Rectangle tSMS = new Rectangle(recSMS.X + 5, recSMS.Y - 15, 50, 20);
            gbufRack.FillRectangle(new SolidBrush(back), tSMS);
            gbufRack.DrawString($"SMS", Interface.Project.Drawing.Data.Font, new SolidBrush(Color.Black), tSMS);
            gbufRack.DrawRectangle(new Pen(Color.Gray, 1), recSMS);

            Rectangle rec1 = new Rectangle(40, 30, 100, 20);
            gbufRack.FillRectangle(new SolidBrush(colAES_1_8), rec1);
            gbufRack.DrawString($"AES 1-8", Interface.Project.Drawing.Data.Font, new SolidBrush(Color.Black), new Rectangle(rec1.X + 20, rec1.Y + 2, 80, 20));

            Rectangle rec2 = new Rectangle(160, 30, 100, 20);
            gbufRack.FillRectangle(new SolidBrush(colAES_9_16), rec2);
            gbufRack.DrawString($"AES 9-16", Interface.Project.Drawing.Data.Font, new SolidBrush(Color.Black), new Rectangle(rec2.X + 20, rec2.Y + 2, 80, 20));

            // The ETHERNET box sits at X 320, outside the SMS frame.
            Rectangle rec3 = new Rectangle(320, 30, 100, 20);
            gbufRack.FillRectangle(new SolidBrush(colETHERNET), rec3);
            gbufRack.DrawString($"ETHERNET", Interface.Project.Drawing.Data.Font, new SolidBrush(Color.Black), new Rectangle(rec3.X + 15, rec3.Y + 2, 80, 20));

            for (int i = 0; i < 4; i++)
            {
                // Each rack frame is 150 wide and 330 tall from Y 120, so it ends at Y 450, above
                // where the AES trunks end at 455 and 465.
                gbufRack.DrawRectangle(new Pen(Color.Gray), new Rectangle(40 + (RackStepX * i), 120, 150, 330));
                // The label area above each frame is filled with the back colour before the text
                // is drawn.
                gbufRack.FillRectangle(new SolidBrush(back), new Rectangle(45 + (RackStepX * i), 100, 50, 20));
                gbufRack.DrawString($"Rack {i + 1}", Interface.Project.Drawing.Data.Font, new SolidBrush(Color.Black), new Rectangle(45 + (RackStepX * i), 100, 50, 20));
            }

            // Rack slots and port dots must be recomputed before the drawing below reads them.
            WRackAmpsUpdate();

            foreach (Entity entity in Data.AmpList)
            {
                // This local shadows the rackPanel field inside the loop.
                Rectangle rackPanel = new Rectangle(entity.RackPanel.Location, entity.RackPanel.Size);

                Point textPoint = entity.RackPanel.Location;
                textPoint.X += 10;
                textPoint.Y += 7;
                Rectangle recText = new Rectangle(textPoint, entity.RackPanel.Size);

                gbufRack.FillRectangle(new SolidBrush(back), rackPanel);
                // Each label shows the one-based id and the model.
                gbufRack.DrawString($"{entity.Id + 1} {entity.Model}", Interface.Project.Drawing.Data.Font, new SolidBrush(Color.Black), recText);
                gbufRack.DrawRectangle(new Pen(Color.Gray), rackPanel);

                // The left dots match the AES node positions set in WRackAmpsUpdate: 3 px left and
                // 6 and 18 px down. They get a mode-coloured ring only when the amp has an AES
                // mode.
                Point p1 = entity.RackPanel.Location;
                Size s1 = new Size(8, 8);
                p1.X -= 3;
                p1.Y += 6;
                gbufRack.FillEllipse(new SolidBrush(Color.White), new Rectangle(p1, s1));
                if (entity.AESMode != AESModes.AES_0_0) { gbufRack.DrawArc(new Pen(ColorFromAes(entity.AESMode), 2), new Rectangle(p1, s1), 0, 360); }
                p1.Y += 12;
                gbufRack.FillEllipse(new SolidBrush(Color.White), new Rectangle(p1, s1));
                if (entity.AESMode != AESModes.AES_0_0) { gbufRack.DrawArc(new Pen(ColorFromAes(entity.AESMode), 2), new Rectangle(p1, s1), 0, 360); }

                // The right dots mark the 485 ports. Only the first dot of amp 0 gets the Ethernet
                // colour.
                Point p2 = entity.RackPanel.Location;
                p2.X += entity.RackPanel.Size.Width;
                Size s2 = new Size(8, 8);
                p2.X -= 4;
                p2.Y += 6;
                Color coldot = colNull;
                if (entity.Id == 0) { coldot = colETHERNET; }
                gbufRack.FillEllipse(new SolidBrush(Color.White), new Rectangle(p2, s2));
                gbufRack.DrawArc(new Pen(coldot, 2), new Rectangle(p2, s2), 0, 360);
                p2.Y += 12;
                coldot = Color.WhiteSmoke;
                gbufRack.FillEllipse(new SolidBrush(Color.White), new Rectangle(p2, s2));
                gbufRack.DrawArc(new Pen(coldot, 2), new Rectangle(p2, s2), 0, 360);
            }

            // An amp whose id was cleared to -1 leaves a gap in the ids: the feed needs amp 0, and
            // the chain skips a link that has no amp at either end.
            if (GetAmpById(0) != null)
            {
                // The Ethernet feed leaves the bottom centre of the ETHERNET box and drops 40 px.
                // It then runs across to 18 px right of amp 0's first 485 port, drops to that port
                // and turns left into it.
                var po_list = new List<Point>();
                Point po = BottomCenter(rec3);
                po_list.Add(po);
                po.Y += 40;
                po_list.Add(po);
                // The Ethernet feed ends at amp 0's first 485 port. Amp 0 is the only amp with a
                // coloured Ethernet dot.
                po.X = GetAmpById(0).Ports485[0].Location.X + 18;
                po_list.Add(po);
                po.Y = GetAmpById(0).Ports485[0].Location.Y + 4;
                po_list.Add(po);
                po.X = GetAmpById(0).Ports485[0].Location.X + 4;
                po_list.Add(po);
                gbufRack.DrawLines(new Pen(colETHERNET), po_list.ToArray());

                // Draws the 485 daisy chain from amp i-1's second 485 port to amp i's first 485
                // port.
                for (int i = 1; i < Data.AmpList.Count; i++)
                {
                    if (GetAmpById(i - 1) == null || GetAmpById(i) == null) { continue; }
                    po_list.Clear();
                    switch (i)
                    {
                        // Ids 8, 16 and 24 are the first amp in a new rack. For these the chain
                        // leaves the previous rack to the right, climbs above the new rack and
                        // enters from above.
                        case 8:
                        case 16:
                        case 24:
                            // The link leaves 23 px right of amp i-1's second port and climbs to
                            // 40 px above amp i's first port. It then crosses to 18 px right of
                            // amp i and drops into that amp's first port.
                            po = GetAmpById(i - 1).Ports485[1].Location;
                            po.X += 4;
                            po.Y += 4;
                            po_list.Add(po);
                            po.X = GetAmpById(i - 1).Ports485[1].Location.X + 23;
                            po_list.Add(po);
                            po.Y = GetAmpById(i).Ports485[0].Location.Y - 40;
                            po_list.Add(po);
                            po.X = GetAmpById(i).Ports485[1].Location.X + 18;
                            po_list.Add(po);
                            po.Y = GetAmpById(i).Ports485[0].Location.Y + 4;
                            po_list.Add(po);
                            po.X = GetAmpById(i).Ports485[0].Location.X + 4;
                            po_list.Add(po);
                            break;
                        default:
                            // Inside one rack the link steps 18 px right of amp i-1's second port,
                            // drops to the height of amp i's first port and turns left into it.
                            po = GetAmpById(i - 1).Ports485[1].Location;
                            po.X += 4;
                            po.Y += 4;
                            po_list.Add(po);
                            po.X = GetAmpById(i - 1).Ports485[1].Location.X + 18;
                            po_list.Add(po);
                            po.Y = GetAmpById(i).Ports485[0].Location.Y + 4;
                            po_list.Add(po);
                            po.X = GetAmpById(i).Ports485[0].Location.X + 4;
                            po_list.Add(po);
                            break;
                    }

                    // 485 links are drawn in the same WhiteSmoke as unused dots.
                    gbufRack.DrawLines(new Pen(colNull), po_list.ToArray());
                    po_list.Clear();
                }

                // The AES 1-8 trunk runs from its legend box down the left side of each rack. It
                // taps every amp in that mode through its two AES dots, then either ends in a
                // terminator circle or crosses to the next rack.
                if (IsAES(0, 31, AESModes.AES_1_8))
                {
                    po_list.Clear();
                    // The trunk starts at the bottom of the AES 1-8 legend and drops 20 px. The
                    // AES 9-16 trunk drops 25 px, so the two horizontal legs stay 5 px apart.
                    po = BottomCenter(rec1);
                    po_list.Add(po);
                    po.Y += 20;
                    po_list.Add(po);
                    // The trunk column is 32 px left of amp 0's AES dot. With amp 0 at X 50 the
                    // dot is at 47, so the column is at 15.
                    po.X = GetAmpById(0).PortsAes[0].Location.X - 32;
                    po_list.Add(po);
                    for (int rn = 0; rn < 4; rn++)
                    {
                        // Rack rn holds ids 8·rn to 8·rn + 7, so rack 1 covers ids 8 to 15.
                        int s = rn * 8;
                        int e = (rn * 8) + 7;
                        if (IsAES(s, e, AESModes.AES_1_8))
                        {
                            for (int id = s; id <= e; id++)
                            {
                                var amp = GetAmpById(id);
                                // Stops at the first missing id, the same way IsAES and
                                // WRackAmpsUpdate treat gaps.
                                if (amp == null) { break; }
                                if (amp.AESMode == AESModes.AES_1_8)
                                {
                                    // Each tap runs across to the amp's first AES dot and is
                                    // drawn. A new path then starts at the second dot and returns
                                    // 32 px left, where the trunk continues down the rack.
                                    po.Y = amp.PortsAes[0].Location.Y + 4;
                                    po_list.Add(po);
                                    po.X = GetAmpById(id).PortsAes[0].Location.X;
                                    po_list.Add(po);

                                    gbufRack.DrawLines(new Pen(colAES_1_8), po_list.ToArray());
                                    po_list.Clear();
                                    po.X = amp.PortsAes[1].Location.X;
                                    po.Y = amp.PortsAes[1].Location.Y + 4;
                                    po_list.Add(po);
                                    po.X = amp.PortsAes[1].Location.X - 32;
                                    po_list.Add(po);
                                }
                            }
                            // Draws the pending path from the last tap's return point.
                            gbufRack.DrawLines(new Pen(colAES_1_8), po_list.ToArray());
                        }
                        // The trunk continues from the current point down to Y 465, below the
                        // frame bottom at 450.
                        po_list.Add(po);
                        po.Y = 465;
                        po_list.Add(po);

                        // When no later rack has an amp in this mode, the run ends here with a
                        // terminator circle and the loop stops.
                        if (IsAES(8 + (rn * 8), 31, AESModes.AES_1_8) == false)
                        {
                            // The terminator leg drops to Y 530, steps 15 px right and ends in a
                            // 10 px circle centred there.
                            po.Y = 530;
                            po_list.Add(po);
                            po.X += 15;
                            po_list.Add(po);
                            gbufRack.DrawLines(new Pen(colAES_1_8), po_list.ToArray());
                            gbufRack.DrawArc(new Pen(colAES_1_8), po.X - 5, po.Y - 5, 10, 10, 0, 360);
                            break;
                        }

                        // When the next rack has amps in this mode, the run steps right past this
                        // rack's edge (40 + 200·rn + 150 + 20) so it can drop into the next
                        // column.
                        if (IsAES(8 + (rn * 8), 15 + (rn * 8), AESModes.AES_1_8))
                        {
                            po_list.Add(po);
                            // For rack 0 the crossing lies at X 40 + 0 + 150 + 20 = 210.
                            po.X = 40 + (RackStepX * rn) + 150 + 20;
                            po_list.Add(po);

                            gbufRack.DrawLines(new Pen(colAES_1_8), po_list.ToArray());
                            // The point list is not cleared, so the next rack's run continues from
                            // the crossing point.
                            po_list.Add(po);
                        }
                    }
                }

                // This mirrors the AES 1-8 drawing. It uses a 17 px offset instead of 32 and
                // different Y stops, so the two trunks run side by side without overlapping.
                if (IsAES(0, 31, AESModes.AES_9_16))
                {
                    po_list.Clear();
                    po = BottomCenter(rec2);
                    po_list.Add(po);
                    po.Y += 25;
                    po_list.Add(po);
                    // The column is 17 px left of amp 0's AES dot, at X 30, which is between the
                    // AES 1-8 column at 15 and the amps.
                    po.X = GetAmpById(0).PortsAes[0].Location.X - 17;
                    po_list.Add(po);
                    for (int rn = 0; rn < 4; rn++)
                    {
                        int s = rn * 8;
                        int e = (rn * 8) + 7;
                        if (IsAES(s, e, AESModes.AES_9_16))
                        {
                            for (int id = s; id <= e; id++)
                            {
                                var amp = GetAmpById(id);
                                if (amp == null) { break; }
                                if (amp.AESMode == AESModes.AES_9_16)
                                {
                                    po.Y = amp.PortsAes[0].Location.Y + 4;
                                    po_list.Add(po);
                                    po.X = GetAmpById(id).PortsAes[0].Location.X;
                                    po_list.Add(po);

                                    gbufRack.DrawLines(new Pen(colAES_9_16), po_list.ToArray());
                                    po_list.Clear();
                                    po.X = amp.PortsAes[1].Location.X;
                                    po.Y = amp.PortsAes[1].Location.Y + 4;
                                    po_list.Add(po);
                                    po.X = amp.PortsAes[1].Location.X - 17;
                                    po_list.Add(po);
                                }
                            }
                            gbufRack.DrawLines(new Pen(colAES_9_16), po_list.ToArray());
                        }
                        po_list.Add(po);
                        // This run goes down to Y 455, 10 px above the AES 1-8 run, and its
                        // terminator sits at 500 instead of 530, so the two terminators stay
                        // apart.
                        po.Y = 455;
                        po_list.Add(po);

                        if (IsAES(8 + (rn * 8), 31, AESModes.AES_9_16) == false)
                        {
                            po.Y = 500;
                            po_list.Add(po);
                            po.X += 15;
                            po_list.Add(po);
                            gbufRack.DrawLines(new Pen(colAES_9_16), po_list.ToArray());
                            gbufRack.DrawArc(new Pen(colAES_9_16), po.X - 5, po.Y - 5, 10, 10, 0, 360);
                            break;
                        }

                        if (IsAES(8 + (rn * 8), 15 + (rn * 8), AESModes.AES_9_16))
                        {
                            // The crossing X sits 15 px further right than the AES 1-8 crossing,
                            // keeping the two trunks apart.
                            po.X = 40 + (RackStepX * rn) + 150 + 35;
                            po_list.Add(po);

                            gbufRack.DrawLines(new Pen(colAES_9_16), po_list.ToArray());
                        }
                    }
                }
            }
            // Copies the buffer to the panel and forces an immediate repaint.
            WizardRackShow();
            rackPanel.Update();
        }

        /// <summary>
        /// Scans ids startId..endId in order. It returns true at the first amp in the given mode
        /// and false at the first missing id, so a gap in ids hides every amp after it.
        /// </summary>
        private bool IsAES(int startId, int endId, AESModes mode)
        {
            // This false is returned only when the range holds no gap and no matching amp, or when
            // the range is empty.
            bool result = false;

            for (int id = startId; id <= endId; id++)
            {
                var amp = GetAmpById(id);
                if (amp == null) { return false; }
                if (amp.AESMode == mode)
                {
                    return true;
                }
            }

            return result;
        }

        private Point BottomCenter(Rectangle rectangle)
        {
            // For the ETHERNET box (320, 30, 100, 20) this gives (370, 50).
            return new Point(rectangle.X + (rectangle.Width / 2), rectangle.Y + rectangle.Height);
        }

        /// <summary>
        /// Keeps R, G and B but forces alpha to 255. Without this, colours built from AESModes
        /// would be fully transparent.
        /// </summary>
        private Color ColorAlpha(Color color)
        {
            return Color.FromArgb(255, color.R, color.G, color.B);
        }

        /// <summary>
        /// Each mode value is also the RGB of its drawing colour. Color.FromArgb on these values
        /// yields alpha 0, so ColorAlpha must be applied before the value is used as a pen or
        /// brush.
        /// </summary>
        public enum AESModes { AES_0_0 = 0xFFFFFF, AES_1_8 = 0xEEAA00, AES_9_16 = 0x00A2FF };

        private Color ColorFromAes(AESModes modes)
        {
            // Gives a full-alpha colour for an AES mode. It is used for the rings on amp dots.
            return ColorAlpha(Color.FromArgb((int)modes));
        }

        /// <summary>
        /// Lays amps out eight per rack column in id order. The slot is at X = 50 + 200·rack and Y
        /// = 130 + 40·slot. For example, id 9 goes to rack 1, slot 1, at (250, 170). The method
        /// also rebuilds both AES dots on the left edge and both 485 dots on the right edge, 12 px
        /// apart.
        /// </summary>
        private void WRackAmpsUpdate()
        {
            int rackN = 0;
            int ampOnRack = 0;

            // Walks ids 0 to Count-1 in order through GetAmpById. An amp with id -1, or with an id
            // at or above the count, is not placed and keeps its old rack position.
            for (int id = 0; id < Data.AmpList.Count; id++)
            {
                Entity amp = GetAmpById(id);

                if (amp != null)
                {
                    Point location = new Point(40 + (RackStepX * rackN) + 10, 130 + (ampOnRack * 40));

                    amp.RackPanel.Location = location;
                    // Every amp slot is 130 by 30.
                    amp.RackPanel.Size = new Size(130, 30);
                    amp.PortsAes.Clear();
                    // AES nodes sit 3 px left of the slot, 6 and 18 px down.
                    location.X -= 3;
                    location.Y += 6;
                    amp.PortsAes.Add(new Node(location));
                    location.Y += 12;
                    amp.PortsAes.Add(new Node(location));

                    amp.Ports485.Clear();
                    location = amp.RackPanel.Location;
                    // 485 nodes sit 3 px inside the slot's right edge, at X 177 for rack 0, 6 and
                    // 18 px down.
                    location.X += amp.RackPanel.Size.Width - 3;
                    location.Y += 6;
                    amp.Ports485.Add(new Node(location));
                    location.Y += 12;
                    amp.Ports485.Add(new Node(location));

                    ampOnRack++;
                    // After eight amps (slots 0–7) the next amp starts a new rack column.
                    if (ampOnRack > 7)
                    {
                        ampOnRack = 0;
                        rackN++;
                    }
                }
            }
        }

        public Entity GetAmpById(int id)
        {
            // Returns the first amp with this id, or null. GetAmp behaves the same way.
            foreach (Entity amp in Data.AmpList)
            {
                if (amp.Id == id)
                {
                    return amp;
                }
            }
            return null;
        }

        /// <summary>
        /// Draws straight onto the panel from the back buffer, so Paint only blits and does not
        /// redraw.
        /// </summary>
        private void WizardRackShow()
        {
            // A new Graphics is taken from the window handle on each call.
            RackPanelGraph = Graphics.FromHwnd(rackPanel.Handle);
            RackPanelGraph.DrawImageUnscaled(bufRack, Point.Empty);
        }

        /// <summary>
        /// Resizing does not redraw the rack view.
        /// </summary>
        private void rackPanel_Resize(object sender, EventArgs e)
        {
        }

        private void rackPanel_Paint(object sender, EventArgs e)
        {
            // Paint only copies the buffer, so WizardRackDraw must already have filled it.
            WizardRackShow();
        }

        /// <summary>
        /// A design change applies the 5.1/7.1 switch and then rebuilds. Count and checkbox changes
        /// only rebuild. ShowAll changes nothing here.
        /// </summary>
        public void GroupsUpdate(ParameterNames parameterName)
        {
            switch (parameterName)
            {
                case ParameterNames.AudioSystemDesign:
                    // SetGroups(ASystems) already ends with SetGroups(), so the rebuild below runs
                    // a second time. For "None" only that last rebuild runs, and it returns early.
                    string aSystem = GetParameter(ParameterNames.AudioSystemDesign).Value;
                    if (aSystem == "5.1")
                    {
                        SetGroups(ASystems.AS51);
                    }
                    if (aSystem == "7.1")
                    {
                        SetGroups(ASystems.AS71);
                    }
                    SetGroups();
                    break;
                // ShowAll affects visibility only and changes no groups.
                case ParameterNames.ShowAll:
                    break;
                case ParameterNames.BassManegementSpeakersProvided:
                case ParameterNames.SymmetricRoom:
                case ParameterNames.ScreenGroupsQuantity:
                case ParameterNames.ScreenWallLeft:
                case ParameterNames.ScreenWallLeftCenter:
                case ParameterNames.ScreenWallCenter:
                case ParameterNames.ScreenWallRightCenter:
                case ParameterNames.ScreenWallRight:
                case ParameterNames.ScreenWallLFE:
                case ParameterNames.SurroundSpeakersEachSideWall:
                case ParameterNames.AdditionalGroupSpeakersEachSideWall:
                case ParameterNames.BassManegementSpeakersEachSideWall:
                case ParameterNames.LeftWallSurroundSpeakers:
                case ParameterNames.LeftWallAdditionalGroupSpeakers:
                case ParameterNames.LeftWallBassManegementSpeakers:
                case ParameterNames.RightWallSurroundSpeakers:
                case ParameterNames.RightWallAdditionalGroupSpeakers:
                case ParameterNames.RightWallBassManegementSpeakers:
                case ParameterNames.RearWallSurroundSpeakersPerGroup:
                case ParameterNames.RearWallAdditionalSpeakersPerGroup:
                case ParameterNames.RearWallBassManagementSpeakersPerGroup:
                case ParameterNames.RearWallLeftSurroundSpeakers:
                case ParameterNames.RearWallLeftAdditionalGroupSpeakers:
                case ParameterNames.RearWallLeftBassManagementSpeakers:
                case ParameterNames.RearWallRightSurroundSpeakers:
                case ParameterNames.RearWallRightAdditionalGroupSpeakers:
                case ParameterNames.RearWallRightBassManagementSpeakers:
                case ParameterNames.ShowSymmetricBass:
                case ParameterNames.ShowNoneSymmetricBass:
                    SetGroups();
                    break;
                // Other names, such as project, room and dimension fields, change no groups.
                default:
                    break;
            }
        }

        /// <summary>
        /// Shrinking removes speakers from the end. Growing appends blank speakers coloured by
        /// group type.
        /// </summary>
        public void SetGroupSpeakerCount(SpeakerGroupTypes type, int count)
        {
            var group = GetGroup(type);
            // When no group has that type, nothing changes.
            if (group == null) { return; }
            if (group.Speakers.Count != count)
            {
                // Extra speakers are collected first, so removing them does not shift the indices
                // still being read.
                var delete = new List<Speaker>();
                if (group.Speakers.Count > count)
                {
                    for (int i = count; i < group.Speakers.Count; i++)
                    {
                        delete.Add(group.Speakers[i]);
                    }

                    foreach (Speaker speaker in delete)
                    {
                        // RemoveSpeaker finds the speaker by hash code and flags the lines on its
                        // ports for deletion.
                        group.RemoveSpeaker(speaker.GetHashCode());
                    }
                }
                else
                {
                    for (int i = group.Speakers.Count; i < count; i++)
                    {
                        // A new speaker has no ranges and no ports, so the group's ports and
                        // height stay the same until the speaker's ports are calculated.
                        var speaker = new Speaker();
                        speaker.GroupType = type;
                        speaker.BackColor = GetSpeakerBackColor(speaker);
                        speaker.Group = group;
                        group.Speakers.Add(speaker);
                    }
                }
            }
        }

        /// <summary>
        /// Additional groups (LSSA, RSSA, LRSA, RRSA) use the outer hall colour, and all others use
        /// the inner colour.
        /// </summary>
        private Color GetSpeakerBackColor(Speaker speaker)
        {
            switch (speaker.GroupType)
            {
                case SpeakerGroupTypes.LSSA:
                case SpeakerGroupTypes.RSSA:
                case SpeakerGroupTypes.LRSA:
                case SpeakerGroupTypes.RRSA:
                    return ColorHallOut;
                default:
                    return ColorHallIn;
            }
        }

        private void CreateSpeaker(SpeakerGroupTypes type, int id, Point location, Size size)
        {
            // Positions the speaker at index id of the group of this type and sizes it 10 by 10. A
            // missing group or an index outside the list changes nothing.
            Group group = GetGroup(type);
            if (group == null) { return; }
            if (id < 0) { return; }
            if (id >= group.Speakers.Count) { return; }
            group.Speakers[id].Location = location;
            group.Speakers[id].Size = new Size(10, 10);
        }

        public List<Speaker> AllSpeakers()
        {
            // Collects speakers, in group order, from the project's shared Drawing through
            // Interface.Project, not from this instance's Data.
            var speakers = new List<Speaker>();
            foreach (var group in Interface.Project.Drawing.Data.GroupList)
            {
                foreach (var speaker in group.Speakers)
                {
                    speakers.Add(speaker);
                }
            }
            return speakers;
        }

        public void Arrange()
        {
            // Each column keeps a cursor rectangle, and all three start at Y 20.
            AmpArrange = new Rectangle(PositionAmpX, 20, 0, 0);
            ConArrange = new Rectangle(PositionConX, 20, 0, 0);
            GroupArrange = new Rectangle(PositionGroupX, 20, 0, 0);

            foreach (var group in Data.GroupList)
            {
                // Arranged marks groups already placed under some amp, so the pass after the amps
                // stacks only the rest.
                group.Arranged = false;
            }

            foreach (var amp in Data.AmpList)
            {
                amp.Location = AmpArrange.Location;
                Log.Add($"amp.Location {amp.Location}");
                // The connector and group columns restart at the top of the current amp.
                ConArrange.Location = new Point(PositionConX, amp.Top);
                GroupArrange.Location = new Point(PositionGroupX, amp.Top);

                // Every entity downstream of this amp, nearest first, without duplicates. A group
                // reached from several amps is moved again by each, so the last amp that reaches
                // it decides its place.
                foreach (var entity in amp.GetConnectedAll())
                {
                    switch (entity.Type)
                    {
                        case ObjectTypes.Group:
                            entity.Location = GroupArrange.Location;
                            entity.Arranged = true;
                            GroupArrange.Size = entity.Size;
                            // The next group goes 20 px below this one.
                            GroupArrange.Location = new Point(PositionGroupX, GroupArrange.Top + entity.Size.Height + 20);
                            Log.Add($"entity.Location {entity.Location}");
                            break;
                        case ObjectTypes.Connector:
                            entity.Location = ConArrange.Location;
                            ConArrange.Size = entity.Size;
                            // Each connector moves right by its width plus 40 and down by its
                            // height plus 20. With width 90 and a start at X 220, the next one
                            // starts at 350.
                            ConArrange.Location = new Point(entity.Location.X + entity.Size.Width + 40, ConArrange.Top + entity.Size.Height + 20);
                            break;
                        default:
                            break;
                    }
                }

                // The next amp starts below the lowest of the connector column, the group column
                // and this amp's line drops. An amp at Y 20, 50 tall with 4 ports, gives 20 + 50 +
                // 40 + 20 = 130.
                int y = Math.Max(ConArrange.Top, GroupArrange.Top);
                y = Math.Max(y, amp.Location.Y + amp.Size.Height + (amp.Ports.Count * 10) + 20);
                AmpArrange.Location = new Point(AmpArrange.Left, y);
            }

            // Groups that no amp reaches are stacked after the last used position in the group
            // column.
            foreach (var group in Data.GroupList)
            {
                if (group.Arranged == false)
                {
                    group.Location = GroupArrange.Location;
                    group.Arranged = true;
                    GroupArrange.Size = group.Size;
                    GroupArrange.Location = new Point(PositionGroupX, GroupArrange.Top + group.Size.Height + 20);
                }

            }

            Update();
            Show();
        }

        /// <summary>
        /// Cursors for Arrange's three columns. Only their Location, Left and Top are read.
        /// </summary>
        private Rectangle AmpArrange;
        private Rectangle ConArrange;
        private Rectangle GroupArrange;

        private Size SizeIncreace(Size size, Size addSize)
        {
            return new Size(size.Width + addSize.Width, size.Height + addSize.Height);
        }

        private Size SizeIncreaceWidth(Size size, Size addSize)
        {
            return new Size(size.Width + addSize.Width, size.Height);
        }

        private Size SizeIncreaceHeight(Size size, Size addSize)
        {
            return new Size(size.Width, size.Height + addSize.Height);
        }

        /// <summary>
        /// The first six values name parameter groups, and the rest name parameters. They are the
        /// keys that GetParameter, SetGroups and GroupsUpdate use.
        /// </summary>
        public enum ParameterNames
        {
            Main, RoomProperties, System, ScreenWall, SideWalls, RearWall,
            ProjectName, RoomNumber, RoomName,
            RoomLength, RoomWidth, HeightAtScreen, HeightAtBooth, DistFromScreenToFirstRow,
            AudioSystemDesign, BassManegementSpeakersProvided, SymmetricRoom,
            ScreenGroupsQuantity, ScreenWallLeft, ScreenWallLeftCenter, ScreenWallCenter, ScreenWallRightCenter, ScreenWallRight, ScreenWallLFE,
            SurroundSpeakersEachSideWall, AdditionalGroupSpeakersEachSideWall, BassManegementSpeakersEachSideWall,
            LeftWallSurroundSpeakers, LeftWallAdditionalGroupSpeakers, LeftWallBassManegementSpeakers,
            RightWallSurroundSpeakers, RightWallAdditionalGroupSpeakers, RightWallBassManegementSpeakers,
            RearWallSurroundSpeakersPerGroup, RearWallAdditionalSpeakersPerGroup, RearWallBassManagementSpeakersPerGroup,
            RearWallLeftSurroundSpeakers, RearWallLeftAdditionalGroupSpeakers, RearWallLeftBassManagementSpeakers,
            RearWallRightSurroundSpeakers, RearWallRightAdditionalGroupSpeakers, RearWallRightBassManagementSpeakers,
            ShowAll, ShowSymmetricBass, ShowNoneSymmetricBass
        };

        /// <summary>
        /// GetParameterType returns Text for a name it cannot find.
        /// </summary>
        public enum ParameterTypes { None, CheckBox, ComboBox, Text }

        public class Parameter
        {
            /// <summary>
            /// XmlSerializer needs a public parameterless constructor to recreate parameters when
            /// loading.
            /// </summary>
            public Parameter() { }

            /// <summary>
            /// The parameter is shown only while ShowIfParameter's value equals showIfValue.
            /// </summary>
            public Parameter(ParameterNames name, ParameterTypes type, string text, string value, ParameterNames showIfParameter, string showIfValue)
            {
                Name = name;
                Type = type;
                Text = text;
                Value = value;
                ShowIfParameter = showIfParameter;
                ShowIfValue = showIfValue;
            }

            public Parameter(ParameterNames name, ParameterTypes type, string text, string[] items, string value, ParameterNames showIfParameter, string showIfValue)
            {
                Name = name;
                Type = type;
                Text = text;
                // Combo choices are appended to Items, which starts empty.
                Items.AddRange(items);
                Value = value;
                ShowIfParameter = showIfParameter;
                ShowIfValue = showIfValue;
            }

            public event ParameterChangedArgument ParameterChanged;
            /// <summary>
            /// Name identifies the parameter in lookups and is passed with each change event.
            /// </summary>
            public ParameterNames Name;
            public ParameterTypes Type;
            public string Text;
            private string _value;

            public List<string> Items = new List<string>();
            /// <summary>
            /// A visibility flag, true by default. The show condition itself lives in
            /// ShowIfParameter and ShowIfValue.
            /// </summary>
            public bool Visible = true;
            public ParameterNames ShowIfParameter;
            public string ShowIfValue;

            /// <summary>
            /// Assigning Value raises ParameterChanged. The ValueInt and ValueBool setters write
            /// the field directly and do not raise it.
            /// </summary>
            public string Value
            {
                get { return _value; }
                set
                {
                    _value = value;
                    ParameterChanged?.Invoke(Name);
                }
            }

            [XmlIgnore]
            public int ValueInt
            {
                // Text that does not parse reads as 0.
                get
                {
                    int result = 0;
                    // TryParse leaves 0 when parsing fails.
                    int.TryParse(_value, out result);
                    return result;
                }
                set => _value = value.ToString();
            }

            [XmlIgnore]
            public bool ValueBool
            {
                // Only "True" or "False" (any case) parse. Anything else reads as false.
                get
                {
                    bool result = false;
                    // TryParse leaves false when parsing fails.
                    bool.TryParse(_value, out result);
                    return result;
                }
                set => _value = value.ToString();
            }
        }

        /// <summary>
        /// Carries the name of the parameter that changed.
        /// </summary>
        public delegate void ParameterChangedArgument(ParameterNames parameterName);

        public class ParameterGroup
        {
            /// <summary>
            /// Parameterless constructor used when loading from XML.
            /// </summary>
            public ParameterGroup() { }

            public ParameterGroup(ParameterNames groupName, string name, List<Parameter> parameters)
            {
                GroupName = groupName;
                GroupNameText = name;
                Parameters = parameters;
            }

            public ParameterNames GroupName;
            public string GroupNameText;
            /// <summary>
            /// The parameters of this group, in display order.
            /// </summary>
            public List<Parameter> Parameters = new List<Parameter>();
            /// <summary>
            /// Display flags of the group, both true by default.
            /// </summary>
            public bool Show = true;
            public bool Visible = true;
        }

        public Parameter GetParameter(ParameterNames parameterName)
        {
            // Returns the first parameter with this name across all groups, or null. SetGroups and
            // GroupsUpdate read .Value straight from the result, so every name they use must exist
            // in Data.Parameters.
            foreach (ParameterGroup parameterGroup in Data.Parameters)
            {
                foreach (Parameter parameter in parameterGroup.Parameters)
                {
                    if (parameter.Name == parameterName)
                    {
                        return parameter;
                    }
                }
            }
            return null;
        }

        public ParameterTypes GetParameterType(ParameterNames parameterName)
        {
            // Returns Text when no parameter has this name.
            foreach (ParameterGroup parameterGroup in Data.Parameters)
            {
                foreach (Parameter parameter in parameterGroup.Parameters)
                {
                    if (parameter.Name == parameterName)
                    {
                        return parameter.Type;
                    }
                }
            }
            return ParameterTypes.Text;
        }

        public Entity GetAmp(int id)
        {
            // Returns the first amp with this id, or null.
            foreach (Entity entity in Data.AmpList)
            {
                if (entity.Id == id)
                {
                    return entity;
                }
            }
            return null;
        }

        /// <summary>
        /// Before saving, object references are replaced by hash codes, which act as link keys. A
        /// NodeId of 0 means no connection. DataRestore matches these keys against the Line Begin
        /// and End ids.
        /// </summary>
        public void DataPrepare()
        {
            foreach (Line line in Data.LineList)
            {
                // Each line stores the hash codes of its own nodes.
                line.BeginId = line.Begin == null ? 0 : line.Begin.GetHashCode();
                line.EndId = line.End == null ? 0 : line.End.GetHashCode();
            }
            foreach (Entity entity in Data.AmpList)
            {
                foreach (Port port in entity.Ports)
                {
                    // Each port records the key of its node, or 0 when it is free.
                    port.NodeId = port.Node == null ? 0 : port.Node.GetHashCode();
                }
                foreach (Bridge bridge in entity.Bridges)
                {
                    // Bridge ports are not in Ports, so their keys are written separately.
                    bridge.Port.NodeId = bridge.Port.Node == null ? 0 : bridge.Port.Node.GetHashCode();
                }
            }
            foreach (Group group in Data.GroupList)
            {
                // Group ports come from the speakers, so all speaker ports get keys here.
                foreach (Port port in group.Ports())
                {
                    port.NodeId = port.Node == null ? 0 : port.Node.GetHashCode();
                }
            }
            foreach (Entity entity in Data.ConnectorList)
            {
                foreach (Port port in entity.Ports)
                {
                    port.NodeId = port.Node == null ? 0 : port.Node.GetHashCode();
                }
            }
        }

        /// <summary>
        /// Rebuilds back-references after loading. Bridge b is rejoined to ports 2b and 2b+1, so
        /// the saved port order must keep bridge pairs adjacent. The last loop resends group
        /// speaker models to whatever they are wired to.
        /// </summary>
        public void DataRestore()
        {
            foreach (Line line in Data.LineList)
            {
                // Colours come back from the stored ARGB values, because the Color properties are
                // not serialised.
                line.Color = Color.FromArgb(line.ColorArgb);
                // Every saved line needs both nodes. The links from node to line are not
                // serialised, so they are set again here.
                line.Begin.Line = line;
                line.End.Line = line;
            }
            foreach (Entity entity in Data.AmpList)
            {
                entity.Color = Color.FromArgb(entity.ColorArgb);
                // Port.Entity is not serialised. It is restored before Connect, because Connect
                // reads the entity's type.
                foreach (Port port in entity.Ports)
                {
                    port.Entity = entity;
                    // Connect also points the node's Port back at this port. For amp and connector
                    // ports it clears the speaker model, which the last loop restores.
                    port.Connect(GetNode(port.NodeId));
                }
                int b = 0;
                foreach (Bridge bridge in entity.Bridges)
                {
                    bridge.Port.Entity = entity;
                    bridge.Port.Bridge = bridge;
                    bridge.Port.Connect(GetNode(bridge.Port.NodeId));
                    // The bridge's port list is rebuilt so that it holds the restored port
                    // objects.
                    entity.Bridges[b].Ports = new List<Port>();
                    entity.Bridges[b].Ports.Add(entity.Ports[(b * 2) + 0]);
                    entity.Ports[(b * 2) + 0].Bridge = entity.Bridges[b];
                    entity.Bridges[b].Ports.Add(entity.Ports[(b * 2) + 1]);
                    entity.Ports[(b * 2) + 1].Bridge = entity.Bridges[b];
                    b += 1;
                }
            }
            foreach (Group group in Data.GroupList)
            {
                group.Color = Color.FromArgb(group.ColorArgb);
                foreach (Port port in group.Ports())
                {
                    // Group ports belong to the group as their entity, the same way Ports() builds
                    // them.
                    port.Entity = group;
                    port.Connect(GetNode(port.NodeId));
                    Presets.GetPresetByName(port.PresetName, 0);
                }
                foreach (Speaker speaker in group.Speakers)
                {
                    // Speaker.Group and Port.Speaker are not serialised, so these links are set
                    // again here.
                    speaker.Group = group;
                    foreach (Port port in speaker.Ports)
                    {
                        port.Speaker = speaker;
                    }
                }
            }
            foreach (Entity entity in Data.ConnectorList)
            {
                entity.Color = Color.FromArgb(entity.ColorArgb);
                foreach (Port port in entity.Ports)
                {
                    port.Entity = entity;
                    port.Connect(GetNode(port.NodeId));
                }
            }
            foreach (Group entity in Data.GroupList)
            {
                foreach (Port port in entity.Ports())
                {
                    if (port.Node != null)
                    {
                        // Pushes the group's speaker model to the amp or connector port at the
                        // other end, then lets that port merge the model and pass it upstream.
                        port.Node.OtherNode().Port.SpeakerModel = port.SpeakerModel;
                        port.Node.OtherNode().Port.SetPreset();
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for an id not found, and the port then stays unconnected.
        /// </summary>
        private Node GetNode(int id)
        {
            foreach (Line line in Data.LineList)
            {
                // Both ends of each line are checked, and the first line with a matching key wins.
                if (line.BeginId == id)
                {
                    return line.Begin;
                }
                if (line.EndId == id)
                {
                    return line.End;
                }
            }
            return null;
        }

        /// <summary>
        /// For 9-16 the 1-8 channels are added first and the 9-16 channels appended after them. A
        /// 5.1 system then lists 12 entries.
        /// </summary>
        public void SetAesList(AESModes aesMode, ASystems aSystem)
        {
            // With AES_0_0, or with a system other than 5.1 or 7.1, the list stays empty.
            AesChannelList.Clear();
            if (aesMode == AESModes.AES_1_8 || aesMode == AESModes.AES_9_16)
            {
                switch (aSystem)
                {
                    case ASystems.AS51:
                        // Both 1-8 and 9-16 start with the 1-8 names.
                        AesChannelList.AddRange(AesChannelList_1_8_51);
                        break;
                    case ASystems.AS71:
                        AesChannelList.AddRange(AesChannelList_1_8_71);
                        break;
                    default:
                        break;
                }
            }
            if (aesMode == AESModes.AES_9_16)
            {
                switch (aSystem)
                {
                    case ASystems.AS51:
                        AesChannelList.AddRange(AesChannelList_9_16_51);
                        break;
                    case ASystems.AS71:
                        AesChannelList.AddRange(AesChannelList_9_16_71);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Setting the same value as before does nothing.
        /// </summary>
        public bool EnableAES_9_16
        {
            get
            {
                return Data.EnableAES_9_16;
            }

            // Turning AES 9-16 on adds groups "Group 9" to "Group 16" with ids 8–15 on channels
            // 8–15. Turning it off deletes those ids.
            set
            {
                // The branch follows the value stored before the change, so turning off removes
                // ids 8 to 15 and turning on creates them.
                if (Data.EnableAES_9_16 == value) { return; }
                if (Data.EnableAES_9_16)
                {
                    for (int id = 8; id <= 15; id++)
                    {
                        DeleteGroup(id);
                    }
                }
                else
                {
                    for (int id = 8; id <= 15; id++)
                    {
                        // The names "Group 9" to "Group 16" do not parse as a group type, so these
                        // become User groups. An existing group with the same name is reused and
                        // keeps its id.
                        GroupsAdd(id, "Group " + (id + 1), id, ObjectTypes.Group, HallSideColor);
                    }
                }
                Data.EnableAES_9_16 = value;
            }
        }

        /// <summary>
        /// Removes every group with this id straight from GroupList. The group's speakers and lines
        /// are not touched here.
        /// </summary>
        public void DeleteGroup(int id)
        {
            for (int id2 = 0; id2 < Data.GroupList.Count; id2++)
            {
                Group group = Data.GroupList[id2];
                if (group.Id == id)
                {
                    Data.GroupList.Remove(group);
                }
            }
        }

        private void MenuMouseClick(object sender, MouseEventArgs e)
        {
            // The menu closes before the action runs.
            MenuList.Visible = false;

            // Tag holds the entity that RightClick opened the menu for, and SelectedIndex is the
            // row last hovered.
            var entity = (Entity)MenuList.Tag;
            int select = MenuList.SelectedIndex;

            switch (entity.Type)
            {
                // Menu rows are: one per bridge, then a separator, "Remove", another separator,
                // and the devices. After the bridge count is subtracted, 1 means Remove and 3
                // onward maps to device index select − 3.
                case ObjectTypes.Amplifier:
                    if (select < entity.Bridges.Count)
                    {
                        // Toggling On enables one side of the pair and disables the other, and
                        // disabling a port deletes its line.
                        entity.Bridges[select].On = !entity.Bridges[select].On;
                        return;
                    }
                    select -= entity.Bridges.Count;
                    if (select == 1)
                    {
                        Remove(entity);
                        return;
                    }
                    else
                    {
                        select -= 3;
                        if (select < 0) { return; }
                        // The device is looked up with the row offset, and the model name gets an
                        // "A" suffix, matching the labels built in RightClick.
                        string type = TCPnet.DeviceList[select].Model.ToString() + "A";
                        // Device 0 gets the extra "E" suffix, matching the label built in
                        // RightClick.
                        if (select == 0)
                        {
                            type += "E";
                        }
                        foreach (Entity amp in Data.AmpList)
                        {
                            if (amp.Id == select)
                            {
                                if (amp == entity) { continue; }
                                // Assigning an id already used by another amp clears that amp's id
                                // to -1 and its model, after confirmation. Cancel changes nothing.
                                if (MessageBox.Show($"Amplifier {select + 1}-{type}" + " already in the connection diagram. Сontinuing will replace the amplifier.", "Warning", MessageBoxButtons.OKCancel) == DialogResult.OK)
                                {
                                    amp.Id = -1;
                                    amp.Model = "";
                                }
                                else { return; }
                            }
                        }
                        // The amp takes the chosen device's index as its id, together with the
                        // built model name.
                        entity.Id = select;
                        entity.Model = type;
                    }
                    break;
                // Menu rows 0–2 are Parallel-2..4 (select + 2 outputs), rows 3–5 are Serial-2..4
                // (select − 1 outputs), and row 6 is Remove.
                case ObjectTypes.Connector:
                    if (select == 6)
                    {
                        Remove(entity);
                        return;
                    }
                    var connector = (Connector)entity;
                    switch (select)
                    {
                        case 0:
                        case 1:
                        case 2:
                            connector.ConType = ConnectorTypes.Parallel;
                            // Row 1 is Parallel-3: 1 + 2 = 3 outputs. Row 4 is Serial-3: 4 − 1 = 3
                            // outputs.
                            connector.SetOutCount(select + 2);
                            break;
                        case 3:
                        case 4:
                        case 5:
                            connector.ConType = ConnectorTypes.Serial;
                            connector.SetOutCount(select - 1);
                            break;
                        default:
                            break;
                    }
                    break;
                case ObjectTypes.Group:
                    switch (select)
                    {
                        case 0:
                            // Row 0 is the only group action, and the handler receives the group's
                            // id.
                            EditGroupHandleEvent?.Invoke(entity.Id);
                            break;
                        default:
                            break;
                    }
                    break;
            }
        }

        private void MenuMouseMove(object sender, MouseEventArgs e)
        {
            // Selects the hovered row, so the click acts on it.
            Point p = MenuList.PointToClient(Cursor.Position);
            int idx = MenuList.IndexFromPoint(p);
            if (idx < 0) { return; }
            MenuList.SelectedIndex = idx;
        }

        /// <summary>
        /// Добавляет усилитель в коллекцию и выдает его Хэш-код
        /// </summary>
        public int AddAmp(int id, string model, int portN)
        {
            // Returns the hash code so the caller can identify this amp.
            var amp = new Entity(id, model, ObjectTypes.Amplifier);
            // New amps use the case colour.
            amp.Color = CaseColor;
            // The new amp goes below the lowest amp, including that amp's line drops. A bottom of
            // 70 with 4 ports gives py 110, so the amp is placed at Y 110 + 10 + 20 = 140.
            int py = 0;
            foreach (Entity amplifier in Data.AmpList)
            {
                py = Math.Max(py, amplifier.Bottom + (AmpLineStep * amplifier.Ports.Count));
            }
            amp.Type = ObjectTypes.Amplifier;
            amp.Location = new Point(Interval, py + AmpLineStep + Interval);
            amp.Size = AmpSize;

            for (int portID = 0; portID < portN; portID++)
            {
                // Ports are spread evenly across the case. With width 150 and 4 ports the pitch is
                // 30, giving X = 30, 60, 90, 120.
                int pitch = amp.Width / (portN + 1);
                // Count holds the total number of ports. GenerateLineNodes combines it with Id to
                // size each port's drop.
                var port = new Port(portID, portN);
                port.Id = portID;
                port.Type = PortTypes.Output;
                // Port positions are relative to the case and lie on its bottom edge.
                port.Location = new Point(pitch + (pitch * portID), amp.Height);
                port.Entity = amp;
                port.Enable = true;
                // New amp outputs start at 4 ohms, while a bridge output starts at 8 ohms.
                port.Resist = 4f;
                amp.Ports.Add(port);
            }

            // Ports are bridged in pairs (0-1, 2-3 and so on), so portN is expected to be even. An
            // odd count leaves the last port without a partner index.
            for (int portID = 0; portID < amp.Ports.Count; portID += 2)
            {
                // Bridges are named "1-2", "3-4" and so on. The Bridge constructor builds a
                // separate 8-ohm output at the midpoint of the pair, which stays disabled until
                // the bridge is switched on.
                var bridge = new Bridge(portID / 2, $"{portID + 1}-{portID + 2}", amp.Ports[portID], amp.Ports[portID + 1], amp);
                bridge.Port.Entity = amp;
                amp.Ports[portID].Bridge = bridge;
                amp.Ports[portID + 1].Bridge = bridge;
                amp.Bridges.Add(bridge);
            }

            Data.AmpList.Add(amp);

            Update();
            Show();

            // The hash code is the caller's handle to this amp.
            return amp.GetHashCode();
        }

        public void AddConnector(int id, string model, ConnectorTypes type, int outCount)
        {
            // This first height is replaced by SetOutCount, which sets 40 + 25·outCount, for
            // example 90 for two outputs.
            int height = outCount * Interval + Interval;
            var connector = new Connector(id, model, type);
            connector.Color = CaseColor;
            int py = 0;
            foreach (Entity entity in Data.ConnectorList)
            {
                py = Math.Max(py, entity.Bottom);
            }
            // Connectors are stacked at X 400, each 20 px below the lowest existing connector.
            connector.Location = new Point(400, py + Interval);
            connector.Size = new Size(ConnectorWidth, height);
            var port = new Port(0, 0);
            port.Entity = connector;
            port.Enable = true;
            port.Type = PortTypes.Input;
            // Port 0 is the single input, on the left edge 50 px down.
            port.Location = new Point(0, 50);
            connector.Ports.Add(port);
            connector.SetOutCount(outCount);
            Data.ConnectorList.Add(connector);

            Update();
            Show();
        }

        public int GetMaxID(ObjectTypes type)
        {
            // An empty list gives -1.
            int id = -1;

            switch (type)
            {
                case ObjectTypes.Amplifier:
                    foreach (Entity entity in Data.AmpList)
                    {
                        id = Math.Max(id, entity.Id);
                    }
                    break;
                case ObjectTypes.Connector:
                    foreach (Entity entity in Data.ConnectorList)
                    {
                        id = Math.Max(id, entity.Id);
                    }
                    break;
                case ObjectTypes.Group:
                    foreach (Group entity in Data.GroupList)
                    {
                        id = Math.Max(id, entity.Id);
                    }
                    break;
            }
            return id;
        }

        public enum ConnectorTypes { Parallel, Serial }
        public enum ObjectTypes { Amplifier, Group, Connector }
        public enum PortTypes { Input, Output }

        private void ClearGraph()
        {
            // Clears the buffer to the panel's back colour.
            gbuf.Clear(MainPanel.BackColor);
        }

        public void Update()
        {
            // The order matters. Cases are drawn first, and DrawGroup also resizes groups. Lines
            // are then purged and routed, Bezier points are built from the routes, and the lines
            // are drawn. The line in progress and the hover marks go on top.
            ClearGraph();
            DrawCases();
            GenerateLineNodes();
            GenerateDecorLines();
            DrawDecorLines();
            DrawLink(Color.Brown);
            DrawMarks();
        }

        public void Show()
        {
            // Copies the part of the buffer that fits the panel. Update must run first for any
            // change to appear.
            Rectangle rect = new Rectangle(Point.Empty, MainPanel.Size);
            GraphPanel.DrawImageUnscaled(buf, rect);
        }

        private void panel_Resize(object sender, EventArgs e)
        {
            // A new Graphics is taken after resize because the old one keeps the previous clip
            // size.
            GraphPanel = MainPanel.CreateGraphics();
            Show();
        }

        private void panel_MouseDown(object sender, MouseEventArgs e)
        {
            // Any press closes an open context menu.
            MenuList.Visible = false;
            switch (e.Button)
            {
                case MouseButtons.Left: LeftClick(e.Location); break;
                case MouseButtons.Right: RightClick(e.Location); break;
            }
        }

        public delegate void SelectDelegate(Entity entity);
        /// <summary>
        /// Raised when a left press picks an entity rather than a port.
        /// </summary>
        public event SelectDelegate Selected;

        private void LeftClick(Point point)
        {
            MouseLDown = true;

            // PointOn always returns a Selection. On empty space, its Port, Node and Entity are
            // all null.
            Selection selection = PointOn(point);
            selection.MousePoint = point;

            if (selection != null)
            {
                if (selection.Port != null)
                {
                    if (selection.Port.Node == null)
                    {
                        // Clicking a free port starts a new line whose end follows the mouse.
                        // Clicking a wired port lifts its existing line off so it can be
                        // re-dropped.
                        Line newLine = NewLine(AbsLocation(selection.Port), AbsLocation(selection.Port));
                        // The new line's Begin is tied to the port, and its End follows the mouse.
                        ActiveNode = newLine.End;
                        selection.Port.Connect(newLine.Begin);
                    }
                    else
                    {
                        ActiveNode = selection.Port.Node;
                        Link = selection.Port.Node.Line;
                        // The line leaves LineList but stays in Link, so the release either adds
                        // it back on a valid port or removes it.
                        Data.LineList.Remove(Link);
                        selection.Port.Disconnect();
                        selection.Port.Entity.ColorCheck();
                    }
                    // A press on a port does not also start dragging the case the port sits on.
                    selection.Entity = null;
                }
                if (selection.Entity != null)
                {
                    ActiveEntity = selection.Entity;
                    // Stores the offset from the case's corner to the press, so dragging keeps the
                    // grip point under the cursor.
                    ActiveEntity.DragPoint = Geometry.PointDif(point, ActiveEntity.Location);
                    Selected?.Invoke(ActiveEntity);
                }

                // Clicking empty space starts panning, and the shift is measured from the
                // ShiftPoint at press time.
                if (selection.Node == null && selection.Entity == null && selection.Port == null)
                {
                    Drag = true;
                    DragPoint = point;
                    // Panning restarts from the current view shift.
                    ShiftStart = Data.ShiftPoint;
                }
            }

            Update();
            Show();
        }

        private Line NewLine(Point begin, Point end)
        {
            var line = new Line(begin, end);
            line.Begin.Line = line;
            line.End.Line = line;
            // Mouse-up commits whatever line is in Link, so the new line is stored there.
            Link = line;
            return line;
        }

        private void RightClick(Point click)
        {
            Selection selection = PointOn(click);
            // A right click outside every entity opens no menu.
            if (selection.Entity == null) { return; }
            MenuList.Items.Clear();
            switch (selection.Entity.Type)
            {
                case ObjectTypes.Amplifier:
                    foreach (Bridge bridge in selection.Entity.Bridges)
                    {
                        // Rows read "Bridge 1-2", or "UnBridge 1-2" while that bridge is on.
                        MenuList.Items.Add((bridge.On ? "Un" : "") + "Bridge " + bridge.Name);
                    }
                    MenuList.Items.Add("----------");
                    MenuList.Items.Add("Remove");
                    // Device rows appear only when devices exist. Their order must match the
                    // offsets that MenuMouseClick subtracts.
                    if (TCPnet.DeviceList.Count > 0)
                    {
                        MenuList.Items.Add("----------");
                        foreach (var device in TCPnet.DeviceList.Values)
                        {
                            // Only device 0 gets the "AE" suffix.
                            if (device.Id == 0)
                            {
                                MenuList.Items.Add($"{device.Id + 1} - {device.Model}AE");
                            }
                            else
                            {
                                MenuList.Items.Add($"{device.Id + 1} - {device.Model}A");
                            }
                        }
                    }
                    break;
                case ObjectTypes.Connector:
                    MenuList.Items.AddRange(new object[] { "Parallel-2", "Parallel-3", "Parallel-4",
                                                           "Serial-2",   "Serial-3",   "Serial-4",
                                                           "Remove"});
                    break;
                case ObjectTypes.Group:
                    MenuList.Items.AddRange(new object[] { "Edit Group speakers" });
                    break;
            }
            // Clamped so that the menu stays inside the right edge.
            MenuList.Location = new Point(Math.Min(click.X, MainPanel.Width - MenuList.Width), click.Y);
            MenuList.Height = MenuList.ItemHeight * MenuList.Items.Count + 4;
            MenuList.Tag = selection.Entity;
            MenuList.Visible = true;
        }

        /// <summary>
        /// Hits are tested in unshifted coordinates. Later matches overwrite earlier ones, so
        /// groups win over connectors, connectors over amps, and the last listed port wins.
        /// </summary>
        private Selection PointOn(Point click)
        {
            // Mouse coordinates are converted to diagram coordinates before they are compared with
            // stored locations.
            click = UnShift(click);
            Entity entity = null;
            Port port = null;
            Node nod = null;

            foreach (Entity amp in Data.AmpList)
            {
                foreach (Port candidate in amp.Ports)
                {
                    // Disabled ports are skipped, which hides both single ports of a bridged pair.
                    if (PointInRange(AbsLocation(candidate), click, Range) && candidate.Enable) { port = candidate; }
                }
                foreach (Bridge bridge in amp.Bridges)
                {
                    // Bridge ports are hit-tested only while their bridge is on.
                    if (bridge.On && PointInRange(AbsLocation(bridge.Port), click, Range) && bridge.Port.Enable) { port = bridge.Port; }
                }
                if (Geometry.PointInRect(click, new Rectangle(amp.Location, amp.Size))) { entity = amp; }
            }

            foreach (Entity connetor in Data.ConnectorList)
            {
                foreach (Port candidate in connetor.Ports)
                {
                    if (PointInRange(AbsLocation(candidate), click, Range) && candidate.Enable) { port = candidate; }
                }
                if (Geometry.PointInRect(click, new Rectangle(connetor.Location, connetor.Size))) { entity = connetor; }
            }

            foreach (Group group in Data.GroupList)
            {
                foreach (Port candidate in group.Ports())
                {
                    if (PointInRange(AbsLocation(candidate), click, Range) && candidate.Enable) { port = candidate; }
                }
                if (Geometry.PointInRect(click, new Rectangle(group.Location, group.Size))) { entity = group; }
            }

            return new Selection(port, nod, entity) { ShiftPoint = Data.ShiftPoint };
        }

        private void panel_MouseUp(object sender, MouseEventArgs e)
        {
            Point point = e.Location;
            // The release point is hit-tested the same way as the press.
            Selection selection = PointOn(point);

            if (e.Button == MouseButtons.Left)
            {
                if (selection == null)
                {
                    if (ActiveNode != null)
                    {
                        Entity amp = ActiveNode.Line.Begin.Port.Entity;
                        Remove(ActiveNode.Line);
                        amp.ColorCheck();
                    }
                }
                else
                {
                    // Releasing away from any port discards the line in progress.
                    if (selection.Port == null)
                    {
                        if (ActiveNode != null)
                        {
                            Remove(ActiveNode.Line);
                        }
                    }
                    else
                    {
                        // A drop on a free port wires nothing without a line in progress or a
                        // source port; the drag still ends below.
                        if (selection.Port.Node == null && ActiveNode != null && ActiveNode.OtherNode().Port != null)
                        {
                            if (!CompatiblePorts(selection.Port, ActiveNode.OtherNode().Port))
                            {
                                // A rejected drop also disconnects the target port, then removes
                                // the line along with its other end.
                                selection.Port.Disconnect();
                                Remove(ActiveNode.Line);
                            }
                            else
                            {
                                // The loose end snaps to the port's exact position.
                                ActiveNode.Location = AbsLocation(selection.Port);
                                selection.Port.Connect(ActiveNode);

                                // Lines are normalised so Begin is always the output side.
                                // Routing, presets and AES updates below rely on this.
                                if (Link.Begin.Port.Type == PortTypes.Input && Link.End.Port.Type == PortTypes.Output)
                                {
                                    Node temp = Link.Begin;
                                    Link.Begin = Link.End;
                                    Link.End = temp;
                                }
                                // The output side takes the input side's speaker model and preset,
                                // and the drop target then runs its own preset update.
                                Link.Begin.Port.SetPreset(Link.End.Port.SpeakerModel, Link.End.Port.PresetName);
                                selection.Port.SetPreset();

                                if (Link.Begin.Port.Entity.Type == ObjectTypes.Connector)
                                {
                                    // A connector output takes the destination's impedance.
                                    // ChangeResistence then recomputes the connector input and
                                    // anything that feeds it.
                                    Link.Begin.Port.ChangeResistence(Link.End.Port.Resist);
                                }
                                // The source takes the destination group's AES channel only when
                                // both are on the same AES line.
                                if (AesLineCorrect(Link.Begin.Port.Entity.AesN, Link.End.Port.Entity.AesN))
                                {
                                    Link.Begin.Port.Entity.AesN = Link.End.Port.Entity.AesN;
                                }
                                // Both ends carry the destination entity's channel. AesCheck on
                                // the source then derives the source entity's channel from its
                                // wired outputs.
                                Link.End.Port.AesN = Link.End.Port.Entity.AesN;
                                Link.Begin.Port.AesN = Link.End.Port.Entity.AesN;
                                if (Link.Begin.Port.Entity != null)
                                {
                                    Link.Begin.Port.Entity.AesCheck(null);
                                }
                                // The line takes the destination's colour, and the Color setter
                                // then runs ColorCheck on the source.
                                Link.Color = Link.End.Port.Entity.Color;
                                Data.LineList.Add(Link);
                                Link = new Line(Point.Empty, Point.Empty);
                            }
                        }
                        else
                        {
                            if (ActiveNode != null)
                            {
                                // Dropping on a port that is already wired discards the line.
                                Remove(ActiveNode.Line);
                            }
                        }
                    }
                }
                // Every left release ends line drawing, dragging and panning, whatever happened
                // above.
                ActiveNode = null;
                ActiveEntity = null;
                MouseLDown = false;
                Drag = false;
                Update();
                Show();
            }
        }

        /// <summary>
        /// Two channels are on the same AES line when they fall in the same block of eight. For
        /// example, channels 3 and 7 are both on line 0 and pass, while 7 and 8 (lines 0 and 1)
        /// fail.
        /// </summary>
        private bool AesLineCorrect(int aesChan1, int aesChan2)
        {
            int aesLine1 = aesChan1 / 8;
            int aesLine2 = aesChan2 / 8;
            return aesLine1 == aesLine2;
        }

        /// <summary>
        /// Two channels form a valid pair when they share a pair index (channel / 2). For example,
        /// 4 and 5 both give pair 2. In 5.1 the pairs 4↔6 and 5↔7 are also accepted. The rule is
        /// symmetric, so the order of the arguments does not matter.
        /// </summary>
        private bool AesPairCorrect(int aesChan1, int aesChan2)
        {
            // -1 / 2 is 0, so an unassigned channel shares pair 0 with channels 0 and 1.
            // CompatiblePorts skips this check when either side is -1.
            int aesPair1 = aesChan1 / 2;
            int aesPair2 = aesChan2 / 2;
            if (aesPair1 == aesPair2) { return true; }
            if (GetParameter(ParameterNames.AudioSystemDesign).Value == "5.1")
            {
                if (aesChan1 == 4 && aesChan2 == 6) { return true; }
                if (aesChan1 == 6 && aesChan2 == 4) { return true; }
                if (aesChan1 == 5 && aesChan2 == 7) { return true; }
                if (aesChan1 == 7 && aesChan2 == 5) { return true; }
            }
            return false;
        }

        /// <summary>
        /// The checks run in a fixed order, and the first failure ends the check. If either group
        /// has AesN -1 (unassigned), the pair check is skipped. Ports of the same direction are
        /// rejected. An output whose impedance is above the input's is rejected. A connector input
        /// is accepted only after the connector already drives at least one output. Finally both
        /// ends must share an AES line.
        /// </summary>
        private bool CompatiblePorts(Port port1, Port port2)
        {
            // A missing port is never compatible.
            if (port1 == null || port2 == null) { return false; }

            if (AesPairCorrect(port1.Entity.AesN, port2.Entity.AesN) == false && port1.Entity.AesN != -1 && port2.Entity.AesN != -1)
            {
                Log.Show("Channels are in different pairs!", "Error");
                return false;

            }

            // Two outputs or two inputs are rejected without a message.
            if (port1.Type == port2.Type) { return false; }
            // Both ports have opposite types at this point, so exactly one of them is the output
            // and the other the input.
            Port output = port1.Type == PortTypes.Output ? port1 : port2;
            Port input = (port2.Type == PortTypes.Input) ? port2 : port1;
            // The output's impedance must not exceed the input's. For example, a 4-ohm amp output
            // into an 8-ohm group port passes, while 8 into 4 fails.
            if (output.Resist > input.Resist)
            {
                Log.Show("Resistence disparity!", "Error");
                return false;
            }
            // A connector's input impedance is only meaningful once something is wired to an
            // output, so an unwired connector cannot be fed.
            if (input.Entity.Type == ObjectTypes.Connector)
            {
                // This case fails without a message, unlike the other checks.
                if (!input.Entity.OutConnected()) { return false; }
            }

            if (!AesLineCorrect(port1.Entity.AesN, port2.Entity.AesN))
            {
                Log.Show("AES channels in different AES lines !", "Error");
                return false;
            }

            return true;
        }

        private void panel_MouseMove(object sender, MouseEventArgs e)
        {
            Point point = e.Location;
            Selection selection = PointOn(e.Location);
            selection.MousePoint = point;

            selection.ShiftPoint = Data.ShiftPoint;

            // Marks are rebuilt from scratch on each move.
            MarkList.Clear();

            if (MouseLDown)
            {
                if (ActiveNode != null)
                {
                    // The position is stored unshifted, so it lines up with port positions once
                    // drawing shifts it.
                    ActiveNode.Location = UnShift(point);
                }
                if (ActiveEntity != null)
                {
                    // The Location setter drags the ends of wired lines along with the case.
                    ActiveEntity.Location = Geometry.PointDif(point, ActiveEntity.DragPoint);
                }
                if (Drag)
                {
                    // The view shift is ShiftStart combined with the mouse travel since the press,
                    // so it does not drift over many moves.
                    Data.ShiftPoint = Geometry.PointSum(ShiftStart, Geometry.PointDif(point, DragPoint));
                }
            }

            // Hovering a wired port highlights its line and the entity at the other end, and marks
            // both endpoints. Leaving clears those highlights.
            if (selection != null)
            {
                if (selection.Port != null)
                {
                    if (selection.Port.Node != null)
                    {
                        // Highlighting needs a port with an entity at the far end. Without one,
                        // only the marks are set.
                        if (selection.Port.Node.OtherNode().Port != null && selection.Port.Node.OtherNode().Port.Entity != null)
                        {
                            if (ActiveLine != null)
                            {
                                ActiveLine.Active = false;
                                ActiveLine = null;
                            }
                            selection.Port.Node.Line.Active = true;
                            ActiveLine = selection.Port.Node.Line;
                            Entity connectedEntity = selection.Port.Node.OtherNode().Port.Entity;
                            connectedEntity.Active = true;
                            MarkedConnectedEntity = connectedEntity;
                        }
                        // The far end of the line, unshifted like all marks. TakeRect shifts the
                        // marks when they are drawn.
                        MarkList.Add(selection.Port.Node.OtherNode().Location);
                    }
                    MarkList.Add(Geometry.PointSum(selection.Port.Entity.Location, selection.Port.Location));
                }
                else
                {
                    if (MarkedConnectedEntity != null)
                    {
                        MarkedConnectedEntity.Active = false;
                        MarkedConnectedEntity = null;
                    }
                    if (ActiveLine != null)
                    {
                        ActiveLine.Active = false;
                        ActiveLine = null;
                    }
                }

                // Only one entity is highlighted at a time, and the previous one is cleared first.
                if (selection.Entity != null)
                {
                    if (MarkedEntity != null)
                    {
                        MarkedEntity.Active = false;
                        MarkedEntity = null;
                    }
                    selection.Entity.Active = true;
                    MarkedEntity = selection.Entity;
                }
                else
                {
                    if (MarkedEntity != null)
                    {
                        MarkedEntity.Active = false;
                        MarkedEntity = null;
                    }
                }

                if (selection.Node != null)
                {
                    MarkList.Add(selection.Node.Location);
                }
            }

            // Every mouse move redraws the whole diagram.
            Update();
            Show();
        }

        private void panel_MouseWheel(object sender, MouseEventArgs e)
        {
            // The wheel scrolls vertically by the raw wheel delta.
            Data.ShiftPoint.Y += e.Delta;
            Update();
            Show();
        }

        public void Remove(Entity entity)
        {
            // Lines on the entity's ports and bridge ports are removed first, which also runs the
            // disconnect checks on their far ends.
            foreach (Port port in entity.Ports)
            {
                if (port.Node != null)
                {
                    Remove(port.Node.Line);
                }
            }
            foreach (Bridge bridge in entity.Bridges)
            {
                if (bridge.Port.Node != null)
                {
                    Remove(bridge.Port.Node.Line);
                }
            }
            switch (entity.Type)
            {
                // After removal, amps are renumbered 0..n-1 in their old id order. For example,
                // removing id 1 from {0, 1, 2} turns id 2 into 1.
                case ObjectTypes.Amplifier:
                    Data.AmpList.Remove(entity);
                    var newList = new List<Entity>();
                    // Collects amps by id from 0 up to the highest id. Gaps give null and are
                    // dropped next. Amps with id -1 are not collected and keep -1.
                    for (int i = 0; i <= MaxAmpId(); i++)
                    {
                        newList.Add(GetAmpById(i));
                    }
                    for (int i = newList.Count - 1; i >= 0; i--)
                    {
                        if (newList[i] == null) { newList.RemoveAt(i); }
                    }
                    for (int i = 0; i < newList.Count; i++)
                    {
                        // The remaining amps take consecutive ids in their old order.
                        newList[i].Id = i;
                    }
                    break;
                case ObjectTypes.Connector:
                    Data.ConnectorList.Remove(entity);
                    break;
                case ObjectTypes.Group:
                    RemoveGroup((Group)entity);
                    break;
            }
        }

        /// <summary>
        /// Starts at 0, so an empty list or all-negative ids still yield 0.
        /// </summary>
        private int MaxAmpId()
        {
            int result = 0;
            foreach (Entity entity in Data.AmpList)
            {
                result = Math.Max(result, entity.Id);
            }
            return result;
        }

        private void Remove(Node node)
        {
            // A node without a port has nothing to disconnect.
            if (node == null) { return; }
            if (node.Port == null) { return; }
            // Disconnect also re-runs the AES, impedance and colour checks on both sides.
            node.Port.Disconnect();
        }

        private void Remove(Line line)
        {
            // Null is ignored, so callers can pass the line of any node.
            if (line == null) { return; }
            Remove(line.Begin);
            Remove(line.End);
            // Node positions are reset after the line leaves the list.
            Data.LineList.Remove(line);
            line.Begin.Location = Point.Empty;
            line.End.Location = Point.Empty;
        }

        private void RemoveGroup(Group group)
        {
            // Always removes the first speaker, so the loop ends once the list is empty. Each
            // removal flags that speaker's lines for deletion.
            while (group.speakers.Count > 0)
            {
                group.RemoveSpeaker(group.speakers[0].GetHashCode());
            }
            Data.GroupList.Remove(group);
        }

        private void DrawCases()
        {
            // Drawn in the order amps, groups, connectors, so later items paint over earlier ones.
            foreach (Entity amp in Data.AmpList)
            {
                DrawAmp(amp, PortColor);
            }
            foreach (Group group in Data.GroupList)
            {
                DrawGroup(group, PortColor);
            }
            foreach (Entity connector in Data.ConnectorList)
            {
                DrawConnector(connector, PortColor);
            }
        }

        private void DrawAmp(Entity entity, Color portColor)
        {
            // Rectangles are shifted into view coordinates for drawing.
            Rectangle rect = new Rectangle(Shift(entity.Location), entity.Size);
            Color color = entity.Active ? ActiveCaseColor : entity.Color;
            gbuf.DrawRectangle(new Pen(color, 2), rect);

            for (int i = 0; i < entity.Ports.Count; i++)
            {
                // Every amp port must have a Bridge. Ports of a pair that is switched on are
                // hidden, and the bridge port is drawn instead.
                if (entity.Ports[i].Bridge.On == false)
                {
                    Rectangle rectPort = TakeRect(AbsLocation(entity.Ports[i]), (Range / 2));
                    gbuf.DrawEllipse(new Pen(portColor, 3), rectPort);
                    Point pp = Shift(AbsLocation(entity.Ports[i]));
                    // The port number sits 33 px above the port and the impedance 20 px above it,
                    // both inside the 50 px case.
                    rectPort = new Rectangle(new Point(pp.X - 6, pp.Y - 33), new Size(25, 15));
                    gbuf.DrawString($"{i + 1}", Data.Font, new SolidBrush(entity.Color), rectPort);
                    rectPort = new Rectangle(new Point(pp.X - 10, pp.Y - 20), new Size(25, 15));
                    gbuf.DrawString($"({entity.Ports[i].Resist})", Data.Font, new SolidBrush(entity.Color), rectPort);
                }
            }
            foreach (Bridge bridge in entity.Bridges)
            {
                if (bridge.On)
                {
                    Point pp = Shift(Geometry.PointSum(bridge.Port.Location, entity.Location));
                    // Bridge ports are drawn as a wider 20 by 10 ellipse.
                    Rectangle rectBridge = new Rectangle(pp.X - Range, pp.Y - (Range / 2), Range * 2, Range);
                    gbuf.DrawEllipse(new Pen(portColor, 3), rectBridge);
                    rectBridge = new Rectangle(pp.X - 12, pp.Y - 33, 25, 15);
                    gbuf.DrawString($"{bridge.Name}", Data.Font, new SolidBrush(CaseTextColor), rectBridge);
                    rectBridge = new Rectangle(pp.X - 9, pp.Y - 20, 25, 15);
                    gbuf.DrawString($"({bridge.Port.Resist})", Data.Font, new SolidBrush(CaseTextColor), rectBridge);
                }
            }
            string t = $"{entity.Id + 1} - {entity.Model}";
            // An amp whose id was cleared shows dashes instead of a number.
            if (entity.Id == -1) { t = " - - -"; }
            gbuf.DrawString(t, Data.Font, new SolidBrush(CaseTextColor), rect);
            string aesl = $"{entity.AesN}";
            // The AES channel is printed 120 px to the right of the label.
            rect.X += 120;
            gbuf.DrawString(aesl, Data.Font, new SolidBrush(CaseTextColor), rect);
        }

        private void DrawConnector(Entity entity, Color portColor)
        {
            var rect = new Rectangle(Shift(entity.Location), entity.Size);
            var color = entity.Active ? ActiveCaseColor : entity.Color;
            gbuf.DrawRectangle(new Pen(color, 2), rect);

            for (int i = 0; i < entity.Ports.Count; i++)
            {
                // Every connector port uses the same small circle.
                var rectPort = TakeRect(AbsLocation(entity.Ports[i]), (Range / 2));
                gbuf.DrawEllipse(new Pen(portColor, 3), rectPort);
            }
            var s = Shift(entity.Location);

            gbuf.DrawString($"{entity.Id + 1}-{entity.Model}", Data.Font, new SolidBrush(CaseTextColor), rect);
            string aesl = $"{entity.AesN}";
            rect.X += 60;
            gbuf.DrawString(aesl, Data.Font, new SolidBrush(CaseTextColor), rect);

            rect = new Rectangle(s.X + 5, s.Y + 20, 20, 15);
            gbuf.DrawString("In", Data.Font, new SolidBrush(CaseTextColor), rect);
            rect = new Rectangle(s.X + entity.Width - 35, s.Y + 20, 30, 15);
            gbuf.DrawString("Out", Data.Font, new SolidBrush(CaseTextColor), rect);

            rect = new Rectangle(s.X + 5, s.Y + 42, 45, 15);
            // The input's impedance is printed under "In".
            gbuf.DrawString(Resist(entity.Ports[0].Resist), Data.Font, new SolidBrush(CaseTextColor), rect);

            for (int i = 0; i < entity.Ports.Count; i++)
            {
                // Port 0 is the input, which is already printed above.
                if (i == 0) { continue; }
                string r = Resist(entity.Ports[i].Resist);
                SizeF size = gbuf.MeasureString(r, Data.Font);
                s = Shift(Geometry.PointSum(entity.Location, entity.Ports[i].Location));
                // Each output's impedance is right-aligned 5 px left of its port.
                rect = new Rectangle(s.X - 5 - (int)size.Width, s.Y - 8, (int)size.Width + 5, (int)size.Height);
                gbuf.DrawString(r, Data.Font, new SolidBrush(CaseTextColor), rect);
            }
        }

        /// <summary>
        /// An impedance of 0 is shown as infinity, because 0 here means nothing is connected.
        /// </summary>
        private string Resist(float r)
        {
            if (r == 0) { return "(\u221E)"; }
            // Prints one decimal place in the current culture's format.
            return $"({r.ToString("f1")})";
        }

        public Entity GetGroup(int id)
        {
            // Returns the group typed as Entity, or null when no id matches.
            foreach (Group group in Data.GroupList)
            {
                if (group.Id == id)
                {
                    return group;
                }
            }
            return null;
        }

        public Entity GetGroup(string type)
        {
            // Matches the model exactly, including case.
            foreach (Group group in Data.GroupList)
            {
                if (group.Model == type)
                {
                    return group;
                }
            }
            return null;
        }

        private int MeasureGroupWidth(Group group)
        {
            // The width is at least 80 and grows to fit the widest measured speaker label.
            int totalwidth = 80;
            string nstr = "";
            foreach (Speaker speaker in group.Speakers)
            {
                nstr = $"({speaker.Resist}) TOP-{speaker.Model}";
                SizeF size = gbuf.MeasureString(nstr, Data.Font);
                totalwidth = (int)Math.Max(totalwidth, size.Width);
            }
            return totalwidth;
        }

        private void DrawGroup(Group group, Color portColor)
        {
            Point p = Shift(group.Location);

            // The group is widened to 50 px beyond the measured text on every redraw. Size is
            // stored back, so hit testing matches the drawn box.
            group.Size = new Size(MeasureGroupWidth(group) + 50, group.Size.Height);
            Rectangle rect = new Rectangle(p, group.Size);
            Color color = group.Active ? ActiveCaseColor : group.Color;
            gbuf.DrawRectangle(new Pen(color, 2), rect);

            p.X += 10;
            rect = new Rectangle(p, group.Size);
            var n1 = group.Model + " - ";
            // The channel is shown one-based, so an unassigned -1 shows as AES-0.
            var n2 = $" (AES-{group.AesN + 1})";
            gbuf.DrawString(n1+n2, Data.Font, new SolidBrush(CaseTextColor), rect);

            var portlist = group.Ports();
            for (int i = 0; i < portlist.Count; i++)
            {
                rect = TakeRect(AbsLocation(portlist[i]), (Range / 2));
                gbuf.DrawEllipse(new Pen(portColor, 3), rect);
                p = Shift(Geometry.PointSum(group.Location, portlist[i].Location));
                rect = new Rectangle(p.X + 5, p.Y - 7, 100, 15);
                // Each port label combines impedance, band and speaker model, so every group port
                // needs its Speaker set.
                string str = $"({portlist[i].Resist})"+$" {portlist[i].BandType}" + "-" + portlist[i].Speaker.Model;
                rect.Width = (int)gbuf.MeasureString(str,Data.Font).Width + 20;  
                gbuf.DrawString($"{str}", Data.Font, new SolidBrush(CaseTextColor), rect);
            }
        }

        /// <summary>
        /// Выдает абсолютные координаты порта для порта с конечным адресом
        /// </summary>
        private Point AbsLocation(Port port)
        {
            // The result is in unshifted diagram coordinates, and drawing code shifts it.
            Point basePoint = port.Entity.Location;
            Point pointPort = port.Location;
            return new Point(basePoint.X + pointPort.X, basePoint.Y + pointPort.Y);
        }

        private void DrawLink(Color color)
        {
            // Draws the line in progress as a straight segment in the active line colour.
            DrawLine(Link, ActiveLineColor);
        }

        private void DrawMarks()
        {
            foreach (Point point in MarkList)
            {
                // Each mark is a dot 10 px across.
                gbuf.FillEllipse(new SolidBrush(ActiveNodeColor), TakeRect(point, 5));
            }
        }


        /// <summary>
        /// Each redraw first purges lines flagged for deletion. It then routes every line and
        /// assigns each vertical run a lane on a bus so that runs overlapping in Y never share an
        /// X.
        /// </summary>
        private void GenerateLineNodes()
        {
            // Amp lanes are assigned afresh on each redraw.
            AmpBus.Clear();
            // The amp bus starts right of the amps: 2·20 + 150 = 190. Lane n is then at X = 190 +
            // 10·n.
            int offX = (Interval * 2) + AmpSize.Width;
            bool deleted = true;
            // Remove shrinks LineList during the index loop and can skip the next entry. The pass
            // repeats until a full pass deletes nothing.
            while (deleted)
            {
                deleted = false;
                for ( int p = 0; p < Data.LineList.Count; p++ )
                {
                    if(Data.LineList[p].delete)
                    {
                        // Remove(Line) disconnects both ends, which runs AES and impedance checks
                        // that can flag further lines.
                        Remove(Data.LineList[p]);
                        deleted = true;
                    }
                }
            }
            // Each connector's lanes are rebuilt as well.
            foreach (Entity entity in Data.ConnectorList)
            {
                ((Connector)entity).Bus.Clear();
            }

            foreach (Line line in Data.LineList)
            {
                Node n1 = line.Begin;
                Node n2 = line.End;
                var line_p = new List<Point>();
                int offY = AmpLineStep;
                Point p = n1.Location;
                // Routes begin at the Begin node, which mouse-up keeps on the output side.
                line_p.Add(Shift(p));

                if (line.Begin.Port.Entity.Type == ObjectTypes.Amplifier)
                {
                    // An amp line first drops below the amp by 20 px plus 10 px per port to the
                    // right of it. For example, with 4 ports, port 0 drops 50 and port 3 drops 20,
                    // so the horizontal legs never cross.
                    p.Y = p.Y + Interval + (n1.Port.Count - n1.Port.Id - 1) * offY;
                    // The route goes from the start to the drop point, to the lane at drop height,
                    // to the lane at end height, and then to the end.
                    line_p.Add(Shift(p));
                    Point a = p;
                    Point b = p;
                    b.Y = n2.Location.Y;
                    // The lane is chosen for the vertical run from the drop height to the end
                    // height.
                    int lineN = AmpBus.LineN(new Segment(a, b));
                    a.X = offX + lineN * BusLineStep;
                    b.X = offX + lineN * BusLineStep;
                    line_p.Add(Shift(a));
                    line_p.Add(Shift(b));
                }
                // Connector lines skip the drop and run their lane from the port's height.
                if (line.Begin.Port.Entity.Type == ObjectTypes.Connector)
                {
                    Point a = p;
                    Point b = p;
                    b.Y = n2.Location.Y;
                    int lineN = ((Connector)line.Begin.Port.Entity).Bus.LineN(new Segment(a, b));
                    // A connector's lanes start 10 px right of its right edge, and each connector
                    // keeps its own bus.
                    int offX2 = Geometry.PointSum(line.Begin.Port.Entity.Location, line.Begin.Port.Entity.Width).X + BusLineStep;
                    a.X = offX2 + lineN * BusLineStep;
                    b.X = offX2 + lineN * BusLineStep;
                    line_p.Add(Shift(a));
                    line_p.Add(Shift(b));
                }

                p = n2.Location;
                // The route ends at the End node. Points are stored in shifted view coordinates.
                line_p.Add(Shift(p));
                line.Points = line_p;
            }
        }

        /// <summary>
        /// Converts the polyline into Bezier points for DrawBeziers, which needs 3k+1 points. That
        /// is 1 for the start, 6 per corner and 3 for the end, so a line with c corners has 4 + 6c
        /// points.
        /// </summary>
        private void GenerateDecorLines()
        {
            List<Point> bezier_p;
            foreach (Line line in Data.LineList)
            {
                bezier_p = new List<Point>();
                // The start point of the first Bezier segment.
                bezier_p.Add(line.Points[0]);
                Point a, b, c, p1;
                for (int i = 1; i < line.Points.Count - 1; i++)
                {
                    a = line.Points[i - 1];
                    b = line.Points[i];
                    c = line.Points[i + 1];

                    p1 = b;
                    // Each corner is cut back by at most 10 px, or half of the adjoining segment
                    // when that is shorter. This keeps rounding from overrunning short legs.
                    if (b.X == a.X && b.Y < a.Y) { p1.Y += Math.Min(BusLineStep, Math.Abs(b.Y - a.Y) / 2); }
                    if (b.X == a.X && b.Y > a.Y) { p1.Y -= Math.Min(BusLineStep, Math.Abs(b.Y - a.Y) / 2); }
                    if (b.X > a.X && b.Y == a.Y) { p1.X -= Math.Min(BusLineStep, Math.Abs(b.X - a.X) / 2); }
                    if (b.X < a.X && b.Y == a.Y) { p1.X += Math.Min(BusLineStep, Math.Abs(b.X - a.X) / 2); }

                    // Three copies make a straight Bezier from the previous point to the start of
                    // the corner.
                    bezier_p.Add(p1);
                    bezier_p.Add(p1);
                    bezier_p.Add(p1);
                    // A corner at (100, 100), reached from (100, 0) and left toward (200, 100), is
                    // cut back to (100, 90) and (110, 100), with control points (100, 95) and
                    // (105, 100).
                    bezier_p.Add(Geometry.Center(p1, b));

                    p1 = b;
                    if (c.X == b.X && c.Y < b.Y) { p1.Y -= Math.Min(BusLineStep, Math.Abs(c.Y - b.Y) / 2); }
                    if (c.X == b.X && c.Y > b.Y) { p1.Y += Math.Min(BusLineStep, Math.Abs(c.Y - b.Y) / 2); }
                    if (c.X > b.X && c.Y == b.Y) { p1.X += Math.Min(BusLineStep, Math.Abs(c.X - b.X) / 2); }
                    if (c.X < b.X && c.Y == b.Y) { p1.X -= Math.Min(BusLineStep, Math.Abs(c.X - b.X) / 2); }

                    bezier_p.Add(Geometry.Center(p1, b));
                    bezier_p.Add(p1);
                }
                // A final straight segment runs into the end point.
                p1 = line.Points[line.Points.Count - 1];
                bezier_p.Add(p1);
                bezier_p.Add(p1);
                bezier_p.Add(p1);
                line.BPoints = bezier_p;
            }
        }

        private void DrawDecorLines()
        {
            foreach (var line in Data.LineList)
            {
                DrawDecorLine(line);
            }
        }

        private void DrawDecorLine(Line line)
        {
            // Hovered lines use the active colour.
            Color color = line.Active ? ActiveLineColor : line.Color;
            if (roundedLine)
            {
                // BPoints and Points are built in the same Update, so both are already in view
                // coordinates.
                gbuf.DrawBeziers(new Pen(color, 2), line.BPoints.ToArray());
            }
            else
            {
                gbuf.DrawLines(new Pen(color, 2), line.Points.ToArray());
            }
        }

        private void DrawLine(Line line, Color color)
        {
            // Node locations are unshifted and are shifted here.
            gbuf.DrawLine(new Pen(color, 2), Shift(line.Begin.Location), Shift(line.End.Location));
        }

        private bool PointInRange(Point p1, Point p2, int range)
        {
            // Inclusive: a point exactly range px away counts as a hit.
            return range >= Geometry.Distance(p1, p2);
        }

        private Rectangle TakeRect(Point p, int radius)
        {
            // A square of side 2·radius for drawing port circles and marks. The point goes through
            // Shift, so callers pass unshifted positions.
            Point point = Geometry.PointDif(p, radius);
            Size size = new Size(radius * 2, radius * 2);
            return new Rectangle(Shift(point), size);
        }

        private Point Shift(Point point)
        {
            // Converts diagram coordinates to view coordinates. UnShift is the inverse.
            return Geometry.PointSum(Data.ShiftPoint, point);
        }

        private Point UnShift(Point point)
        {
            return Geometry.PointDif(point, Data.ShiftPoint);
        }

        private Rectangle Shift(Rectangle rectangle)
        {
            // Rectangle is a struct, so only the copy is moved and returned.
            rectangle.Location = Shift(rectangle.Location);
            return rectangle;
        }

        private bool PointOnLine(PointF dot, PointF p1, PointF p2, float range)
        {
            if (p1.Y - p2.Y == 0)
            {
                if (Math.Abs(dot.Y - p1.Y) > range) return false;
                if (dot.X < Math.Min(p1.X, p2.X)) return false;
                if (dot.X > Math.Max(p1.X, p2.X)) return false;
                return true;
            }
            if (p1.X - p2.X == 0)
            {
                if (Math.Abs(dot.X - p1.X) > range) return false;
                if (dot.Y < Math.Min(p1.Y, p2.Y)) return false;
                if (dot.Y > Math.Max(p1.Y, p2.Y)) return false;
                return true;
            }
            float yp = (dot.Y - p1.Y) / (p2.Y - p1.Y) * (p2.X - p1.X) + p1.X;
            float xp = (dot.X - p1.X) / (p2.X - p1.X) * (p2.Y - p1.Y) + p1.Y;
            bool cx = Math.Abs(yp - dot.X) < range;
            bool cy = Math.Abs(xp - dot.Y) < range;
            return cx && cy;
        }

        public class DataClass
        {
            /// <summary>
            /// Not serialised, so it is 0 after loading.
            /// </summary>
            [XmlIgnore]
            public int Version;
            public bool CinemaMode;
            /// <summary>
            /// These three lists have no initialiser, and the panel constructor creates them.
            /// </summary>
            public List<Entity> AmpList;
            public List<Group> GroupList;
            public List<Entity> ConnectorList;
            /// <summary>
            /// LineList and Parameters start empty on every new DataClass.
            /// </summary>
            public List<Line> LineList = new List<Line>();
            public List<ParameterGroup> Parameters = new List<ParameterGroup>();
            /// <summary>
            /// The stored value behind Drawing.EnableAES_9_16.
            /// </summary>
            public bool EnableAES_9_16;

            /// <summary>
            /// Not serialised. It is rebuilt from FontName and FontSize on each read.
            /// </summary>
            [XmlIgnore]
            public Font Font
            {
                // A missing name or a zero size falls back to Muller 10.
                get
                {
                    // Each read builds a new Font, so callers get a fresh object every time.
                    if (FontName == null || FontName == "" || FontSize == 0)
                    {
                        return new Font("Muller", 10);
                    }
                    return new Font(FontName, FontSize);
                }
            }
            /// <summary>
            /// FontName and FontSize are the serialised font settings.
            /// </summary>
            public string FontName;
            public int FontSize;

            /// <summary>
            /// A public field, so code can change its X or Y in place.
            /// </summary>
            public Point ShiftPoint = new Point(0, 0);
        }

        public class Speaker
        {
            public int Id;
            /// <summary>
            /// The group type, copied from the group by AddSpeaker. GetSpeakerBackColor reads it.
            /// </summary>
            public SpeakerGroupTypes GroupType;
            /// <summary>
            /// The catalogue type, recalculated from the model by CalcPorts and CalcRange.
            /// </summary>
            public string Type;
            public string Model;
            /// <summary>
            /// The impedance used when filtering presets. CalcPorts passes it truncated to an
            /// integer.
            /// </summary>
            public float Resist;
            public string Connection;
            public Color BackColor;
            public Point Location;
            public Size Size;
            public bool ForDelele;
            [XmlIgnore]
            public Group Group;
            /// <summary>
            /// Band entries, one per port. CalcPorts makes one port for each entry.
            /// </summary>
            public List<string> Ranges = new List<string>();
            /// <summary>
            /// The input ports of this speaker. Group.Ports() joins them across all speakers.
            /// </summary>
            public List<Port> Ports = new List<Port>();

            public Speaker()
            {
            }

            /// <summary>
            /// Keeps existing ports whose preset is unchanged, refreshes the rest, and appends
            /// missing ones. Extra ports beyond the range count are disconnected and dropped, and
            /// the Ids are renumbered 0..n-1.
            /// </summary>
            public void CalcPorts()
            {
                Port port;
                for (int i = 0; i < Ranges.Count; i++)
                {
                    // A fresh port is prepared for positions beyond the current list.
                    port = new Port();
                    if (i < Ports.Count)
                    {
                        port = Ports[i];
                    }
                    // The filter is set again on each pass.
                    Presets.SetFilter(Type, Model, ((int)Resist).ToString(), Connection);
                    // A speaker that no catalogue entry matches gets no ports.
                    if (Presets.Filtered.Count == 0) { break; }
                    string presetName = Presets.Filtered[0].Name(Ranges[i]);
                    // A port whose preset name has not changed keeps all its fields and its
                    // connection.
                    if (port.PresetName != presetName)
                    {
                        // Group must be set, because the port takes the group's channel and the
                        // group as its entity.
                        port.AesN = Group.AesN;
                        port.BandType = GetRange(Ranges[i]);
                        port.Range = Ranges[i];
                        port.Entity = Group;
                        port.Enable = true;
                        port.PresetName = presetName;
                        port.Resist = Presets.Filtered[0].ImpedanceInt;
                        port.Speaker = this;
                        port.SpeakerModel = Model + " " + port.BandType;
                        port.Type = PortTypes.Input;
                        // Only new ports are appended, because existing ones were updated in
                        // place.
                        if (i >= Ports.Count)
                        {
                            Ports.Add(port);
                        }
                    }
                }
                // Extra ports are disconnected before they are removed.
                while (Ports.Count > Ranges.Count)
                {
                    port = Ports[Ports.Count - 1];
                    port.Disconnect();
                    Ports.Remove(port);
                }
                for (int i = 0; i < Ports.Count; i++)
                {
                    Ports[i].Id = i;
                }
                // Afterwards the type is recalculated and the filter is set with the full
                // impedance text, leaving Presets filtered for this speaker.
                Type = Presets.GetType(Model);
                Presets.SetFilter(Type, Model, Resist.ToString(), Connection);
            }

            private BandTypes GetRange(string range)
            {
                // Range codes other than LF, MF and HF give FR.
                switch (range)
                {
                    case "LF":
                        return BandTypes.Low;
                    case "MF":
                        return BandTypes.Mid;
                    case "HF":
                        return BandTypes.Hi;
                    case "FR":
                        return BandTypes.FR;
                    default:
                        return BandTypes.FR;
                }
            }

            public string Range()
            {
                // Joins each port's range in parentheses, each followed by a space. A speaker with
                // no ports gives an empty string.
                string result = "";
                foreach (Port port in Ports)
                {
                    result = result + "(" + port.Range + ") ";
                }
                return result;
            }

            /// <summary>
            /// Each band present in the first matching preset adds one range. A connection that
            /// occurs within "DUAL BRIDGE", such as "DUAL" or "BRIDGE", repeats the list, which
            /// doubles the ports.
            /// </summary>
            public void CalcRange()
            {
                // The type is looked up from the model before filtering.
                Type = Presets.GetType(Model);
                Presets.SetFilter(Type, Model, Resist.ToString(), Connection);
                var ranges = new List<string>();
                if (Presets.Filtered.Count > 0)
                {
                    // A band counts when its preset field is longer than one character.
                    if (Presets.Filtered[0].HF.Length > 1) { ranges.Add("(HF)"); }
                    if (Presets.Filtered[0].MF.Length > 1) { ranges.Add("(MF)"); }
                    if (Presets.Filtered[0].LF.Length > 1) { ranges.Add("(LF)"); }
                    if (Presets.Filtered[0].FR.Length > 1) { ranges.Add("(FR)"); }
                }
                // Connection must not be null, because ToUpper is called on it.
                if ("DUAL BRIDGE".Contains(Connection.ToUpper()))
                {
                    // Adding the list to itself appends a copy, so (HF), (LF) becomes (HF), (LF),
                    // (HF), (LF).
                    ranges.AddRange(ranges);
                }
                Ranges = ranges;
            }

            public Port GetFreeSpeakerPort(string presetName)
            {
                foreach (Port port in Ports)
                {
                    // Returns the first free port whose preset name matches once both names pass
                    // through Functions.StrFiltr, or null when there is none.
                    if (port.Node == null && Functions.StrFiltr(port.PresetName) == Functions.StrFiltr(presetName))
                    {
                        return port;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// XmlInclude lets lists typed Entity hold and restore Group and Connector objects.
        /// </summary>
        [XmlInclude(typeof(Connector))]
        [XmlInclude(typeof(Group))]
        [Serializable]
        public class Entity
        {
            public int RackN;
            public string Model;
            [XmlIgnore]
            public Panel RackPanel = new Panel();
            public List<Port> Ports = new List<Port>();
            /// <summary>
            /// Rack-view dots: two AES nodes on the left and two 485 nodes on the right, rebuilt by
            /// WRackAmpsUpdate.
            /// </summary>
            public List<Node> PortsAes = new List<Node>();
            public List<Node> Ports485 = new List<Node>();

            /// <summary>
            /// The vertical pitch of ports on groups and connectors.
            /// </summary>
            public int PortSpace = 25;

            [XmlIgnore]
            public bool Active;
            [XmlIgnore]
            public Point DragPoint;
            /// <summary>
            /// -1 means no id, and DrawAmp then prints dashes.
            /// </summary>
            public int Id = -1;
            /// <summary>
            /// The rectangle behind position and size. XmlSerializer stores it through the public
            /// Location and Size properties.
            /// </summary>
            private Rectangle Rect;
            public ObjectTypes Type;
            /// <summary>
            /// The rack AES mode. AES_0_0 means none.
            /// </summary>
            public AESModes AESMode = AESModes.AES_0_0;
            /// <summary>
            /// -1 means no AES channel.
            /// </summary>
            public int AesN = -1;
            public List<Bridge> Bridges = new List<Bridge>();
            /// <summary>
            /// The serialised form of Color.
            /// </summary>
            public int ColorArgb;
            [XmlIgnore]
            public bool Arranged = false;

            public Entity()
            {
            }

            public Entity(int id, string model, ObjectTypes type)
            {
                Id = id;
                Model = model;
                Type = type;
                // New entities start gray.
                Color = Color.Gray;
            }

            /// <summary>
            /// An amp or connector takes the AES channel of any wired, enabled output that has one,
            /// ignoring linePort. Without one it falls back to -1. A connector then copies the
            /// result to its input. If the result is -1 it deletes the upstream line, then
            /// re-checks the upstream entity.
            /// </summary>
            public void AesCheck(Port linePort)
            {
                bool used = false;
                switch (Type)
                {
                    case ObjectTypes.Amplifier:
                        // Both amp ports and bridge ports are checked.
                        List<Port> enPList = new List<Port>();
                        enPList.AddRange(Ports);
                        foreach (Bridge bridge in Bridges)
                        {
                            enPList.Add(bridge.Port);
                        }
                        foreach (Port port in enPList)
                        {
                            if (port.Enable)
                            {
                                if (port.Node != null)
                                {
                                    if (port.AesN != -1)
                                    {
                                        if (linePort == null || (linePort != null && linePort != port))
                                        {
                                            used = true;
                                            // When several ports qualify, the last one wins.
                                            AesN = port.AesN;
                                        }
                                    }
                                }
                            }
                        }
                        if (used == false)
                        {
                            AesN = -1;
                        }
                        break;
                    case ObjectTypes.Connector:
                        // Ports[0] is the input, so only outputs are checked.
                        for (int i = 1; i < Ports.Count; i++)
                        {
                            Port port = Ports[i];
                            if (port.Node == null)
                            {
                                // A free output's channel is reset.
                                port.AesN = -1;
                            }
                            if (port.Enable)
                            {
                                if (port.Node != null)
                                {
                                    if (port.AesN != -1)
                                    {
                                        if (linePort == null || (linePort != null && linePort != port))
                                        {
                                            used = true;
                                            AesN = port.AesN;
                                        }
                                    }
                                }
                            }
                        }
                        if (used == false)
                        {
                            AesN = -1;
                        }
                        Ports[0].AesN = AesN;
                        if (Ports[0].Node != null)
                        {
                            // The upstream entity is captured first, because Delete disconnects
                            // the line.
                            Entity connecteEntity = Ports[0].Node.OtherNode().Port.Entity;
                            if (Ports[0].AesN == -1)
                            {
                                Ports[0].Node.Line.Delete();
                            }
                            // The upstream entity is re-checked in turn, so changes climb a chain
                            // of connectors up to the amp.
                            connecteEntity.AesCheck(null);
                        }
                        break;
                    default:
                        break;
                }
            }

            /// <summary>
            /// Edges and size are read from the backing rectangle.
            /// </summary>
            public int Top { get { return Rect.Top; } }

            public int Bottom { get { return Rect.Bottom; } }

            public int Left { get { return Rect.Left; } }

            public int Right { get { return Rect.Right; } }

            public int Width { get { return Rect.Width; } }

            /// <summary>
            /// Height can be set on its own, which SetOutCount uses.
            /// </summary>
            public int Height { get { return Rect.Height; } set { Rect.Height = value; } }

            public Size Size { get { return Rect.Size; } set { Rect.Size = value; } }

            [XmlIgnore]
            public Color Color
            {
                get
                {
                    // Read back from the stored ARGB value.
                    return Color.FromArgb(ColorArgb);
                }
                set
                {
                    ColorArgb = value.ToArgb();
                    // A group's colour also recolours its wired lines, and each line's setter then
                    // runs ColorCheck on the line's source.
                    if (Type == ObjectTypes.Group)
                    {
                        foreach (Port port in Ports)
                        {
                            if (port.Node != null)
                            {
                                port.Node.Line.Color = Color.FromArgb(ColorArgb);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Moving an entity also moves the node of every connected port and of every active
            /// bridge, so lines follow the case. Groups first refresh Ports from their speakers.
            /// </summary>
            public Point Location
            {
                get
                {
                    return Rect.Location;
                }
                set
                {
                    Rect.Location = value;
                    if (Type == ObjectTypes.Group)
                    {
                        // A group's entity ports are refreshed from its speakers before the nodes
                        // are moved.
                        Ports = ((Group)this).Ports();
                    }
                    foreach (Port port in Ports)
                    {
                        if (port.Node != null)
                        {
                            // A node's position is the case position plus the port's offset.
                            port.Node.Location = Geometry.PointSum(Rect.Location, port.Location);
                        }
                    }
                    foreach (Bridge bridge in Bridges)
                    {
                        // An inactive bridge has no wired port to move.
                        if (bridge.On)
                        {
                            if (bridge.Port != null)
                            {
                                if (bridge.Port.Node != null)
                                {
                                    bridge.Port.Node.Location = Geometry.PointSum(Rect.Location, bridge.Port.Location);
                                }
                            }
                        }
                    }
                }
            }

            public void Remove(Port port)
            {
                Port result = null;
                foreach (Port port1 in Ports)
                {
                    // Compares by reference. The last equal port is taken.
                    if (port1 == port)
                    {
                        result = port1;
                    }
                }
                if (result != null)
                {
                    if (result.Node != null)
                    {
                        // The line is only flagged here. The next GenerateLineNodes purges it and
                        // disconnects its ends.
                        result.Node.Line.delete = true;
                    }

                    Ports.Remove(result);
                }
            }

            /// <summary>
            /// A connector takes the colour shared by all its wired outputs. Black is used when
            /// they differ or none are wired. Its input line is then repainted to match.
            /// </summary>
            public void ColorCheck()
            {
                // Only connectors change colour here.
                if (Type != ObjectTypes.Connector) { return; }
                Color portsColor = Color.Empty;
                bool palette = true;
                foreach (Port port in Ports)
                {
                    if (port.Type == PortTypes.Output && port.Node != null)
                    {
                        if (portsColor == Color.Empty)
                        {
                            portsColor = port.Node.Line.Color;
                        }
                        else
                        {
                            if (portsColor != port.Node.Line.Color)
                            {
                                palette = false;
                            }
                        }
                    }
                }
                if (palette)
                {
                    // All wired outputs share one colour, or none are wired, which gives black.
                    Color = portsColor == Color.Empty ? Color = Color.Black : portsColor;
                }
                else
                {
                    Color = Color.Black;
                }
                foreach (Port port in Ports)
                {
                    if (port.Type == PortTypes.Input && port.Node != null)
                    {
                        // Recolouring the input line runs ColorCheck on the entity that feeds this
                        // connector, so colours spread up a chain.
                        port.Node.Line.Color = Color;
                    }
                }
            }

            public bool OutConnected()
            {
                bool result = false;
                foreach (Port port in Ports)
                {
                    // Any non-input port that has a node counts.
                    if (port.Type != PortTypes.Input && port.Node != null) { result = true; }
                }
                return result;
            }

            /// <summary>
            /// Follows output connections recursively and removes duplicates. The wiring is assumed
            /// acyclic, because a loop would recurse without end.
            /// </summary>
            public List<Entity> GetConnectedAll()
            {
                List<Entity> result = new List<Entity>();
                // Direct connections come first, followed by each one's downstream entities.
                result.AddRange(GetConnected());
                foreach (Entity entity in GetConnected())
                {
                    result.AddRange(entity.GetConnectedAll());
                }
                return result.Distinct().ToList();
            }

            public List<Entity> GetConnected()
            {
                List<Entity> result = new List<Entity>();
                // Only ports in Ports are followed, so the separate bridge ports of amps are not.
                foreach (Port port in Ports)
                {
                    if (port.Type == PortTypes.Output)
                    {
                        Entity entity = GetConnected(port);
                        if (entity != null)
                        {
                            result.Add(entity);
                        }
                    }
                }
                return result;
            }

            public Entity GetConnected(Port port)
            {
                // Returns the far port's entity, or null for a free port.
                if (port.Connected())
                {
                    return port.ConnectedPort().Entity;
                }
                return null;
            }
        }

        public class Group : Entity
        {
            /// <summary>
            /// Set by GroupsAdd on groups it finds already existing.
            /// </summary>
            public Color BackColor;
            public SpeakerGroupTypes SpeakerGroupType;
            /// <summary>
            /// The serialised speaker list. Speakers is a non-serialised alias for it.
            /// </summary>
            public List<Speaker> speakers = new List<Speaker>();
            public Group() { }

            public Group(int id, string model, int aesN, ObjectTypes type) : base(id, model, type)
            {
                // The type defaults to User. A model that parses, ignoring case, as a group type
                // sets that type instead.
                SpeakerGroupType = SpeakerGroupTypes.User;
                try
                {
                    SpeakerGroupType = (SpeakerGroupTypes)Enum.Parse(typeof(SpeakerGroupTypes), model, true);
                }
                catch { }
                Model = model;
                AesN = aesN;
            }

            [XmlIgnore]
            public List<Speaker> Speakers { get { return speakers; } }

            public void RemoveSpeaker(int hash)
            {
                Speaker speaker = null;

                // The last speaker with a matching hash code is taken.
                foreach (Speaker speaker1 in speakers)
                {
                    if (speaker1.GetHashCode() == hash)
                    {
                        speaker = speaker1;
                    }
                }
                if (speaker != null)
                {
                    foreach (Port port in speaker.Ports)
                    {
                        // Entity.Remove flags each port's line and takes the port out of the
                        // entity's port list.
                        Remove(port);
                    }
                    speakers.Remove(speaker);
                }
                // Restacks the remaining ports, even when no speaker matched.
                UpdateGroupPorts();
            }

            /// <summary>
            /// Does not restack ports, so callers run UpdateGroupPorts when the speaker already has
            /// ports.
            /// </summary>
            public void AddSpeaker(Speaker speaker)
            {
                speaker.GroupType = SpeakerGroupType;
                speaker.Group = this;
                speakers.Add(speaker);
            }

            public List<Port> Ports()
            {
                // Builds a new list on each call, with ports in speaker order.
                List<Port> result = new List<Port>();
                foreach (var speaker in speakers)
                {
                    result.AddRange(speaker.Ports);
                }
                return result;
            }

            /// <summary>
            /// Ports are stacked 25 px apart from Y = 25, and the group height is 25·(ports + 1).
            /// The entity's port list is taken again from the speakers, so that removing a speaker
            /// or the group reaches the lines wired to its current ports.
            /// </summary>
            public void UpdateGroupPorts()
            {
                int i;
                List<Port> ports = Ports();
                base.Ports = ports;
                for (i = 0; i < ports.Count; i++)
                {
                    // Location is a public struct field, so its Y can be set in place. Three ports
                    // get 25, 50 and 75, and the height becomes 100.
                    ports[i].Location.Y = PortSpace * (i + 1);
                }

                int minSizeX = 100;

                Size = new Size(minSizeX, PortSpace * (ports.Count + 1));
            }

            /// <summary>
            /// Returns the first free port with a matching preset. When none exists, a speaker is
            /// built from the preset, added to the group, and the search is repeated. A preset
            /// that the catalogue cannot decode or match gives no port (null).
            /// </summary>
            public Port GetFreeSpeakerPort(string presetName)
            {
                // The first pass looks for an existing free port with this preset.
                foreach (Speaker speaker1 in speakers)
                {
                    foreach (var port in speaker1.Ports)
                    {
                        if (port.Node == null && Functions.StrFiltr(port.PresetName) == Functions.StrFiltr(presetName))
                        {
                            return port;
                        }
                    }
                }

                
                    Presets.Preset preset = Presets.GetPresetByName(presetName, 0);
                    // A name the catalogue cannot decode ("empty", say) builds no speaker.
                    if (preset == null) { return null; }
                    Presets.GetRangeByName(presetName);
                    var speaker = new Speaker();
                    speaker.Type = preset.Type;
                    speaker.Model = preset.Speaker;
                    // A non-numeric impedance gives 0.
                    int.TryParse(preset.Impedance, out int resist1);
                    speaker.Resist = resist1;
                    speaker.Connection = preset.Connection;

                    Presets.SetFilter(preset.Type, preset.Speaker, resist1.ToString(), preset.Connection);

                    List<string> lst;

                    // With no catalogue match, the preset's own range becomes the only range.
                    if (Presets.FilteredCount() == 0)
                    {    
                        lst = new List<string> { preset.Range};
                        
                    }
                    else
                    {
                        lst = Presets.ParamFromFilter(Presets.Property.Range);
                    }
                
                speaker.Ranges.Clear();
                // Repeated ranges are removed before ports are built.
                speaker.Ranges.AddRange(lst.Distinct());
                // Group is set before CalcPorts, because CalcPorts reads the group's AES channel.
                speaker.Group = this;
                speaker.CalcPorts();
                AddSpeaker(speaker);
                // Restacks so that the entity's port list includes the new ports.
                UpdateGroupPorts();

                // A second pass over all speakers, now including the new one.
                foreach (Speaker speaker2 in speakers)
                {
                    foreach (var port in speaker2.Ports)
                    {
                        if (port.Node == null && Functions.StrFiltr(port.PresetName) == Functions.StrFiltr(presetName))
                        {
                            return port;
                        }
                    }
                }

                return null;
            }
        }

        public class Connector : Entity
        {
            public ConnectorTypes ConType;

            /// <summary>
            /// Each connector has its own lanes for the lines that leave it.
            /// </summary>
            public Bus Bus = new Bus();

            public Connector() { }

            public Connector(int id, string model, ConnectorTypes type) : base(id, model, ObjectTypes.Connector)
            {
                ConType = type;
            }

            /// <summary>
            /// Port 0 is always the input, and ports 1..outCount are outputs spaced 25 px apart
            /// from Y = 50. The height is 40 + 25·outCount. Removed outputs have their lines
            /// deleted before the port is dropped.
            /// </summary>
            public void SetOutCount(int outCount)
            {
                // Two outputs give a height of 90.
                Height = 40 + outCount * PortSpace;
                if (Ports.Count < outCount + 1)
                {
                    for (int i = Ports.Count; i < outCount + 1; i++)
                    {
                        var port = new Port(0, 0);
                        port.Entity = this;
                        port.Enable = true;
                        port.Type = PortTypes.Output;
                        // Output Y is 50, 75 and 100 for outputs 1 to 3, on the right edge at the
                        // current width.
                        port.Location = new Point(Width, 50 + PortSpace * (i - 1));
                        Ports.Add(port);
                    }
                }
                if (Ports.Count > outCount + 1)
                {
                    // Removes ports from the end until outCount outputs remain.
                    for (int i = Ports.Count; i > outCount + 1; i--)
                    {
                        var port = Ports[Ports.Count - 1];
                        if (port.Node != null)
                        {
                            // Deleting the line first disconnects both ends and runs their checks.
                            port.Node.Line.Delete();
                        }
                        Ports.Remove(port);
                    }
                }
                // Renames the connector and recalculates its impedance, which also passes
                // upstream.
                SetModel();
            }

            /// <summary>
            /// The model name is the type initial plus "C" plus the output count. For example,
            /// Parallel with 3 outputs gives "PC3".
            /// </summary>
            private void SetModel()
            {
                // Serial with 2 outputs gives "SC2".
                Model = ConType.ToString().Substring(0, 1);
                Model += "C" + (Ports.Count - 1);
                CalcResistence();
            }

            /// <summary>
            /// Parallel outputs give 1/Σ(1/r), skipping outputs at 0 (unconnected). For example,
            /// two 8-ohm loads give 4. Serial outputs add up: 4 + 4 = 8. The result then propagates
            /// upstream. A feeding amp whose impedance now exceeds the input has its line deleted,
            /// and a feeding connector recalculates in turn.
            /// </summary>
            public void CalcResistence()
            {
                switch (ConType)
                {
                    case ConnectorTypes.Parallel:
                        float r0 = 0;
                        for (int i = 1; i < Ports.Count; i++)
                        {
                            if (Ports[i].Resist > 0)
                            {
                                r0 += 1 / Ports[i].Resist;
                            }
                        }
                        Ports[0].Resist = 1 / r0;
                        break;
                    case ConnectorTypes.Serial:
                        float r = 0;
                        for (int i = 1; i < Ports.Count; i++)
                        {
                            // Serial sums every output, including free ones at 0.
                            r += Ports[i].Resist;
                        }
                        Ports[0].Resist = r;
                        break;
                    default:
                        break;
                }

                if (Ports[0].Node != null)
                {
                    // The port that feeds this connector's input.
                    Port otherPort = Ports[0].Node.OtherNode().Port;
                    switch (otherPort.Entity.Type)
                    {
                        case ObjectTypes.Amplifier:
                            // The amp's output impedance is compared with this input's new value,
                            // the same rule CompatiblePorts applies.
                            if (otherPort.Resist > Ports[0].Node.Port.Resist)
                            {
                                Ports[0].Node.Line.Delete();
                            }
                            break;
                        case ObjectTypes.Connector:
                            // A feeding connector's output takes the new value and recalculates
                            // its own input.
                            otherPort.ChangeResistence(Ports[0].Resist);
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        public class Port
        {
            public int Id;
            /// <summary>
            /// The position in the bridge pair, 0 or 1.
            /// </summary>
            public int NinBridge;
            public string Name;
            public BandTypes BandType;
            public string Range;
            [XmlIgnore]
            public Speaker Speaker;
            [XmlIgnore]
            public Bridge Bridge;
            [XmlIgnore]
            public Node Node;
            /// <summary>
            /// The serialised link key. DataPrepare writes it, and DataRestore resolves it.
            /// </summary>
            public int NodeId;
            public PortTypes Type;
            /// <summary>
            /// The total number of ports on the amp, used for line drop offsets.
            /// </summary>
            public int Count;
            /// <summary>
            /// The impedance. On a connector output, 0 means nothing is connected.
            /// </summary>
            public float Resist;
            /// <summary>
            /// The offset from the entity's location.
            /// </summary>
            public Point Location;
            public Point Vector;
            public Port ToPort;
            /// <summary>
            /// -1 means no AES channel.
            /// </summary>
            public int AesN = -1;

            public string SpeakerModel;
            public string PresetName;

            [XmlIgnore]
            public Entity Entity = new Entity();
            private bool enable = false;

            public void SetPreset(string pName, string preset)
            {
                // Both ends of the line get the same model and preset.
                SpeakerModel = pName;
                PresetName = preset;
                if (Node == null) { return; }
                Node.OtherNode().Port.SpeakerModel = pName;
                Node.OtherNode().Port.PresetName = PresetName;
                // From an input, the far output merges next. From an output, this port merges.
                if (Type == PortTypes.Input)
                {
                    Node.OtherNode().Port.SetPreset();
                }
                else
                {
                    SetPreset();
                }
            }

            /// <summary>
            /// A connector takes the speaker model shared by all its outputs and pushes it to its
            /// input. Different models produce " CONFLICT". Groups copy their model and preset to
            /// the connected node's port. Amps do nothing.
            /// </summary>
            public void SetPreset()
            {
                switch (Entity.Type)
                {
                    case ObjectTypes.Connector:
                        var con = (Connector)Entity;
                        string m = "";
                        string s = "";
                        for (int i = 1; i < Entity.Ports.Count; i++)
                        {
                            if (Entity.Ports[i].SpeakerModel != null && Entity.Ports[i].SpeakerModel != "")
                            {
                                if (m == "")
                                {
                                    m = Entity.Ports[i].SpeakerModel;
                                    s = Entity.Ports[i].PresetName;
                                }
                                else
                                {
                                    if (m != Entity.Ports[i].SpeakerModel)
                                    {
                                        m = " CONFLICT";
                                        s = " CONFLICT";
                                    }
                                }
                            }
                        }
                        // The merged result passes to the input through SetPreset(string, string),
                        // which continues upstream.
                        con.Ports[0].SetPreset(m, s);
                        return;
                    case ObjectTypes.Group:
                        break;
                    case ObjectTypes.Amplifier:
                        // Amp ports need no merging.
                        return;
                    default:
                        return;
                }
                if (Node == null) { return; }
                Node.Port.SpeakerModel = SpeakerModel;
                Node.Port.PresetName = PresetName;
            }

            public Port() { }

            public Port(int id, int count)
            {
                Id = id;
                Count = count;
            }

            public bool Connected()
            {
                return Node != null;
            }

            public Port ConnectedPort()
            {
                // Returns null for a free port.
                if (Connected() == false) { return null; }
                return Node.OtherNode().Port;
            }

            /// <summary>
            /// Non-group ports lose their speaker model on any connect or disconnect, and lose the
            /// preset name too when disconnected. Connector ports then recompute the merged preset.
            /// </summary>
            public void Connect(Node node)
            {
                Node = node;
                if (Entity.Type != ObjectTypes.Group)
                {
                    // Group ports keep their model.
                    SpeakerModel = "";
                    if (Node == null)
                    {
                        PresetName = "";
                    }
                }
                if (Entity.Type == ObjectTypes.Connector)
                {
                    // Connector ports recompute the merged preset after each change.
                    SetPreset();
                }
                // The node learns which port it belongs to.
                if (Node != null) { Node.Port = this; }
            }

            public void ChangeResistence(float res)
            {
                // Only connector ports take a new impedance, and other ports ignore the call.
                if (Entity != null)
                {
                    if (Entity.Type == ObjectTypes.Connector)
                    {
                        Resist = res;
                        ((Connector)Entity).CalcResistence();
                    }
                }
            }

            /// <summary>
            /// Setting false deletes the attached line, which disconnects both ends.
            /// </summary>
            public bool Enable
            {
                get
                {
                    return enable;
                }
                set
                {
                    enable = value;
                    if (enable == false && Node != null)
                    {
                        Node.Line.Delete();
                    }
                }
            }

            /// <summary>
            /// The far side must be captured before Connect(null) clears Node. After disconnecting,
            /// the far entity re-runs AesCheck while ignoring that port, so its AES channel can
            /// fall back to -1.
            /// </summary>
            public void Disconnect()
            {
                Entity a = null;
                Port p = null;
                // Only inputs capture a far side to re-check afterwards.
                if (Type == PortTypes.Input)
                {
                    if (Node != null)
                    {
                        a = Node.OtherNode().Port.Entity;
                        p = Node.OtherNode().Port;
                    }
                }

                // Clears the node, and on connectors also recomputes presets.
                Connect(null);

                if (Entity.Type == ObjectTypes.Connector)
                {
                    // A free connector output reads as 0 ohms, which the parallel sum skips.
                    if (Type == PortTypes.Output) { Resist = 0; }
                    ((Connector)Entity).CalcResistence();
                    ((Connector)Entity).ColorCheck();
                    ((Connector)Entity).AesCheck(null);
                }
                // The port's own entity re-checks its channel.
                Entity.AesCheck(null);
                if (a != null) { a.AesCheck(p); }
                // The port's own channel is cleared last.
                AesN = -1;
            }
        }

        public class Bridge
        {
            public int Id;
            public string Name;
            private bool enable = false;
            public List<Port> Ports;
            /// <summary>
            /// Hash codes of the two paired ports, in order.
            /// </summary>
            public List<int> PortsId;
            public Port Port;
            [XmlIgnore]
            public Entity Entity;

            public Bridge() { }
            public Bridge(int id, string name, Port port1, Port port2, Entity parent)
            {
                Id = id;
                Name = name;
                Entity = parent;
                enable = false;
                Ports = new List<Port>();
                PortsId = new List<int>();
                port1.NinBridge = 0;
                port1.Bridge = this;
                Ports.Add(port1);
                PortsId.Add(port1.GetHashCode());
                port2.NinBridge = 1;
                port2.Bridge = this;
                Ports.Add(port2);
                PortsId.Add(port2.GetHashCode());
                // The bridge port takes the first port's id and the port count.
                Port = new Port(port1.Id, port1.Count);
                Port.Type = PortTypes.Output;
                // The bridge output starts at 8 ohms.
                Port.Resist = 8;
                // Placed midway between the paired ports.
                Port.Location = Geometry.Center(port1.Location, port2.Location);
                // Stays off until On is set, which enables it.
                Port.Enable = false;
            }
            /// <summary>
            /// Switching a bridge on disables its two single ports, and switching it off re-enables
            /// them. Disabling a port deletes any line on it, so toggling a bridge drops the
            /// affected wires.
            /// </summary>
            public bool On
            {
                get { return enable; }
                set
                {
                    enable = value;
                    foreach (var port in Ports)
                    {
                        port.Enable = !enable;
                    }
                    Port.Enable = enable;
                }
            }
            /// <summary>
            /// The bridge's channel is its port's channel.
            /// </summary>
            public int AesN { get { return Port.AesN; } }
        }

        public class Node
        {
            public Node() { }
            public Node(Point point)
            {
                Location = point;
            }
            [XmlIgnore]
            public Port Port = new Port();
            [XmlIgnore]
            public Line Line;
            /// <summary>
            /// The position in unshifted diagram coordinates.
            /// </summary>
            public Point Location;

            /// <summary>
            /// Returns null when the node belongs to no line.
            /// </summary>
            public Node OtherNode()
            {
                if (Line == null) { return null; }
                // Returns the end that is not this node.
                return Line.Begin == this ? Line.End : Line.Begin;
            }
        }

        public class Segment
        {
            public Node Node1;
            public Node Node2;

            public Segment(Point point1, Point point2)
            {
                // The points are wrapped in new nodes that belong to no line.
                Node1 = new Node(point1);
                Node2 = new Node(point2);
            }

            public Segment(Node node1, Node node2)
            {
                Node1 = node1;
                Node2 = node2;
            }

            public bool Vertical()
            {
                if (Node1.Location.X == Node2.Location.X) { return true; }
                return false;
            }

            public bool Horizontal()
            {
                if (Node1.Location.Y == Node2.Location.Y) { return true; }
                return false;
            }

            /// <summary>
            /// Bounds of the segment, where Up is the smaller Y.
            /// </summary>
            public int Left { get { return Math.Min(Node1.Location.X, Node2.Location.X); } }

            public int Right { get { return Math.Max(Node1.Location.X, Node2.Location.X); } }

            public int Up { get { return Math.Min(Node1.Location.Y, Node2.Location.Y); } }

            public int Down { get { return Math.Max(Node1.Location.Y, Node2.Location.Y); } }
        }

        public class Bus
        {
            /// <summary>
            /// Lanes in creation order. A lane's Id equals its index.
            /// </summary>
            private List<Item> Items;

            public Bus()
            {
                Items = new List<Item>();
            }

            /// <summary>
            /// Returns the first lane whose existing segments share no Y range with this segment,
            /// adding the segment to it. If every lane overlaps, a new lane is opened. The segment
            /// is expected to be vertical. A non-vertical one is reported but still placed.
            /// </summary>
            public int LineN(Segment segment)
            {
                if (segment.Vertical() == false)
                {
                    Error.Show($"Connections-Bus-LineN:parameter Segment is not vertical {segment.Node1.Location} , {segment.Node2.Location}");
                }

                // Lanes are tried in order, so the lowest free lane is used.
                foreach (Item item in Items)
                {
                    bool used = false;
                    // Any segment already in the lane that overlaps the new one in Y blocks that
                    // lane.
                    foreach (Segment seg in item.Segments)
                    {
                        if (Functions.InRange(seg.Node1.Location.Y, segment.Up, segment.Down, true)) { used = true; }
                        if (Functions.InRange(seg.Node2.Location.Y, segment.Up, segment.Down, true)) { used = true; }
                        if (Functions.InRange(segment.Node1.Location.Y, seg.Up, seg.Down, true)) { used = true; }
                        if (Functions.InRange(segment.Node2.Location.Y, seg.Up, seg.Down, true)) { used = true; }
                    }
                    if (used == false)
                    {
                        item.Segments.Add(segment);
                        return item.Id;
                    }
                }
                // The new lane's id equals the number of lanes so far.
                Item newItem = new Item(Items.Count);
                newItem.Segments.Add(segment);
                Items.Add(newItem);
                return newItem.Id;
            }

            public void Clear()
            {
                // Drops all lanes and their segments.
                Items.Clear();
            }

            private class Item
            {
                public int Id;
                public List<Segment> Segments = new List<Segment>();

                public Item(int id)
                {
                    Id = id;
                }
            }
        }

        public class Line
        {
            /// <summary>
            /// Set while the line is hovered, so it is drawn in the active colour.
            /// </summary>
            public bool Active;
            public Node Begin;
            /// <summary>
            /// The hash key of Begin. DataPrepare refreshes it before saving.
            /// </summary>
            public int BeginId;
            public Node End;
            public int EndId;

            /// <summary>
            /// The serialised colour.
            /// </summary>
            public int ColorArgb;
            [XmlIgnore]
            public List<Point> Points = new List<Point>();
            [XmlIgnore]
            public List<Point> BPoints = new List<Point>();
            /// <summary>
            /// A line built with the parameterless constructor starts flagged for deletion. Only
            /// the point constructor clears the flag, and the next redraw purges flagged lines.
            /// </summary>
            public bool delete = true;

            /// <summary>
            /// Parameterless constructor for XmlSerializer.
            /// </summary>
            public Line()
            {
            }

            public Line(Point beginP, Point endP)
            {
                Begin = new Node(beginP);
                // The ids are the nodes' hash codes.
                BeginId = Begin.GetHashCode();
                Begin.Line = this;
                End = new Node(endP);
                EndId = End.GetHashCode();
                End.Line = this;
                delete = false;
            }

            public void BeginGetId()
            {
                // 0 when Begin is null.
                BeginId = (Begin == null ? 0 : Begin.GetHashCode());
            }

            public void EndGetId()
            {
                // 0 when End is null.
                EndId = (End == null ? 0 : End.GetHashCode());
            }

            [XmlIgnore]
            public Color Color
            {
                get
                {
                    // Read back from the stored ARGB value.
                    return Color.FromArgb(ColorArgb);
                }
                // Setting the colour re-runs ColorCheck on the source entity, which only acts on
                // connectors.
                set
                {
                    ColorArgb = value.ToArgb();
                    Begin.Port.Entity.ColorCheck();
                }
            }

            /// <summary>
            /// Marks the line for purge and disconnects both ends, which triggers their resistance,
            /// colour and AES re-checks.
            /// </summary>
            public void Delete()
            {
                delete = true;
                if (Begin != null)
                {
                    Begin.Port.Disconnect();
                }
                if (End != null)
                {
                    End.Port.Disconnect();
                }
            }
        }

        public class Selection
        {
            /// <summary>
            /// The raw mouse position, not unshifted.
            /// </summary>
            public Point MousePoint;
            /// <summary>
            /// The view shift at the time of the hit test.
            /// </summary>
            public Point ShiftPoint;
            public Entity Entity;
            public Port Port;
            public Node Node;

            public Selection(Port port, Node node, Entity entity)
            {
                Entity = entity;
                Port = port;
                Node = node;
            }
        }
    }
}
