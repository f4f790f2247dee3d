/*
 * Main window that configures a DT32 device over a serial port. Port name, speed index and address
 * are read from an INI file at startup. They are saved back on Connect and after a settings write.
 * Connect passes them to a clOpros poller together with a fresh clDT32. The search and write
 * buttons only set request fields on those objects. The poller's Complete, CompleteSearch and
 * ErrorConnect handlers run off the UI thread and hand all display work to Post, which stops
 * queueing once the window handle is gone.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;

namespace DT32_Configurator
{
    public class frmMain : Form
    {
        // Скорость порта по индексу clSetting.BaudRate, он же код скорости устройства
        public static readonly int[] BaudRates = { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };

        /// <summary>
        /// Port settings as stored in the INI, plus the Connect flag; BaudRate here is an index
        /// into BaudRates, not a speed, so 3 means 9600.
        /// </summary>
        internal clSetting setting = new clSetting();
        /// <summary>
        /// Poller created once per window; Connect gives it a new clDT32 each time, and its events
        /// arrive on the poll thread.
        /// </summary>
        internal clOpros opros;
        private clINI ini;
        private clLog log;
        /// <summary>
        /// Compared with dt32.op in opros_Complete to spot the step from ReadSetting3 to
        /// ReadTemperature1, which marks a finished settings read.
        /// </summary>
        private OperationDT32 lastOp;   // Операция, ожидавшая при прошлом опросе
        private bool closing;           // Окно закрывается: в него больше не пишем
        /// <summary>
        /// Makes Post's check of closing and its BeginInvoke one step against
        /// frmMain_HandleDestroyed; BeginInvoke on a window whose handle is gone throws.
        /// </summary>
        private object lockClosing = new object();

        /// <summary>
        /// Internal, so the tests can set and read these controls directly.
        /// </summary>
        internal ComboBox cbPort = new ComboBox();
        internal ComboBox cbSpeed = new ComboBox();
        internal NumericUpDown nudAddr = new NumericUpDown();
        internal Label lbErrors = new Label();
        internal Label lbInfo = new Label();
        internal Label lbStatus = new Label();
        internal DataGridView grid = new DataGridView();
        private FlowLayoutPanel panel = new FlowLayoutPanel();

        public frmMain()
        {
            // The INI and the log live next to the executable; the tests read the log from the
            // same place.
            String dir = AppDomain.CurrentDomain.BaseDirectory;
            ini = new clINI(Path.Combine(dir, "DT32_Configurator.ini"));
            log = new clLog(Path.Combine(dir, "DT32_Configurator.log"));
            // Handlers are attached before any Start, so no poll event can be missed.
            opros = new clOpros(new SerialPort(), log);
            opros.Complete += opros_Complete;
            opros.CompleteSearch += opros_CompleteSearch;
            opros.ErrorConnect += opros_ErrorConnect;

            // Пустое значение оставляет значение clSetting по умолчанию
            setting.ComPortName = ReadSetting("Name", setting.ComPortName);
            // int.Parse throws FormatException on a non-numeric INI value; a missing key falls
            // back to the default's own text, which parses back to the same number.
            setting.BaudRate = int.Parse(ReadSetting("BaudRate", setting.BaudRate.ToString()));
            setting.mbAddr = int.Parse(ReadSetting("Address", setting.mbAddr.ToString()));

            Text = "DT32 Configurator";
            Width = 700;
            Height = 760;
            // The list is a snapshot taken at construction; the box stays editable, so a port not
            // in the list, such as a pseudo-terminal path, can be typed in.
            cbPort.Items.AddRange(SerialPort.GetPortNames());
            cbPort.Text = setting.ComPortName;
            cbSpeed.DropDownStyle = ComboBoxStyle.DropDownList;
            foreach (int br in BaudRates)
                cbSpeed.Items.Add(br.ToString());
            // An index outside 0..7 from the INI throws ArgumentOutOfRangeException here.
            cbSpeed.SelectedIndex = setting.BaudRate;
            cbSpeed.Width = 80;
            nudAddr.Minimum = 1;
            nudAddr.Maximum = 255;
            // Minimum and Maximum are set first because Value outside them throws; with the
            // default Maximum of 100, a stored address of 200 would fail.
            nudAddr.Value = setting.mbAddr;
            nudAddr.Width = 60;

            panel.Dock = DockStyle.Top;
            panel.AutoSize = true;
            panel.Controls.Add(new Label { Text = "Port", AutoSize = true });
            panel.Controls.Add(cbPort);
            panel.Controls.Add(new Label { Text = "Speed", AutoSize = true });
            panel.Controls.Add(cbSpeed);
            panel.Controls.Add(new Label { Text = "Address", AutoSize = true });
            panel.Controls.Add(nudAddr);
            AddButton("Connect", btConnect_Click);
            AddButton("Disconnect", btDisconnect_Click);
            AddButton("Find address", btSearchAddr_Click);
            AddButton("Find sensors", btSearchSensors_Click);
            AddButton("Write settings", btWrite_Click);
            // These three labels are docked one above another between the button panel and the
            // grid.
            foreach (Label lb in new Label[] { lbStatus, lbInfo, lbErrors })
            {
                lb.Dock = DockStyle.Top;
                lb.Height = 22;
            }

            grid.Dock = DockStyle.Fill;
            grid.AllowUserToAddRows = false;
            grid.RowHeadersVisible = false;
            grid.Columns.Add("Position", "Position");
            grid.Columns.Add("Temperature", "Temperature, °C");
            grid.Columns.Add("LogicNumber", "Logic number");
            grid.Columns[0].ReadOnly = true;
            grid.Columns[1].ReadOnly = true;
            // Typing short makes edited cells hold Int16 values, which btWrite_Click converts and
            // the tests compare as (short).
            grid.Columns[2].ValueType = typeof(short);
            // Forty rows, matching the Temperature and LogicNumber indexes 0..39 used in ShowDT32
            // and btWrite_Click; column 0 shows 1..40.
            grid.Rows.Add(40);
            for (int i = 0; i < 40; i++)
                grid.Rows[i].Cells[0].Value = i + 1;

            // Docking is laid out from the end of the collection: panel sits on top, then
            // lbErrors, lbInfo, lbStatus, and grid fills the rest.
            Controls.AddRange(new Control[] { grid, lbStatus, lbInfo, lbErrors, panel });
            // Also fires when the form is disposed without being closed, as the tests do with
            // using.
            HandleDestroyed += frmMain_HandleDestroyed;
        }

        /// <summary>
        /// An empty string from the INI is taken as a missing key.
        /// </summary>
        private String ReadSetting(String key, String def)
        {
            String value = ini.GetPrivateString("Port", key);
            return value == "" ? def : value;
        }

        /// <summary>
        /// Stores the speed as its index, matching what ReadSetting and cbSpeed.SelectedIndex
        /// expect.
        /// </summary>
        private void SaveSetting()
        {
            ini.WritePrivateString("Port", "Name", setting.ComPortName);
            ini.WritePrivateString("Port", "BaudRate", setting.BaudRate.ToString());
            ini.WritePrivateString("Port", "Address", setting.mbAddr.ToString());
        }

        /// <summary>
        /// The call order in the constructor sets the left-to-right button order; the tests find
        /// buttons by their text.
        /// </summary>
        private void AddButton(String text, EventHandler click)
        {
            Button bt = new Button { Text = text, AutoSize = true };
            bt.Click += click;
            panel.Controls.Add(bt);
        }

        // События опроса приходят из потока опроса: окно обновляется в своём потоке
        private void Post(MethodInvoker action)
        {
            // BeginInvoke only queues the delegate, so the poll thread never waits on the UI
            // thread.
            lock (lockClosing)
            {
                if (closing == false)
                    BeginInvoke(action);
            }
        }

        /// <summary>
        /// The log is written at once on the calling thread; the label changes later through the
        /// message loop, even when called from the UI thread.
        /// </summary>
        private void Report(String text)
        {
            log.write_log_file(text);
            Post(delegate { lbStatus.Text = text; });
        }

        // -------------------------------------------------------------------------------------------
        private void btConnect_Click(object sender, EventArgs e)
        {
            // A second Connect while connected is ignored, so the running poller keeps its clDT32.
            if (setting.Connect == true)
                return;
            // Settings are saved before the port is opened, so a port that fails to open is still
            // remembered for the next run.
            setting.ComPortName = cbPort.Text;
            setting.BaudRate = cbSpeed.SelectedIndex;
            setting.mbAddr = (int)nudAddr.Value;
            SaveSetting();

            opros.transport.PortName = setting.ComPortName;
            opros.transport.BaudRate = BaudRates[setting.BaudRate];
            // A new clDT32 drops the readings and pending requests of any earlier connection.
            opros.dt32 = new clDT32();
            opros.dt32.Address = (byte)setting.mbAddr;
            opros.Start();
            // If the port cannot be opened, _process stays false, nothing is reported here, and
            // the message comes from opros_ErrorConnect instead.
            setting.Connect = opros._process;
            if (setting.Connect == true)
                Report("Connected to " + setting.ComPortName + " at " + BaudRates[setting.BaudRate] + ", address " + setting.mbAddr);
        }

        private void btDisconnect_Click(object sender, EventArgs e)
        {
            if (setting.Connect == false)
                return;
            opros.Stop();
            setting.Connect = opros._process;
            Report("Disconnected from " + setting.ComPortName);
        }

        private void btSearchAddr_Click(object sender, EventArgs e)
        {
            opros.SearchCurrentAddr = 1;
            opros.SearchAddrOk = false;
            // Set last, so the start address and the result flag are already reset when the search
            // is requested.
            opros.SearchAddr = true;
        }

        private void btSearchSensors_Click(object sender, EventArgs e)
        {
            opros.dt32.SearchSensors = true;
            // Written directly because button handlers already run on the UI thread.
            lbStatus.Text = "Searching for sensors...";
        }

        private void btWrite_Click(object sender, EventArgs e)
        {
            clDT32 dt32 = opros.dt32;
            // An empty cell is null, and Convert.ToInt16(null) gives 0.
            for (int i = 0; i < 40; i++)
                dt32.setting.LogicNumber[i] = Convert.ToInt16(grid.Rows[i].Cells[2].Value);
            dt32.setting.mbAddr = (int)nudAddr.Value;
            dt32.setting.BaudRate = cbSpeed.SelectedIndex;
            // Raised only after LogicNumber, mbAddr and BaudRate are filled in.
            dt32.WriteSetting = true;
            lbStatus.Text = "Writing settings...";
        }

        private void frmMain_HandleDestroyed(object sender, EventArgs e)
        {
            // Set before Stop, so events raised while the poller shuts down are dropped instead of
            // invoked on a destroyed handle.
            lock (lockClosing)
                closing = true;
            opros.Stop();
        }

        // -------------------------------------------------------------------------------------------
        private void opros_ErrorConnect(object sender, EventArgs e)
        {
            // Also raised when the port fails during polling; clearing Connect lets the next
            // Connect click start again.
            setting.Connect = false;
            Report("Cannot open port " + opros.transport.PortName);
        }

        private void opros_CompleteSearch(object sender, EventArgs e)
        {
            // Read once, so the message and the address set below agree even if the search moves
            // on.
            byte addr = opros.SearchCurrentAddr;
            // SearchAddr still true means the search is running; false with SearchAddrOk means a
            // device answered; false without it means all 255 addresses failed.
            if (opros.SearchAddr == true)
                Post(delegate { lbStatus.Text = "Searching: address " + addr; });
            else if (opros.SearchAddrOk == true)
            {
                opros.dt32.Address = addr;
                // Restarting at ReadSetting1 reloads the settings from the found address, which
                // also refreshes the logic numbers in the grid.
                opros.dt32.op = OperationDT32.ReadSetting1;
                Post(delegate { nudAddr.Value = addr; });
                Report("Device found at address " + addr);
            }
            else
                Report("No device found at addresses 1-255");
        }

        private void opros_Complete(object sender, EventArgs e)
        {
            clDT32 dt32 = opros.dt32;
            // Flags are cleared here, so each finished search or write is reported once.
            if (dt32.SearchSensorsEnd == true)
            {
                dt32.SearchSensorsEnd = false;
                Report("Sensor search done");
            }
            if (dt32.WriteSettingEnd == true)
            {
                // Дальше говорим с устройством по новому адресу и на новой скорости
                dt32.WriteSettingEnd = false;
                // From here the poller uses the new address and speed; with speed index 4,
                // SetBaudRate switches the port to 19200.
                dt32.Address = (byte)dt32.setting.mbAddr;
                opros.SetBaudRate(BaudRates[dt32.setting.BaudRate]);
                // Copied into the form's settings and saved, so the next Connect and the next run
                // use the new values.
                setting.mbAddr = dt32.setting.mbAddr;
                setting.BaudRate = dt32.setting.BaudRate;
                SaveSetting();
                Report("Settings written: address " + setting.mbAddr + ", speed " + BaudRates[setting.BaudRate]);
            }
            // Настройки прочитаны, когда после ReadSetting3 опрос перешёл к температурам
            bool settingsRead = lastOp == OperationDT32.ReadSetting3 && dt32.op == OperationDT32.ReadTemperature1;
            lastOp = dt32.op;
            int errors = opros.ErrorCount;
            // errors and settingsRead are captured now, while ShowDT32 reads the clDT32 fields
            // later on the UI thread.
            Post(delegate { ShowDT32(dt32, errors, settingsRead); });
        }

        private void ShowDT32(clDT32 dt32, int errors, bool settingsRead)
        {
            // Any nonzero count adds the no-answer note, so "Errors: 0" appears only without
            // errors.
            lbErrors.Text = "Errors: " + errors + (errors > 0 ? " - the device does not answer" : "");
            // Until Status is 1, only the error line changes and the grid keeps its last values.
            if (dt32.Status != 1)
                return;
            lbInfo.Text = "Hardware " + dt32.setting.VerHard + ", firmware " + dt32.setting.VerFW
                + ", address " + dt32.setting.mbAddr + ", speed code " + dt32.setting.BaudRate
                + ", sensors " + dt32.setting.CountSensor;
            for (int i = 0; i < 40; i++)
            {
                // F1 keeps one decimal, so -5.2f shows as "-5.2" with a dot decimal separator.
                grid.Rows[i].Cells[1].Value = dt32.Temperature[i].ToString("F1");
                // Logic numbers are filled only after a fresh settings read, so the user's edits
                // in that column survive ordinary polls.
                if (settingsRead == true)
                    grid.Rows[i].Cells[2].Value = dt32.setting.LogicNumber[i];
            }
        }
    }
}
