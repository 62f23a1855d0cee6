using System.Windows.Forms;

namespace GarroRix
{
  partial class ConnectForm
  {
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose( bool disposing )
    {
      if( disposing && (components != null) )
      {
        components.Dispose();
      }
      base.Dispose( disposing );
    }


    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConnectForm));
      this.tabControl1 = new System.Windows.Forms.TabControl();
      this.tabConnect = new System.Windows.Forms.TabPage();
      this.tableLayoutPanelSerialorEthernet = new System.Windows.Forms.TableLayoutPanel();
      this.cbSerialPort = new System.Windows.Forms.ComboBox();
      this.rbSerial = new System.Windows.Forms.RadioButton();
      this.rbEthernet = new System.Windows.Forms.RadioButton();
      this.hlpConnecting = new System.Windows.Forms.LinkLabel();
      this.rbBluetooth = new System.Windows.Forms.RadioButton();
      this.cbBluetooth = new System.Windows.Forms.ComboBox();
      this.tableLayoutPanelButtons = new System.Windows.Forms.TableLayoutPanel();
      this.cmdConnect = new System.Windows.Forms.Button();
      this.btnStop = new System.Windows.Forms.Button();
      this.cmdCancel = new System.Windows.Forms.Button();
      this.waitAnimation1 = new GarroRix.WaitAnimation();
      this.panelEthernet = new System.Windows.Forms.Panel();
      this.tableLayoutPanelEthernet = new System.Windows.Forms.TableLayoutPanel();
      this.rbKnowIP = new System.Windows.Forms.RadioButton();
      this.theList = new ListViewDblBuf();
      this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
      this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
      this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
      this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
      this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
      this.columnHeader6 = new System.Windows.Forms.ColumnHeader();
      this.imageList1 = new System.Windows.Forms.ImageList(this.components);
      this.lblNotInList = new System.Windows.Forms.LinkLabel();
      this.btnConfigure = new System.Windows.Forms.Button();
      this.btnRefreshList = new System.Windows.Forms.Button();
      this.comboIP = new System.Windows.Forms.ComboBox();
      this.rbDontKnowIP = new System.Windows.Forms.RadioButton();
      this.hlpIP = new System.Windows.Forms.PictureBox();
      this.tabAdvanced = new System.Windows.Forms.TabPage();
      this.tableLayoutPaneltabAdvanced = new System.Windows.Forms.TableLayoutPanel();
      this.chkUseMulticast = new System.Windows.Forms.CheckBox();
      this.label2 = new System.Windows.Forms.Label();
      this.udTimeout = new System.Windows.Forms.NumericUpDown();
      this.label3 = new System.Windows.Forms.Label();
      this.udRetries = new System.Windows.Forms.NumericUpDown();
      this.chkSpecifyCom = new System.Windows.Forms.CheckBox();
      this.txtComPort = new System.Windows.Forms.TextBox();
      this.label5 = new System.Windows.Forms.Label();
      this.rbTCP = new System.Windows.Forms.RadioButton();
      this.rbUDP = new System.Windows.Forms.RadioButton();
      this.label6 = new System.Windows.Forms.Label();
      this.udNumAddresses = new System.Windows.Forms.NumericUpDown();
      this.helpProvider1 = new System.Windows.Forms.HelpProvider();
      this.pbPowerWave = new System.Windows.Forms.PictureBox();
      this.pbZalberixElectric = new System.Windows.Forms.PictureBox();
      this.panelBanner = new System.Windows.Forms.Panel();
      this.tableLayoutPanelBanner = new System.Windows.Forms.TableLayoutPanel();
      this.tableLayoutPanelMain = new System.Windows.Forms.TableLayoutPanel();
      this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
      this.timer1 = new System.Windows.Forms.Timer(this.components);
      this.tabControl1.SuspendLayout();
      this.tabConnect.SuspendLayout();
      this.tableLayoutPanelSerialorEthernet.SuspendLayout();
      this.tableLayoutPanelButtons.SuspendLayout();
      this.panelEthernet.SuspendLayout();
      this.tableLayoutPanelEthernet.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.hlpIP)).BeginInit();
      this.tabAdvanced.SuspendLayout();
      this.tableLayoutPaneltabAdvanced.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.udTimeout)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.udRetries)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.udNumAddresses)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.pbPowerWave)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.pbZalberixElectric)).BeginInit();
      this.panelBanner.SuspendLayout();
      this.tableLayoutPanelBanner.SuspendLayout();
      this.tableLayoutPanelMain.SuspendLayout();
      this.SuspendLayout();
      // 
      // tabControl1
      // 
      resources.ApplyResources(this.tabControl1, "tabControl1");
      this.tabControl1.Controls.Add(this.tabConnect);
      this.tabControl1.Controls.Add(this.tabAdvanced);
      this.tabControl1.ImageList = this.imageList1;
      this.tabControl1.Name = "tabControl1";
      this.tabControl1.SelectedIndex = 0;
      this.helpProvider1.SetShowHelp(this.tabControl1, ((bool)(resources.GetObject("tabControl1.ShowHelp"))));
      // 
      // tabConnect
      // 
      this.tabConnect.Controls.Add(this.tableLayoutPanelSerialorEthernet);
      this.tabConnect.Controls.Add(this.tableLayoutPanelButtons);
      this.tabConnect.Controls.Add(this.panelEthernet);
      resources.ApplyResources(this.tabConnect, "tabConnect");
      this.tabConnect.Name = "tabConnect";
      this.helpProvider1.SetShowHelp(this.tabConnect, ((bool)(resources.GetObject("tabConnect.ShowHelp"))));
      this.tabConnect.UseVisualStyleBackColor = true;
      // 
      // tableLayoutPanelSerialorEthernet
      // 
      resources.ApplyResources(this.tableLayoutPanelSerialorEthernet, "tableLayoutPanelSerialorEthernet");
      this.tableLayoutPanelSerialorEthernet.Controls.Add(this.cbSerialPort, 1, 0);
      this.tableLayoutPanelSerialorEthernet.Controls.Add(this.rbSerial, 0, 0);
      this.tableLayoutPanelSerialorEthernet.Controls.Add(this.rbEthernet, 0, 2);
      this.tableLayoutPanelSerialorEthernet.Controls.Add(this.hlpConnecting, 1, 2);
      this.tableLayoutPanelSerialorEthernet.Controls.Add(this.rbBluetooth, 0, 1);
      this.tableLayoutPanelSerialorEthernet.Controls.Add(this.cbBluetooth, 1, 1);
      this.tableLayoutPanelSerialorEthernet.Name = "tableLayoutPanelSerialorEthernet";
      this.helpProvider1.SetShowHelp(this.tableLayoutPanelSerialorEthernet, ((bool)(resources.GetObject("tableLayoutPanelSerialorEthernet.ShowHelp"))));
      // 
      // cbSerialPort
      // 
      this.cbSerialPort.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.cbSerialPort.FormattingEnabled = true;
      resources.ApplyResources(this.cbSerialPort, "cbSerialPort");
      this.cbSerialPort.Name = "cbSerialPort";
      this.helpProvider1.SetShowHelp(this.cbSerialPort, ((bool)(resources.GetObject("cbSerialPort.ShowHelp"))));
      // 
      // rbSerial
      // 
      resources.ApplyResources(this.rbSerial, "rbSerial");
      this.rbSerial.Checked = true;
      this.rbSerial.Name = "rbSerial";
      this.helpProvider1.SetShowHelp(this.rbSerial, ((bool)(resources.GetObject("rbSerial.ShowHelp"))));
      this.rbSerial.TabStop = true;
      this.rbSerial.UseVisualStyleBackColor = true;
      this.rbSerial.CheckedChanged += new System.EventHandler(this.rbSerial_CheckedChanged);
      // 
      // rbEthernet
      // 
      resources.ApplyResources(this.rbEthernet, "rbEthernet");
      this.rbEthernet.Name = "rbEthernet";
      this.helpProvider1.SetShowHelp(this.rbEthernet, ((bool)(resources.GetObject("rbEthernet.ShowHelp"))));
      this.rbEthernet.UseVisualStyleBackColor = true;
      this.rbEthernet.CheckedChanged += new System.EventHandler(this.rbSerial_CheckedChanged);
      // 
      // hlpConnecting
      // 
      resources.ApplyResources(this.hlpConnecting, "hlpConnecting");
      this.hlpConnecting.Name = "hlpConnecting";
      this.helpProvider1.SetShowHelp(this.hlpConnecting, ((bool)(resources.GetObject("hlpConnecting.ShowHelp"))));
      this.hlpConnecting.TabStop = true;
      this.hlpConnecting.Click += new System.EventHandler(this.hlpConnecting_Click);
      this.hlpConnecting.MouseLeave += new System.EventHandler(this.hlpIP_MouseLeave);
      // 
      // rbBluetooth
      // 
      resources.ApplyResources(this.rbBluetooth, "rbBluetooth");
      this.rbBluetooth.Name = "rbBluetooth";
      this.helpProvider1.SetShowHelp(this.rbBluetooth, ((bool)(resources.GetObject("rbBluetooth.ShowHelp"))));
      this.rbBluetooth.TabStop = true;
      this.rbBluetooth.UseVisualStyleBackColor = true;
      this.rbBluetooth.CheckedChanged += new System.EventHandler(this.rbSerial_CheckedChanged);
      // 
      // cbBluetooth
      // 
      this.cbBluetooth.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.cbBluetooth.FormattingEnabled = true;
      resources.ApplyResources(this.cbBluetooth, "cbBluetooth");
      this.cbBluetooth.Name = "cbBluetooth";
      this.helpProvider1.SetShowHelp(this.cbBluetooth, ((bool)(resources.GetObject("cbBluetooth.ShowHelp"))));
      // 
      // tableLayoutPanelButtons
      // 
      resources.ApplyResources(this.tableLayoutPanelButtons, "tableLayoutPanelButtons");
      this.tableLayoutPanelButtons.Controls.Add(this.cmdConnect, 1, 0);
      this.tableLayoutPanelButtons.Controls.Add(this.btnStop, 1, 2);
      this.tableLayoutPanelButtons.Controls.Add(this.cmdCancel, 1, 1);
      this.tableLayoutPanelButtons.Controls.Add(this.waitAnimation1, 0, 0);
      this.tableLayoutPanelButtons.Name = "tableLayoutPanelButtons";
      this.helpProvider1.SetShowHelp(this.tableLayoutPanelButtons, ((bool)(resources.GetObject("tableLayoutPanelButtons.ShowHelp"))));
      // 
      // cmdConnect
      // 
      resources.ApplyResources(this.cmdConnect, "cmdConnect");
      this.helpProvider1.SetHelpString(this.cmdConnect, resources.GetString("cmdConnect.HelpString"));
      this.cmdConnect.Name = "cmdConnect";
      this.helpProvider1.SetShowHelp(this.cmdConnect, ((bool)(resources.GetObject("cmdConnect.ShowHelp"))));
      this.cmdConnect.UseVisualStyleBackColor = true;
      this.cmdConnect.Click += new System.EventHandler(this.cmdConnect_Click);
      // 
      // btnStop
      // 
      resources.ApplyResources(this.btnStop, "btnStop");
      this.btnStop.Name = "btnStop";
      this.helpProvider1.SetShowHelp(this.btnStop, ((bool)(resources.GetObject("btnStop.ShowHelp"))));
      this.btnStop.UseVisualStyleBackColor = true;
      this.btnStop.Click += new System.EventHandler(this.btnStop_Click);
      // 
      // cmdCancel
      // 
      resources.ApplyResources(this.cmdCancel, "cmdCancel");
      this.cmdCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.helpProvider1.SetHelpString(this.cmdCancel, resources.GetString("cmdCancel.HelpString"));
      this.cmdCancel.Name = "cmdCancel";
      this.helpProvider1.SetShowHelp(this.cmdCancel, ((bool)(resources.GetObject("cmdCancel.ShowHelp"))));
      this.cmdCancel.UseVisualStyleBackColor = true;
      this.cmdCancel.Click += new System.EventHandler(this.cmdCancel_Click);
      // 
      // waitAnimation1
      // 
      resources.ApplyResources(this.waitAnimation1, "waitAnimation1");
      this.waitAnimation1.Animate = false;
      this.waitAnimation1.AnimationImage = global::GarroRix.Properties.Resources.waitanim32;
      this.waitAnimation1.AnimationSize = new System.Drawing.Size(32, 32);
      this.waitAnimation1.BackColor = System.Drawing.Color.Transparent;
      this.waitAnimation1.Name = "waitAnimation1";
      this.helpProvider1.SetShowHelp(this.waitAnimation1, ((bool)(resources.GetObject("waitAnimation1.ShowHelp"))));
      // 
      // panelEthernet
      // 
      resources.ApplyResources(this.panelEthernet, "panelEthernet");
      this.panelEthernet.Controls.Add(this.tableLayoutPanelEthernet);
      this.panelEthernet.Name = "panelEthernet";
      this.helpProvider1.SetShowHelp(this.panelEthernet, ((bool)(resources.GetObject("panelEthernet.ShowHelp"))));
      // 
      // tableLayoutPanelEthernet
      // 
      resources.ApplyResources(this.tableLayoutPanelEthernet, "tableLayoutPanelEthernet");
      this.tableLayoutPanelEthernet.Controls.Add(this.rbKnowIP, 0, 0);
      this.tableLayoutPanelEthernet.Controls.Add(this.theList, 0, 3);
      this.tableLayoutPanelEthernet.Controls.Add(this.lblNotInList, 2, 4);
      this.tableLayoutPanelEthernet.Controls.Add(this.btnConfigure, 3, 4);
      this.tableLayoutPanelEthernet.Controls.Add(this.btnRefreshList, 0, 4);
      this.tableLayoutPanelEthernet.Controls.Add(this.comboIP, 1, 1);
      this.tableLayoutPanelEthernet.Controls.Add(this.rbDontKnowIP, 0, 2);
      this.tableLayoutPanelEthernet.Controls.Add(this.hlpIP, 2, 1);
      this.tableLayoutPanelEthernet.Name = "tableLayoutPanelEthernet";
      this.helpProvider1.SetShowHelp(this.tableLayoutPanelEthernet, ((bool)(resources.GetObject("tableLayoutPanelEthernet.ShowHelp"))));
      // 
      // rbKnowIP
      // 
      resources.ApplyResources(this.rbKnowIP, "rbKnowIP");
      this.rbKnowIP.Checked = true;
      this.tableLayoutPanelEthernet.SetColumnSpan(this.rbKnowIP, 4);
      this.rbKnowIP.Name = "rbKnowIP";
      this.helpProvider1.SetShowHelp(this.rbKnowIP, ((bool)(resources.GetObject("rbKnowIP.ShowHelp"))));
      this.rbKnowIP.TabStop = true;
      this.rbKnowIP.UseVisualStyleBackColor = true;
      this.rbKnowIP.CheckedChanged += new System.EventHandler(this.rbKnowIP_CheckedChanged);
      // 
      // theList
      // 
      this.theList.AllowColumnReorder = true;
      this.theList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3,
            this.columnHeader4,
            this.columnHeader5,
            this.columnHeader6});
      this.tableLayoutPanelEthernet.SetColumnSpan(this.theList, 4);
      resources.ApplyResources(this.theList, "theList");
      this.theList.FullRowSelect = true;
      this.helpProvider1.SetHelpString(this.theList, resources.GetString("theList.HelpString"));
      this.theList.HideSelection = false;
      this.theList.MultiSelect = false;
      this.theList.Name = "theList";
      this.helpProvider1.SetShowHelp(this.theList, ((bool)(resources.GetObject("theList.ShowHelp"))));
      this.theList.SmallImageList = this.imageList1;
      this.theList.Sorting = System.Windows.Forms.SortOrder.Ascending;
      this.theList.UseCompatibleStateImageBehavior = false;
      this.theList.View = System.Windows.Forms.View.Details;
      this.theList.SelectedIndexChanged += new System.EventHandler(this.theList_SelectedIndexChanged);
      this.theList.DoubleClick += new System.EventHandler(this.theList_DoubleClick);
      // 
      // columnHeader1
      // 
      resources.ApplyResources(this.columnHeader1, "columnHeader1");
      // 
      // columnHeader2
      // 
      resources.ApplyResources(this.columnHeader2, "columnHeader2");
      // 
      // columnHeader3
      // 
      resources.ApplyResources(this.columnHeader3, "columnHeader3");
      // 
      // columnHeader4
      // 
      resources.ApplyResources(this.columnHeader4, "columnHeader4");
      // 
      // columnHeader5
      // 
      resources.ApplyResources(this.columnHeader5, "columnHeader5");
      // 
      // columnHeader6
      // 
      resources.ApplyResources(this.columnHeader6, "columnHeader6");
      // 
      // imageList1
      // 
      this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
      this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
      this.imageList1.Images.SetKeyName(0, "img355M");
      this.imageList1.Images.SetKeyName(1, "img455M");
      this.imageList1.Images.SetKeyName(2, "imgACDC1000");
      this.imageList1.Images.SetKeyName(3, "imgACDC1000new");
      this.imageList1.Images.SetKeyName(4, "imgi400");
      this.imageList1.Images.SetKeyName(5, "imgSysInt");
      this.imageList1.Images.SetKeyName(6, "imgC300");
      this.imageList1.Images.SetKeyName(7, "imgRobot");
      this.imageList1.Images.SetKeyName(8, "imgS350");
      this.imageList1.Images.SetKeyName(9, "imgWIFI");
      // 
      // lblNotInList
      // 
      resources.ApplyResources(this.lblNotInList, "lblNotInList");
      this.lblNotInList.AutoEllipsis = true;
      this.lblNotInList.Name = "lblNotInList";
      this.helpProvider1.SetShowHelp(this.lblNotInList, ((bool)(resources.GetObject("lblNotInList.ShowHelp"))));
      this.lblNotInList.TabStop = true;
      this.lblNotInList.Tag = "Message_MachineNotInList";
      this.lblNotInList.Click += new System.EventHandler(this.hlpIP_Click);
      this.lblNotInList.MouseLeave += new System.EventHandler(this.hlpIP_MouseLeave);
      // 
      // btnConfigure
      // 
      resources.ApplyResources(this.btnConfigure, "btnConfigure");
      this.helpProvider1.SetHelpString(this.btnConfigure, resources.GetString("btnConfigure.HelpString"));
      this.btnConfigure.Name = "btnConfigure";
      this.helpProvider1.SetShowHelp(this.btnConfigure, ((bool)(resources.GetObject("btnConfigure.ShowHelp"))));
      this.btnConfigure.UseVisualStyleBackColor = true;
      this.btnConfigure.Click += new System.EventHandler(this.btnConfigure_Click);
      // 
      // btnRefreshList
      // 
      resources.ApplyResources(this.btnRefreshList, "btnRefreshList");
      this.tableLayoutPanelEthernet.SetColumnSpan(this.btnRefreshList, 2);
      this.helpProvider1.SetHelpString(this.btnRefreshList, resources.GetString("btnRefreshList.HelpString"));
      this.btnRefreshList.Name = "btnRefreshList";
      this.helpProvider1.SetShowHelp(this.btnRefreshList, ((bool)(resources.GetObject("btnRefreshList.ShowHelp"))));
      this.btnRefreshList.UseVisualStyleBackColor = true;
      this.btnRefreshList.Click += new System.EventHandler(this.btnRefreshList_Click);
      // 
      // comboIP
      // 
      resources.ApplyResources(this.comboIP, "comboIP");
      this.comboIP.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDown;
      this.comboIP.DropDownHeight = 140;
      this.comboIP.FormattingEnabled = true;
      this.helpProvider1.SetHelpString(this.comboIP, resources.GetString("comboIP.HelpString"));
      this.comboIP.Name = "comboIP";
      this.comboIP.Click += new System.EventHandler(this.comboIP_Click);
      this.helpProvider1.SetShowHelp(this.comboIP, ((bool)(resources.GetObject("comboIP.ShowHelp"))));
      // 
      // rbDontKnowIP
      // 
      resources.ApplyResources(this.rbDontKnowIP, "rbDontKnowIP");
      this.tableLayoutPanelEthernet.SetColumnSpan(this.rbDontKnowIP, 4);
      this.rbDontKnowIP.Name = "rbDontKnowIP";
      this.helpProvider1.SetShowHelp(this.rbDontKnowIP, ((bool)(resources.GetObject("rbDontKnowIP.ShowHelp"))));
      this.rbDontKnowIP.UseVisualStyleBackColor = true;
      this.rbDontKnowIP.CheckedChanged += new System.EventHandler(this.rbKnowIP_CheckedChanged);
      // 
      // hlpIP
      // 
      resources.ApplyResources(this.hlpIP, "hlpIP");
      this.hlpIP.Cursor = System.Windows.Forms.Cursors.Hand;
      this.hlpIP.Image = global::GarroRix.Properties.Resources.help_browser;
      this.hlpIP.Name = "hlpIP";
      this.helpProvider1.SetShowHelp(this.hlpIP, ((bool)(resources.GetObject("hlpIP.ShowHelp"))));
      this.hlpIP.TabStop = false;
      this.hlpIP.Tag = "Message_WhatIsIPAddress";
      this.hlpIP.Click += new System.EventHandler(this.hlpIP_Click);
      this.hlpIP.MouseLeave += new System.EventHandler(this.hlpIP_MouseLeave);
      // 
      // tabAdvanced
      // 
      this.tabAdvanced.Controls.Add(this.tableLayoutPaneltabAdvanced);
      resources.ApplyResources(this.tabAdvanced, "tabAdvanced");
      this.tabAdvanced.Name = "tabAdvanced";
      this.helpProvider1.SetShowHelp(this.tabAdvanced, ((bool)(resources.GetObject("tabAdvanced.ShowHelp"))));
      this.tabAdvanced.UseVisualStyleBackColor = true;
      // 
      // tableLayoutPaneltabAdvanced
      // 
      resources.ApplyResources(this.tableLayoutPaneltabAdvanced, "tableLayoutPaneltabAdvanced");
      this.tableLayoutPaneltabAdvanced.Controls.Add(this.chkUseMulticast, 0, 5);
      this.tableLayoutPaneltabAdvanced.Controls.Add(this.label2, 0, 0);
      this.tableLayoutPaneltabAdvanced.Controls.Add(this.udTimeout, 1, 0);
      this.tableLayoutPaneltabAdvanced.Controls.Add(this.label3, 0, 1);
      this.tableLayoutPaneltabAdvanced.Controls.Add(this.udRetries, 1, 1);
      this.tableLayoutPaneltabAdvanced.Controls.Add(this.chkSpecifyCom, 0, 2);
      this.tableLayoutPaneltabAdvanced.Controls.Add(this.txtComPort, 1, 2);
      this.tableLayoutPaneltabAdvanced.Controls.Add(this.label5, 0, 3);
      this.tableLayoutPaneltabAdvanced.Controls.Add(this.rbTCP, 1, 3);
      this.tableLayoutPaneltabAdvanced.Controls.Add(this.rbUDP, 2, 3);
      this.tableLayoutPaneltabAdvanced.Controls.Add(this.label6, 0, 4);
      this.tableLayoutPaneltabAdvanced.Controls.Add(this.udNumAddresses, 1, 4);
      this.tableLayoutPaneltabAdvanced.Name = "tableLayoutPaneltabAdvanced";
      this.helpProvider1.SetShowHelp(this.tableLayoutPaneltabAdvanced, ((bool)(resources.GetObject("tableLayoutPaneltabAdvanced.ShowHelp"))));
      // 
      // chkUseMulticast
      // 
      resources.ApplyResources(this.chkUseMulticast, "chkUseMulticast");
      this.chkUseMulticast.Name = "chkUseMulticast";
      this.helpProvider1.SetShowHelp(this.chkUseMulticast, ((bool)(resources.GetObject("chkUseMulticast.ShowHelp"))));
      this.chkUseMulticast.UseVisualStyleBackColor = true;
      // 
      // label2
      // 
      resources.ApplyResources(this.label2, "label2");
      this.label2.AutoEllipsis = true;
      this.label2.Name = "label2";
      this.helpProvider1.SetShowHelp(this.label2, ((bool)(resources.GetObject("label2.ShowHelp"))));
      // 
      // udTimeout
      // 
      resources.ApplyResources(this.udTimeout, "udTimeout");
      this.tableLayoutPaneltabAdvanced.SetColumnSpan(this.udTimeout, 2);
      this.udTimeout.Increment = new decimal(new int[] {
            100,
            0,
            0,
            0});
      this.udTimeout.Maximum = new decimal(new int[] {
            10000,
            0,
            0,
            0});
      this.udTimeout.Minimum = new decimal(new int[] {
            100,
            0,
            0,
            0});
      this.udTimeout.Name = "udTimeout";
      this.helpProvider1.SetShowHelp(this.udTimeout, ((bool)(resources.GetObject("udTimeout.ShowHelp"))));
      this.udTimeout.Value = new decimal(new int[] {
            1000,
            0,
            0,
            0});
      // 
      // label3
      // 
      resources.ApplyResources(this.label3, "label3");
      this.label3.AutoEllipsis = true;
      this.label3.Name = "label3";
      this.helpProvider1.SetShowHelp(this.label3, ((bool)(resources.GetObject("label3.ShowHelp"))));
      // 
      // udRetries
      // 
      resources.ApplyResources(this.udRetries, "udRetries");
      this.tableLayoutPaneltabAdvanced.SetColumnSpan(this.udRetries, 2);
      this.udRetries.Name = "udRetries";
      this.helpProvider1.SetShowHelp(this.udRetries, ((bool)(resources.GetObject("udRetries.ShowHelp"))));
      this.udRetries.Value = new decimal(new int[] {
            5,
            0,
            0,
            0});
      // 
      // chkSpecifyCom
      // 
      resources.ApplyResources(this.chkSpecifyCom, "chkSpecifyCom");
      this.chkSpecifyCom.Name = "chkSpecifyCom";
      this.helpProvider1.SetShowHelp(this.chkSpecifyCom, ((bool)(resources.GetObject("chkSpecifyCom.ShowHelp"))));
      this.chkSpecifyCom.UseVisualStyleBackColor = true;
      this.chkSpecifyCom.CheckedChanged += new System.EventHandler(this.chkSpecifyCom_CheckedChanged);
      // 
      // txtComPort
      // 
      resources.ApplyResources(this.txtComPort, "txtComPort");
      this.tableLayoutPaneltabAdvanced.SetColumnSpan(this.txtComPort, 2);
      this.txtComPort.Name = "txtComPort";
      this.helpProvider1.SetShowHelp(this.txtComPort, ((bool)(resources.GetObject("txtComPort.ShowHelp"))));
      // 
      // label5
      // 
      resources.ApplyResources(this.label5, "label5");
      this.label5.AutoEllipsis = true;
      this.label5.Name = "label5";
      this.helpProvider1.SetShowHelp(this.label5, ((bool)(resources.GetObject("label5.ShowHelp"))));
      // 
      // rbTCP
      // 
      resources.ApplyResources(this.rbTCP, "rbTCP");
      this.rbTCP.Checked = true;
      this.rbTCP.Name = "rbTCP";
      this.helpProvider1.SetShowHelp(this.rbTCP, ((bool)(resources.GetObject("rbTCP.ShowHelp"))));
      this.rbTCP.TabStop = true;
      this.rbTCP.UseVisualStyleBackColor = true;
      // 
      // rbUDP
      // 
      resources.ApplyResources(this.rbUDP, "rbUDP");
      this.rbUDP.Name = "rbUDP";
      this.helpProvider1.SetShowHelp(this.rbUDP, ((bool)(resources.GetObject("rbUDP.ShowHelp"))));
      this.rbUDP.UseVisualStyleBackColor = true;
      // 
      // label6
      // 
      resources.ApplyResources(this.label6, "label6");
      this.label6.AutoEllipsis = true;
      this.label6.Name = "label6";
      this.helpProvider1.SetShowHelp(this.label6, ((bool)(resources.GetObject("label6.ShowHelp"))));
      // 
      // udNumAddresses
      // 
      this.tableLayoutPaneltabAdvanced.SetColumnSpan(this.udNumAddresses, 2);
      resources.ApplyResources(this.udNumAddresses, "udNumAddresses");
      this.udNumAddresses.Maximum = new decimal(new int[] {
            32,
            0,
            0,
            0});
      this.udNumAddresses.Name = "udNumAddresses";
      this.helpProvider1.SetShowHelp(this.udNumAddresses, ((bool)(resources.GetObject("udNumAddresses.ShowHelp"))));
      this.udNumAddresses.Value = new decimal(new int[] {
            5,
            0,
            0,
            0});
      // 
      // pbPowerWave
      // 
      resources.ApplyResources(this.pbPowerWave, "pbPowerWave");
      this.pbPowerWave.Name = "pbPowerWave";
      this.helpProvider1.SetShowHelp(this.pbPowerWave, ((bool)(resources.GetObject("pbPowerWave.ShowHelp"))));
      this.pbPowerWave.TabStop = false;
      // 
      // pbZalberixElectric
      // 
      resources.ApplyResources(this.pbZalberixElectric, "pbZalberixElectric");
      this.pbZalberixElectric.Name = "pbZalberixElectric";
      this.helpProvider1.SetShowHelp(this.pbZalberixElectric, ((bool)(resources.GetObject("pbZalberixElectric.ShowHelp"))));
      this.pbZalberixElectric.TabStop = false;
      // 
      // panelBanner
      // 
      this.panelBanner.BackColor = System.Drawing.Color.Transparent;
      resources.ApplyResources(this.panelBanner, "panelBanner");
      this.panelBanner.Controls.Add(this.tableLayoutPanelBanner);
      this.panelBanner.ForeColor = System.Drawing.Color.Transparent;
      this.panelBanner.Name = "panelBanner";
      this.helpProvider1.SetShowHelp(this.panelBanner, ((bool)(resources.GetObject("panelBanner.ShowHelp"))));
      // 
      // tableLayoutPanelBanner
      // 
      resources.ApplyResources(this.tableLayoutPanelBanner, "tableLayoutPanelBanner");
      this.tableLayoutPanelBanner.Controls.Add(this.pbZalberixElectric, 0, 0);
      this.tableLayoutPanelBanner.Controls.Add(this.pbPowerWave, 2, 0);
      this.tableLayoutPanelBanner.Name = "tableLayoutPanelBanner";
      this.helpProvider1.SetShowHelp(this.tableLayoutPanelBanner, ((bool)(resources.GetObject("tableLayoutPanelBanner.ShowHelp"))));
      // 
      // tableLayoutPanelMain
      // 
      resources.ApplyResources(this.tableLayoutPanelMain, "tableLayoutPanelMain");
      this.tableLayoutPanelMain.Controls.Add(this.panelBanner, 0, 0);
      this.tableLayoutPanelMain.Controls.Add(this.tabControl1, 0, 1);
      this.tableLayoutPanelMain.Name = "tableLayoutPanelMain";
      this.helpProvider1.SetShowHelp(this.tableLayoutPanelMain, ((bool)(resources.GetObject("tableLayoutPanelMain.ShowHelp"))));
      // 
      // toolTip1
      // 
      this.toolTip1.AutomaticDelay = 100;
      this.toolTip1.AutoPopDelay = 30000;
      this.toolTip1.InitialDelay = 100;
      this.toolTip1.ReshowDelay = 20;
      this.toolTip1.ToolTipIcon = System.Windows.Forms.ToolTipIcon.Info;
      this.toolTip1.Popup += new System.Windows.Forms.PopupEventHandler(this.toolTip1_Popup);
      // 
      // timer1
      // 
      this.timer1.Interval = 3500;
      this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
      // 
      // ConnectForm
      // 
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
      resources.ApplyResources(this, "$this");
      this.Controls.Add(this.tableLayoutPanelMain);
      this.HelpButton = true;
      this.KeyPreview = true;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "ConnectForm";
      this.helpProvider1.SetShowHelp(this, ((bool)(resources.GetObject("$this.ShowHelp"))));
      this.ShowIcon = false;
      this.ShowInTaskbar = false;
      this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ConnectForm_FormClosing);
      this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.ConnectForm_KeyDown);
      this.tabControl1.ResumeLayout(false);
      this.tabConnect.ResumeLayout(false);
      this.tabConnect.PerformLayout();
      this.tableLayoutPanelSerialorEthernet.ResumeLayout(false);
      this.tableLayoutPanelSerialorEthernet.PerformLayout();
      this.tableLayoutPanelButtons.ResumeLayout(false);
      this.tableLayoutPanelButtons.PerformLayout();
      this.panelEthernet.ResumeLayout(false);
      this.panelEthernet.PerformLayout();
      this.tableLayoutPanelEthernet.ResumeLayout(false);
      this.tableLayoutPanelEthernet.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.hlpIP)).EndInit();
      this.tabAdvanced.ResumeLayout(false);
      this.tabAdvanced.PerformLayout();
      this.tableLayoutPaneltabAdvanced.ResumeLayout(false);
      this.tableLayoutPaneltabAdvanced.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.udTimeout)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.udRetries)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.udNumAddresses)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.pbPowerWave)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.pbZalberixElectric)).EndInit();
      this.panelBanner.ResumeLayout(false);
      this.panelBanner.PerformLayout();
      this.tableLayoutPanelBanner.ResumeLayout(false);
      this.tableLayoutPanelBanner.PerformLayout();
      this.tableLayoutPanelMain.ResumeLayout(false);
      this.ResumeLayout(false);
      this.PerformLayout();

    }


    #endregion

    #region Delegates
    public delegate void ConnectionStateHandler();
    #endregion

    public event ConnectionStateHandler OnBeginConnect;

    public event ConnectionStateHandler OnEndConnect;

    private TabControl tabControl1;
    private TabPage tabConnect;
    private TabPage tabAdvanced;
    private Button cmdConnect;
    private ImageList imageList1;
    private RadioButton rbTCP;
    private RadioButton rbUDP;
    private CheckBox chkSpecifyCom;
    private TextBox txtComPort;
    private Label label3;
    private NumericUpDown udRetries;
    private Label label2;
    private NumericUpDown udTimeout;
    private Label label6;
    private NumericUpDown udNumAddresses;
    private Label label5;
    private Button btnStop;
    private RadioButton rbEthernet;
    private RadioButton rbSerial;
    private Panel panelEthernet;
    private LinkLabel lblNotInList;
    private Button btnConfigure;
    private ComboBox comboIP;
    private RadioButton rbDontKnowIP;
    private RadioButton rbKnowIP;
    private ColumnHeader columnHeader1;
    private ColumnHeader columnHeader2;
    private ColumnHeader columnHeader3;
    private ColumnHeader columnHeader4;
    private Button btnRefreshList;
    private ListViewDblBuf theList;
    private HelpProvider helpProvider1;
    public Button cmdCancel;
    public PictureBox pbZalberixElectric;
    public PictureBox pbPowerWave;
    private WaitAnimation waitAnimation1;
    private PictureBox hlpIP;
    private ToolTip toolTip1;
    private TableLayoutPanel tableLayoutPaneltabAdvanced;
    private TableLayoutPanel tableLayoutPanelButtons;
    private TableLayoutPanel tableLayoutPanelSerialorEthernet;
    private TableLayoutPanel tableLayoutPanelEthernet;
    private Panel panelBanner;
    private TableLayoutPanel tableLayoutPanelBanner;
    private TableLayoutPanel tableLayoutPanelMain;
    private ComboBox cbSerialPort;
    private LinkLabel hlpConnecting;
    private RadioButton rbBluetooth;
    private ComboBox cbBluetooth;
    private CheckBox chkUseMulticast;
    private ColumnHeader columnHeader5;
    private ColumnHeader columnHeader6;
    private Timer timer1;
  }
}
