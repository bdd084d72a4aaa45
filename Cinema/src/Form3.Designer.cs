namespace Cinema
{
    partial class Form3
    {
        private System.Windows.Forms.GroupBox groupBoxDevice;
        private System.Windows.Forms.Label labelInfo;
        private System.Windows.Forms.Label labelAlias;
        private System.Windows.Forms.TextBox textBoxAlias;
        private System.Windows.Forms.Label labelCh0;
        private System.Windows.Forms.Label labelCh1;
        private System.Windows.Forms.Label labelType;
        private System.Windows.Forms.Label labelName;
        private System.Windows.Forms.Label labelPreset;
        private System.Windows.Forms.Label labelSpType;
        private System.Windows.Forms.Label labelSpModel;
        private System.Windows.Forms.Label labelSpImp;
        private System.Windows.Forms.Label labelSpCon;
        private System.Windows.Forms.Label labelSpRange;
        private System.Windows.Forms.ComboBox comboBoxType0;
        private System.Windows.Forms.ComboBox comboBoxType1;
        private System.Windows.Forms.TextBox textBoxName0;
        private System.Windows.Forms.TextBox textBoxName1;
        private System.Windows.Forms.ComboBox comboBoxPreset0;
        private System.Windows.Forms.ComboBox comboBoxPreset1;
        private System.Windows.Forms.ComboBox comboBoxSpType0;
        private System.Windows.Forms.ComboBox comboBoxSpType1;
        private System.Windows.Forms.ComboBox comboBoxSpModel0;
        private System.Windows.Forms.ComboBox comboBoxSpModel1;
        private System.Windows.Forms.ComboBox comboBoxSpImp0;
        private System.Windows.Forms.ComboBox comboBoxSpImp1;
        private System.Windows.Forms.ComboBox comboBoxSpCon0;
        private System.Windows.Forms.ComboBox comboBoxSpCon1;
        private System.Windows.Forms.ComboBox comboBoxSpRange0;
        private System.Windows.Forms.ComboBox comboBoxSpRange1;
        private System.Windows.Forms.GroupBox groupBoxState;
        private System.Windows.Forms.Label labelLevel;
        private System.Windows.Forms.Panel panelLevel0;
        private System.Windows.Forms.Panel panelLevel1;
        private System.Windows.Forms.CheckBox checkBoxMute0;
        private System.Windows.Forms.CheckBox checkBoxMute1;
        private System.Windows.Forms.Label labelState;
        private System.Windows.Forms.CheckBox checkBoxStandby;
        private System.Windows.Forms.CheckBox checkBoxLed1;
        private System.Windows.Forms.CheckBox checkBoxLed2;
        private System.Windows.Forms.CheckBox checkBoxEnergySave;
        private System.Windows.Forms.CheckBox checkBoxSleep;
        private System.Windows.Forms.GroupBox groupBoxPresets;
        private System.Windows.Forms.ListBox listBoxPresets;
        private System.Windows.Forms.Button buttonLoad;
        private System.Windows.Forms.Button buttonSaveFile;
        private System.Windows.Forms.Button buttonCopy;
        private System.Windows.Forms.Button buttonPaste0;
        private System.Windows.Forms.Button buttonPaste1;
        private System.Windows.Forms.Button buttonDelete;
        private System.Windows.Forms.GroupBox groupBoxTone;
        private System.Windows.Forms.RadioButton radioButtonOff;
        private System.Windows.Forms.RadioButton radioButton80;
        private System.Windows.Forms.RadioButton radioButton1k;
        private System.Windows.Forms.RadioButton radioButton8k;
        private System.Windows.Forms.Panel panelVolume;
        private System.Windows.Forms.Label labelVolume;
        private System.Windows.Forms.Button buttonSave;
        private System.Windows.Forms.Button buttonClose;

        private void InitializeComponent()
        {
            this.groupBoxDevice = new System.Windows.Forms.GroupBox();
            this.labelInfo = new System.Windows.Forms.Label();
            this.labelAlias = new System.Windows.Forms.Label();
            this.textBoxAlias = new System.Windows.Forms.TextBox();
            this.labelCh0 = new System.Windows.Forms.Label();
            this.labelCh1 = new System.Windows.Forms.Label();
            this.labelType = new System.Windows.Forms.Label();
            this.labelName = new System.Windows.Forms.Label();
            this.labelPreset = new System.Windows.Forms.Label();
            this.labelSpType = new System.Windows.Forms.Label();
            this.labelSpModel = new System.Windows.Forms.Label();
            this.labelSpImp = new System.Windows.Forms.Label();
            this.labelSpCon = new System.Windows.Forms.Label();
            this.labelSpRange = new System.Windows.Forms.Label();
            this.comboBoxType0 = new System.Windows.Forms.ComboBox();
            this.comboBoxType1 = new System.Windows.Forms.ComboBox();
            this.textBoxName0 = new System.Windows.Forms.TextBox();
            this.textBoxName1 = new System.Windows.Forms.TextBox();
            this.comboBoxPreset0 = new System.Windows.Forms.ComboBox();
            this.comboBoxPreset1 = new System.Windows.Forms.ComboBox();
            this.comboBoxSpType0 = new System.Windows.Forms.ComboBox();
            this.comboBoxSpType1 = new System.Windows.Forms.ComboBox();
            this.comboBoxSpModel0 = new System.Windows.Forms.ComboBox();
            this.comboBoxSpModel1 = new System.Windows.Forms.ComboBox();
            this.comboBoxSpImp0 = new System.Windows.Forms.ComboBox();
            this.comboBoxSpImp1 = new System.Windows.Forms.ComboBox();
            this.comboBoxSpCon0 = new System.Windows.Forms.ComboBox();
            this.comboBoxSpCon1 = new System.Windows.Forms.ComboBox();
            this.comboBoxSpRange0 = new System.Windows.Forms.ComboBox();
            this.comboBoxSpRange1 = new System.Windows.Forms.ComboBox();
            this.groupBoxState = new System.Windows.Forms.GroupBox();
            this.labelLevel = new System.Windows.Forms.Label();
            this.panelLevel0 = new System.Windows.Forms.Panel();
            this.panelLevel1 = new System.Windows.Forms.Panel();
            this.checkBoxMute0 = new System.Windows.Forms.CheckBox();
            this.checkBoxMute1 = new System.Windows.Forms.CheckBox();
            this.labelState = new System.Windows.Forms.Label();
            this.checkBoxStandby = new System.Windows.Forms.CheckBox();
            this.checkBoxLed1 = new System.Windows.Forms.CheckBox();
            this.checkBoxLed2 = new System.Windows.Forms.CheckBox();
            this.checkBoxEnergySave = new System.Windows.Forms.CheckBox();
            this.checkBoxSleep = new System.Windows.Forms.CheckBox();
            this.groupBoxPresets = new System.Windows.Forms.GroupBox();
            this.listBoxPresets = new System.Windows.Forms.ListBox();
            this.buttonLoad = new System.Windows.Forms.Button();
            this.buttonSaveFile = new System.Windows.Forms.Button();
            this.buttonCopy = new System.Windows.Forms.Button();
            this.buttonPaste0 = new System.Windows.Forms.Button();
            this.buttonPaste1 = new System.Windows.Forms.Button();
            this.buttonDelete = new System.Windows.Forms.Button();
            this.groupBoxTone = new System.Windows.Forms.GroupBox();
            this.radioButtonOff = new System.Windows.Forms.RadioButton();
            this.radioButton80 = new System.Windows.Forms.RadioButton();
            this.radioButton1k = new System.Windows.Forms.RadioButton();
            this.radioButton8k = new System.Windows.Forms.RadioButton();
            this.panelVolume = new System.Windows.Forms.Panel();
            this.labelVolume = new System.Windows.Forms.Label();
            this.buttonSave = new System.Windows.Forms.Button();
            this.buttonClose = new System.Windows.Forms.Button();
            this.groupBoxDevice.SuspendLayout();
            this.groupBoxState.SuspendLayout();
            this.groupBoxPresets.SuspendLayout();
            this.groupBoxTone.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBoxDevice
            // 
            this.groupBoxDevice.Controls.Add(this.labelInfo);
            this.groupBoxDevice.Controls.Add(this.labelAlias);
            this.groupBoxDevice.Controls.Add(this.textBoxAlias);
            this.groupBoxDevice.Controls.Add(this.labelCh0);
            this.groupBoxDevice.Controls.Add(this.labelCh1);
            this.groupBoxDevice.Controls.Add(this.labelType);
            this.groupBoxDevice.Controls.Add(this.labelName);
            this.groupBoxDevice.Controls.Add(this.labelPreset);
            this.groupBoxDevice.Controls.Add(this.labelSpType);
            this.groupBoxDevice.Controls.Add(this.labelSpModel);
            this.groupBoxDevice.Controls.Add(this.labelSpImp);
            this.groupBoxDevice.Controls.Add(this.labelSpCon);
            this.groupBoxDevice.Controls.Add(this.labelSpRange);
            this.groupBoxDevice.Controls.Add(this.comboBoxType0);
            this.groupBoxDevice.Controls.Add(this.comboBoxType1);
            this.groupBoxDevice.Controls.Add(this.textBoxName0);
            this.groupBoxDevice.Controls.Add(this.textBoxName1);
            this.groupBoxDevice.Controls.Add(this.comboBoxPreset0);
            this.groupBoxDevice.Controls.Add(this.comboBoxPreset1);
            this.groupBoxDevice.Controls.Add(this.comboBoxSpType0);
            this.groupBoxDevice.Controls.Add(this.comboBoxSpType1);
            this.groupBoxDevice.Controls.Add(this.comboBoxSpModel0);
            this.groupBoxDevice.Controls.Add(this.comboBoxSpModel1);
            this.groupBoxDevice.Controls.Add(this.comboBoxSpImp0);
            this.groupBoxDevice.Controls.Add(this.comboBoxSpImp1);
            this.groupBoxDevice.Controls.Add(this.comboBoxSpCon0);
            this.groupBoxDevice.Controls.Add(this.comboBoxSpCon1);
            this.groupBoxDevice.Controls.Add(this.comboBoxSpRange0);
            this.groupBoxDevice.Controls.Add(this.comboBoxSpRange1);
            this.groupBoxDevice.Location = new System.Drawing.Point(12, 8);
            this.groupBoxDevice.Name = "groupBoxDevice";
            this.groupBoxDevice.Size = new System.Drawing.Size(430, 340);
            this.groupBoxDevice.Text = "Amplifier";
            // 
            // labelInfo
            // 
            this.labelInfo.Location = new System.Drawing.Point(10, 20);
            this.labelInfo.Name = "labelInfo";
            this.labelInfo.Size = new System.Drawing.Size(410, 34);
            // 
            // labelAlias
            // 
            this.labelAlias.Location = new System.Drawing.Point(10, 62);
            this.labelAlias.Size = new System.Drawing.Size(95, 20);
            this.labelAlias.Text = "Name";
            // 
            // textBoxAlias
            // 
            this.textBoxAlias.Location = new System.Drawing.Point(110, 59);
            this.textBoxAlias.MaxLength = 10;
            this.textBoxAlias.Name = "textBoxAlias";
            this.textBoxAlias.Size = new System.Drawing.Size(150, 20);
            this.textBoxAlias.TabIndex = 0;
            // 
            // labelCh0
            // 
            this.labelCh0.Location = new System.Drawing.Point(110, 90);
            this.labelCh0.Size = new System.Drawing.Size(150, 18);
            this.labelCh0.Text = "Channel 1";
            // 
            // labelCh1
            // 
            this.labelCh1.Location = new System.Drawing.Point(270, 90);
            this.labelCh1.Size = new System.Drawing.Size(150, 18);
            this.labelCh1.Text = "Channel 2";
            // 
            // labelType
            // 
            this.labelType.Location = new System.Drawing.Point(10, 115);
            this.labelType.Size = new System.Drawing.Size(95, 20);
            this.labelType.Text = "Channel type";
            // 
            // labelName
            // 
            this.labelName.Location = new System.Drawing.Point(10, 143);
            this.labelName.Size = new System.Drawing.Size(95, 20);
            this.labelName.Text = "Channel name";
            // 
            // labelPreset
            // 
            this.labelPreset.Location = new System.Drawing.Point(10, 171);
            this.labelPreset.Size = new System.Drawing.Size(95, 20);
            this.labelPreset.Text = "Preset";
            // 
            // labelSpType
            // 
            this.labelSpType.Location = new System.Drawing.Point(10, 199);
            this.labelSpType.Size = new System.Drawing.Size(95, 20);
            this.labelSpType.Text = "Speaker type";
            // 
            // labelSpModel
            // 
            this.labelSpModel.Location = new System.Drawing.Point(10, 227);
            this.labelSpModel.Size = new System.Drawing.Size(95, 20);
            this.labelSpModel.Text = "Speaker";
            // 
            // labelSpImp
            // 
            this.labelSpImp.Location = new System.Drawing.Point(10, 255);
            this.labelSpImp.Size = new System.Drawing.Size(95, 20);
            this.labelSpImp.Text = "Impedance";
            // 
            // labelSpCon
            // 
            this.labelSpCon.Location = new System.Drawing.Point(10, 283);
            this.labelSpCon.Size = new System.Drawing.Size(95, 20);
            this.labelSpCon.Text = "Connection";
            // 
            // labelSpRange
            // 
            this.labelSpRange.Location = new System.Drawing.Point(10, 311);
            this.labelSpRange.Size = new System.Drawing.Size(95, 20);
            this.labelSpRange.Text = "Range";
            // 
            // comboBoxType0
            // 
            this.comboBoxType0.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxType0.Location = new System.Drawing.Point(110, 112);
            this.comboBoxType0.Name = "comboBoxType0";
            this.comboBoxType0.Size = new System.Drawing.Size(150, 21);
            this.comboBoxType0.TabIndex = 1;
            // 
            // comboBoxType1
            // 
            this.comboBoxType1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxType1.Location = new System.Drawing.Point(270, 112);
            this.comboBoxType1.Name = "comboBoxType1";
            this.comboBoxType1.Size = new System.Drawing.Size(150, 21);
            this.comboBoxType1.TabIndex = 2;
            // 
            // textBoxName0
            // 
            this.textBoxName0.Location = new System.Drawing.Point(110, 140);
            this.textBoxName0.MaxLength = 7;
            this.textBoxName0.Name = "textBoxName0";
            this.textBoxName0.Size = new System.Drawing.Size(150, 20);
            this.textBoxName0.TabIndex = 3;
            // 
            // textBoxName1
            // 
            this.textBoxName1.Location = new System.Drawing.Point(270, 140);
            this.textBoxName1.MaxLength = 7;
            this.textBoxName1.Name = "textBoxName1";
            this.textBoxName1.Size = new System.Drawing.Size(150, 20);
            this.textBoxName1.TabIndex = 4;
            // 
            // comboBoxPreset0
            // 
            this.comboBoxPreset0.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxPreset0.Location = new System.Drawing.Point(110, 168);
            this.comboBoxPreset0.Name = "comboBoxPreset0";
            this.comboBoxPreset0.Size = new System.Drawing.Size(150, 21);
            this.comboBoxPreset0.TabIndex = 5;
            // 
            // comboBoxPreset1
            // 
            this.comboBoxPreset1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxPreset1.Location = new System.Drawing.Point(270, 168);
            this.comboBoxPreset1.Name = "comboBoxPreset1";
            this.comboBoxPreset1.Size = new System.Drawing.Size(150, 21);
            this.comboBoxPreset1.TabIndex = 6;
            // 
            // comboBoxSpType0
            // 
            this.comboBoxSpType0.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxSpType0.Location = new System.Drawing.Point(110, 196);
            this.comboBoxSpType0.Name = "comboBoxSpType0";
            this.comboBoxSpType0.Size = new System.Drawing.Size(150, 21);
            this.comboBoxSpType0.TabIndex = 7;
            this.comboBoxSpType0.SelectionChangeCommitted += new System.EventHandler(this.comboBoxSpeaker_SelectionChangeCommitted);
            // 
            // comboBoxSpType1
            // 
            this.comboBoxSpType1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxSpType1.Location = new System.Drawing.Point(270, 196);
            this.comboBoxSpType1.Name = "comboBoxSpType1";
            this.comboBoxSpType1.Size = new System.Drawing.Size(150, 21);
            this.comboBoxSpType1.TabIndex = 8;
            this.comboBoxSpType1.SelectionChangeCommitted += new System.EventHandler(this.comboBoxSpeaker_SelectionChangeCommitted);
            // 
            // comboBoxSpModel0
            // 
            this.comboBoxSpModel0.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxSpModel0.Location = new System.Drawing.Point(110, 224);
            this.comboBoxSpModel0.Name = "comboBoxSpModel0";
            this.comboBoxSpModel0.Size = new System.Drawing.Size(150, 21);
            this.comboBoxSpModel0.TabIndex = 9;
            this.comboBoxSpModel0.SelectionChangeCommitted += new System.EventHandler(this.comboBoxSpeaker_SelectionChangeCommitted);
            // 
            // comboBoxSpModel1
            // 
            this.comboBoxSpModel1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxSpModel1.Location = new System.Drawing.Point(270, 224);
            this.comboBoxSpModel1.Name = "comboBoxSpModel1";
            this.comboBoxSpModel1.Size = new System.Drawing.Size(150, 21);
            this.comboBoxSpModel1.TabIndex = 10;
            this.comboBoxSpModel1.SelectionChangeCommitted += new System.EventHandler(this.comboBoxSpeaker_SelectionChangeCommitted);
            // 
            // comboBoxSpImp0
            // 
            this.comboBoxSpImp0.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxSpImp0.Location = new System.Drawing.Point(110, 252);
            this.comboBoxSpImp0.Name = "comboBoxSpImp0";
            this.comboBoxSpImp0.Size = new System.Drawing.Size(150, 21);
            this.comboBoxSpImp0.TabIndex = 11;
            this.comboBoxSpImp0.SelectionChangeCommitted += new System.EventHandler(this.comboBoxSpeaker_SelectionChangeCommitted);
            // 
            // comboBoxSpImp1
            // 
            this.comboBoxSpImp1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxSpImp1.Location = new System.Drawing.Point(270, 252);
            this.comboBoxSpImp1.Name = "comboBoxSpImp1";
            this.comboBoxSpImp1.Size = new System.Drawing.Size(150, 21);
            this.comboBoxSpImp1.TabIndex = 12;
            this.comboBoxSpImp1.SelectionChangeCommitted += new System.EventHandler(this.comboBoxSpeaker_SelectionChangeCommitted);
            // 
            // comboBoxSpCon0
            // 
            this.comboBoxSpCon0.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxSpCon0.Location = new System.Drawing.Point(110, 280);
            this.comboBoxSpCon0.Name = "comboBoxSpCon0";
            this.comboBoxSpCon0.Size = new System.Drawing.Size(150, 21);
            this.comboBoxSpCon0.TabIndex = 13;
            this.comboBoxSpCon0.SelectionChangeCommitted += new System.EventHandler(this.comboBoxSpeaker_SelectionChangeCommitted);
            // 
            // comboBoxSpCon1
            // 
            this.comboBoxSpCon1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxSpCon1.Location = new System.Drawing.Point(270, 280);
            this.comboBoxSpCon1.Name = "comboBoxSpCon1";
            this.comboBoxSpCon1.Size = new System.Drawing.Size(150, 21);
            this.comboBoxSpCon1.TabIndex = 14;
            this.comboBoxSpCon1.SelectionChangeCommitted += new System.EventHandler(this.comboBoxSpeaker_SelectionChangeCommitted);
            // 
            // comboBoxSpRange0
            // 
            this.comboBoxSpRange0.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxSpRange0.Location = new System.Drawing.Point(110, 308);
            this.comboBoxSpRange0.Name = "comboBoxSpRange0";
            this.comboBoxSpRange0.Size = new System.Drawing.Size(150, 21);
            this.comboBoxSpRange0.TabIndex = 15;
            this.comboBoxSpRange0.SelectionChangeCommitted += new System.EventHandler(this.comboBoxSpeaker_SelectionChangeCommitted);
            // 
            // comboBoxSpRange1
            // 
            this.comboBoxSpRange1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxSpRange1.Location = new System.Drawing.Point(270, 308);
            this.comboBoxSpRange1.Name = "comboBoxSpRange1";
            this.comboBoxSpRange1.Size = new System.Drawing.Size(150, 21);
            this.comboBoxSpRange1.TabIndex = 16;
            this.comboBoxSpRange1.SelectionChangeCommitted += new System.EventHandler(this.comboBoxSpeaker_SelectionChangeCommitted);
            // 
            // groupBoxState
            // 
            this.groupBoxState.Controls.Add(this.labelLevel);
            this.groupBoxState.Controls.Add(this.panelLevel0);
            this.groupBoxState.Controls.Add(this.panelLevel1);
            this.groupBoxState.Controls.Add(this.checkBoxMute0);
            this.groupBoxState.Controls.Add(this.checkBoxMute1);
            this.groupBoxState.Controls.Add(this.labelState);
            this.groupBoxState.Controls.Add(this.checkBoxStandby);
            this.groupBoxState.Controls.Add(this.checkBoxLed1);
            this.groupBoxState.Controls.Add(this.checkBoxLed2);
            this.groupBoxState.Controls.Add(this.checkBoxEnergySave);
            this.groupBoxState.Controls.Add(this.checkBoxSleep);
            this.groupBoxState.Location = new System.Drawing.Point(12, 354);
            this.groupBoxState.Name = "groupBoxState";
            this.groupBoxState.Size = new System.Drawing.Size(430, 130);
            this.groupBoxState.Text = "State";
            // 
            // labelLevel
            // 
            this.labelLevel.Location = new System.Drawing.Point(10, 20);
            this.labelLevel.Size = new System.Drawing.Size(95, 18);
            this.labelLevel.Text = "Level";
            // 
            // panelLevel0
            // 
            this.panelLevel0.Location = new System.Drawing.Point(110, 22);
            this.panelLevel0.Name = "panelLevel0";
            this.panelLevel0.Size = new System.Drawing.Size(150, 14);
            // 
            // panelLevel1
            // 
            this.panelLevel1.Location = new System.Drawing.Point(270, 22);
            this.panelLevel1.Name = "panelLevel1";
            this.panelLevel1.Size = new System.Drawing.Size(150, 14);
            // 
            // checkBoxMute0
            // 
            this.checkBoxMute0.Location = new System.Drawing.Point(110, 42);
            this.checkBoxMute0.Name = "checkBoxMute0";
            this.checkBoxMute0.Size = new System.Drawing.Size(150, 22);
            this.checkBoxMute0.TabIndex = 17;
            this.checkBoxMute0.Text = "Mute";
            this.checkBoxMute0.Click += new System.EventHandler(this.checkBoxState_Click);
            // 
            // checkBoxMute1
            // 
            this.checkBoxMute1.Location = new System.Drawing.Point(270, 42);
            this.checkBoxMute1.Name = "checkBoxMute1";
            this.checkBoxMute1.Size = new System.Drawing.Size(150, 22);
            this.checkBoxMute1.TabIndex = 18;
            this.checkBoxMute1.Text = "Mute";
            this.checkBoxMute1.Click += new System.EventHandler(this.checkBoxState_Click);
            // 
            // labelState
            // 
            this.labelState.Location = new System.Drawing.Point(10, 70);
            this.labelState.Name = "labelState";
            this.labelState.Size = new System.Drawing.Size(410, 20);
            // 
            // checkBoxStandby
            // 
            this.checkBoxStandby.Location = new System.Drawing.Point(10, 96);
            this.checkBoxStandby.Name = "checkBoxStandby";
            this.checkBoxStandby.Size = new System.Drawing.Size(80, 22);
            this.checkBoxStandby.TabIndex = 19;
            this.checkBoxStandby.Text = "Standby";
            this.checkBoxStandby.Click += new System.EventHandler(this.checkBoxState_Click);
            // 
            // checkBoxLed1
            // 
            this.checkBoxLed1.Location = new System.Drawing.Point(95, 96);
            this.checkBoxLed1.Name = "checkBoxLed1";
            this.checkBoxLed1.Size = new System.Drawing.Size(65, 22);
            this.checkBoxLed1.TabIndex = 20;
            this.checkBoxLed1.Text = "LED 1";
            this.checkBoxLed1.Click += new System.EventHandler(this.checkBoxState_Click);
            // 
            // checkBoxLed2
            // 
            this.checkBoxLed2.Location = new System.Drawing.Point(165, 96);
            this.checkBoxLed2.Name = "checkBoxLed2";
            this.checkBoxLed2.Size = new System.Drawing.Size(65, 22);
            this.checkBoxLed2.TabIndex = 21;
            this.checkBoxLed2.Text = "LED 2";
            this.checkBoxLed2.Click += new System.EventHandler(this.checkBoxState_Click);
            // 
            // checkBoxEnergySave
            // 
            this.checkBoxEnergySave.Location = new System.Drawing.Point(235, 96);
            this.checkBoxEnergySave.Name = "checkBoxEnergySave";
            this.checkBoxEnergySave.Size = new System.Drawing.Size(100, 22);
            this.checkBoxEnergySave.TabIndex = 22;
            this.checkBoxEnergySave.Text = "Energy save";
            this.checkBoxEnergySave.Click += new System.EventHandler(this.checkBoxState_Click);
            // 
            // checkBoxSleep
            // 
            this.checkBoxSleep.Location = new System.Drawing.Point(340, 96);
            this.checkBoxSleep.Name = "checkBoxSleep";
            this.checkBoxSleep.Size = new System.Drawing.Size(70, 22);
            this.checkBoxSleep.TabIndex = 23;
            this.checkBoxSleep.Text = "Sleep";
            this.checkBoxSleep.Click += new System.EventHandler(this.checkBoxState_Click);
            // 
            // groupBoxPresets
            // 
            this.groupBoxPresets.Controls.Add(this.listBoxPresets);
            this.groupBoxPresets.Controls.Add(this.buttonLoad);
            this.groupBoxPresets.Controls.Add(this.buttonSaveFile);
            this.groupBoxPresets.Controls.Add(this.buttonCopy);
            this.groupBoxPresets.Controls.Add(this.buttonPaste0);
            this.groupBoxPresets.Controls.Add(this.buttonPaste1);
            this.groupBoxPresets.Controls.Add(this.buttonDelete);
            this.groupBoxPresets.Location = new System.Drawing.Point(452, 8);
            this.groupBoxPresets.Name = "groupBoxPresets";
            this.groupBoxPresets.Size = new System.Drawing.Size(316, 340);
            this.groupBoxPresets.Text = "Presets in the amplifier";
            // 
            // listBoxPresets
            // 
            this.listBoxPresets.Location = new System.Drawing.Point(10, 20);
            this.listBoxPresets.Name = "listBoxPresets";
            this.listBoxPresets.Size = new System.Drawing.Size(180, 310);
            this.listBoxPresets.TabIndex = 24;
            // 
            // buttonLoad
            // 
            this.buttonLoad.Location = new System.Drawing.Point(200, 20);
            this.buttonLoad.Name = "buttonLoad";
            this.buttonLoad.Size = new System.Drawing.Size(105, 25);
            this.buttonLoad.TabIndex = 25;
            this.buttonLoad.Text = "Load files...";
            this.buttonLoad.Click += new System.EventHandler(this.buttonLoad_Click);
            // 
            // buttonSaveFile
            // 
            this.buttonSaveFile.Location = new System.Drawing.Point(200, 52);
            this.buttonSaveFile.Name = "buttonSaveFile";
            this.buttonSaveFile.Size = new System.Drawing.Size(105, 25);
            this.buttonSaveFile.TabIndex = 26;
            this.buttonSaveFile.Text = "Save to file...";
            this.buttonSaveFile.Click += new System.EventHandler(this.buttonSaveFile_Click);
            // 
            // buttonCopy
            // 
            this.buttonCopy.Location = new System.Drawing.Point(200, 84);
            this.buttonCopy.Name = "buttonCopy";
            this.buttonCopy.Size = new System.Drawing.Size(105, 25);
            this.buttonCopy.TabIndex = 27;
            this.buttonCopy.Text = "Copy";
            this.buttonCopy.Click += new System.EventHandler(this.buttonCopy_Click);
            // 
            // buttonPaste0
            // 
            this.buttonPaste0.Location = new System.Drawing.Point(200, 116);
            this.buttonPaste0.Name = "buttonPaste0";
            this.buttonPaste0.Size = new System.Drawing.Size(105, 25);
            this.buttonPaste0.TabIndex = 28;
            this.buttonPaste0.Text = "Paste to Ch1";
            this.buttonPaste0.Click += new System.EventHandler(this.buttonPaste_Click);
            // 
            // buttonPaste1
            // 
            this.buttonPaste1.Location = new System.Drawing.Point(200, 148);
            this.buttonPaste1.Name = "buttonPaste1";
            this.buttonPaste1.Size = new System.Drawing.Size(105, 25);
            this.buttonPaste1.TabIndex = 29;
            this.buttonPaste1.Text = "Paste to Ch2";
            this.buttonPaste1.Click += new System.EventHandler(this.buttonPaste_Click);
            // 
            // buttonDelete
            // 
            this.buttonDelete.Location = new System.Drawing.Point(200, 180);
            this.buttonDelete.Name = "buttonDelete";
            this.buttonDelete.Size = new System.Drawing.Size(105, 25);
            this.buttonDelete.TabIndex = 30;
            this.buttonDelete.Text = "Delete";
            this.buttonDelete.Click += new System.EventHandler(this.buttonDelete_Click);
            // 
            // groupBoxTone
            // 
            this.groupBoxTone.Controls.Add(this.radioButtonOff);
            this.groupBoxTone.Controls.Add(this.radioButton80);
            this.groupBoxTone.Controls.Add(this.radioButton1k);
            this.groupBoxTone.Controls.Add(this.radioButton8k);
            this.groupBoxTone.Controls.Add(this.panelVolume);
            this.groupBoxTone.Controls.Add(this.labelVolume);
            this.groupBoxTone.Location = new System.Drawing.Point(452, 354);
            this.groupBoxTone.Name = "groupBoxTone";
            this.groupBoxTone.Size = new System.Drawing.Size(316, 130);
            this.groupBoxTone.Text = "Test tone";
            // 
            // radioButtonOff
            // 
            this.radioButtonOff.Location = new System.Drawing.Point(10, 18);
            this.radioButtonOff.Name = "radioButtonOff";
            this.radioButtonOff.Size = new System.Drawing.Size(80, 22);
            this.radioButtonOff.TabIndex = 31;
            this.radioButtonOff.Text = "Off";
            this.radioButtonOff.Click += new System.EventHandler(this.radioButtonTone_Click);
            // 
            // radioButton80
            // 
            this.radioButton80.Location = new System.Drawing.Point(10, 44);
            this.radioButton80.Name = "radioButton80";
            this.radioButton80.Size = new System.Drawing.Size(80, 22);
            this.radioButton80.TabIndex = 32;
            this.radioButton80.Tag = Cinema.TCPnet.Generate.Sinus80;
            this.radioButton80.Text = "80 Hz";
            this.radioButton80.Click += new System.EventHandler(this.radioButtonTone_Click);
            // 
            // radioButton1k
            // 
            this.radioButton1k.Location = new System.Drawing.Point(10, 70);
            this.radioButton1k.Name = "radioButton1k";
            this.radioButton1k.Size = new System.Drawing.Size(80, 22);
            this.radioButton1k.TabIndex = 33;
            this.radioButton1k.Tag = Cinema.TCPnet.Generate.Sinus1k;
            this.radioButton1k.Text = "1 kHz";
            this.radioButton1k.Click += new System.EventHandler(this.radioButtonTone_Click);
            // 
            // radioButton8k
            // 
            this.radioButton8k.Location = new System.Drawing.Point(10, 96);
            this.radioButton8k.Name = "radioButton8k";
            this.radioButton8k.Size = new System.Drawing.Size(80, 22);
            this.radioButton8k.TabIndex = 34;
            this.radioButton8k.Tag = Cinema.TCPnet.Generate.Sinus8k;
            this.radioButton8k.Text = "8 kHz";
            this.radioButton8k.Click += new System.EventHandler(this.radioButtonTone_Click);
            // 
            // panelVolume
            // 
            this.panelVolume.Location = new System.Drawing.Point(110, 16);
            this.panelVolume.Name = "panelVolume";
            this.panelVolume.Size = new System.Drawing.Size(24, 106);
            // 
            // labelVolume
            // 
            this.labelVolume.Location = new System.Drawing.Point(145, 60);
            this.labelVolume.Name = "labelVolume";
            this.labelVolume.Size = new System.Drawing.Size(80, 20);
            // 
            // buttonSave
            // 
            this.buttonSave.Location = new System.Drawing.Point(612, 500);
            this.buttonSave.Name = "buttonSave";
            this.buttonSave.Size = new System.Drawing.Size(75, 25);
            this.buttonSave.TabIndex = 35;
            this.buttonSave.Text = "Save";
            this.buttonSave.Click += new System.EventHandler(this.buttonSave_Click);
            // 
            // buttonClose
            // 
            this.buttonClose.Location = new System.Drawing.Point(693, 500);
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.Size = new System.Drawing.Size(75, 25);
            this.buttonClose.TabIndex = 36;
            this.buttonClose.Text = "Close";
            this.buttonClose.Click += new System.EventHandler(this.buttonClose_Click);
            // 
            // Form3
            // 
            this.CancelButton = this.buttonClose;
            this.ClientSize = new System.Drawing.Size(780, 537);
            this.Controls.Add(this.groupBoxDevice);
            this.Controls.Add(this.groupBoxState);
            this.Controls.Add(this.groupBoxPresets);
            this.Controls.Add(this.groupBoxTone);
            this.Controls.Add(this.buttonSave);
            this.Controls.Add(this.buttonClose);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form3";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Amplifier";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Form3_FormClosed);
            this.Shown += new System.EventHandler(this.Form3_Shown);
            this.groupBoxDevice.ResumeLayout(false);
            this.groupBoxState.ResumeLayout(false);
            this.groupBoxPresets.ResumeLayout(false);
            this.groupBoxTone.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
