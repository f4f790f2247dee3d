/*
 * Runs a polling loop that talks to one device over Modbus RTU on its own thread. Start opens the
 * port and runs MeasurementLoop. On each pass the loop reopens the port if needed, turns the
 * request flags in dt32 or an address search into the next operation, performs one transaction
 * under lockThis, and then raises Complete or CompleteSearch. Callers steer the loop through the
 * public fields of this object and of dt32, and lockPort keeps Stop and the loop's reopening of
 * the port from interleaving. An exception that escapes the loop stops polling and raises
 * ErrorConnect.
 */
using System;
using System.IO.Ports;
using System.Threading;


namespace DT32_Configurator
{
    public class clOpros
    {
        /// <summary>
        /// Taken by MeasurementLoop while it reads the request flags and runs one transaction; no
        /// other method here takes it.
        /// </summary>
        private object lockThis = new object();
        private object lockPort = new object();    // Held by Stop and CheckPort: no reopening after Stop
        public clDT32 dt32;

        /// <summary>
        /// True while polling should continue. MeasurementLoop checks it before each pass, and
        /// CheckPort reopens the port only while it is set.
        /// </summary>
        public bool _process;
        public bool ready;
        /// <summary>
        /// True when the last transaction failed. It is read after lockThis is released, to choose
        /// the address-search step or the ErrorCount update.
        /// </summary>
        private bool error;

        // Поиск  номера  устройства
        public bool SearchAddr;
        /// <summary>
        /// While SearchAddr is set, each pass probes SearchCurrentAddr instead of dt32.Address. A
        /// success clears SearchAddr, sets SearchAddrOk and leaves the found address in
        /// SearchCurrentAddr.
        /// </summary>
        public bool SearchAddrOk;
        public byte SearchCurrentAddr;

        /// <summary>
        /// Number of consecutive failed passes outside a search; any successful pass resets it to
        /// 0.
        /// </summary>
        public int ErrorCount;

        /// <summary>
        /// Snapshot of transport.IsOpen, taken after each pass but only while a Complete handler is
        /// attached.
        /// </summary>
        public bool PortOpen;                           // Если не 0 - открыт
        public ModbusRTU modbusMaster;
        public SerialPort transport;

        public event EventHandler Complete;         // Выполнен опрос
        public event EventHandler CompleteSearch;   // Выполнен поиск адреса устройства

        public event EventHandler ErrorConnect;

        private clLog log;

        // ----------------------------------------------------------------------------------------------------------------------
        public clOpros(SerialPort port, clLog ilog)
        {
            // The port is shared with the ModbusRTU master, so both see the same open state and
            // baud rate. The address search starts from 1.
            SearchAddrOk = false;
            SearchAddr = false;
            SearchCurrentAddr = 1;
            log = ilog;
            transport = port;
            modbusMaster = new ModbusRTU(transport);
            dt32 = new clDT32();
        }
        // -------------------------------------------------------------------------------------------
        public bool SetBaudRate(int br)
        {
            // Unlike ModbusRTU.SetBaudRate, this also opens a closed port when the rate is
            // unchanged.
            if (br == 0)
                return false;

            if (transport.BaudRate != br)
            {
                transport.Close();
                transport.BaudRate = br;
                transport.Open();
            }
            if(transport.IsOpen==false)
            transport.Open();
            return true;
        }
        // -------------------------------------------------------------------------------
        public bool CheckPort()
        {
            // Reopens the port at the start of a pass if it was closed while polling should
            // continue. Open can throw, and the exception then ends the loop through the catch in
            // Start. The method always returns true.
            lock (lockPort)
            {
                if (_process == true && transport.IsOpen == false)
                    transport.Open();
            }
            return true;
        }
        // Главный цикл измерения
        private void MeasurementLoop()
        {
            // Holds this pass's value of SearchAddr beyond the lock, so the event step below
            // matches the transaction that actually ran.
            bool search = false;
            ErrorCount = 0;
            while (_process == true)
            {
                CheckPort();
                // Блокируем передачу параметров
                lock (lockThis)
                {
                    ready = true;
                    if (ready == true)
                    {
                        int i = 0;
                        bool ret = false;
                        // The device address for this pass; an address search below replaces it
                        // with the candidate address.
                        byte tm_addr = dt32.Address;
                        byte StartRegister = 0;

                        // Each request flag is cleared as it becomes an op, so it runs once.
                        // WriteSetting is checked after SearchSensors, so when both are set in one
                        // pass the write op is chosen.
                        if (dt32.SearchSensors == true)
                        {
                            dt32.SearchSensors = false;
                            dt32.op = OperationDT32.SearshSensors;
                        }
                        // Если нужно сохранить настройки
                        if (dt32.WriteSetting == true)
                        {
                            dt32.WriteSetting = false;
                            dt32.op = OperationDT32.WriteSetting1;
                        }
                        // Если нужно Найти адрес устройства
                        // Read once: a search set during a request starts with the next one.
                        search = SearchAddr;
                        // During a search, every pass forces ReadTemperature1, whose 20-register
                        // read serves as the probe. After the search ends, op continues from
                        // ReadTemperature2.
                        if (search == true)
                        {
                            tm_addr = SearchCurrentAddr;
                            dt32.op = OperationDT32.ReadTemperature1;
                        }

                        // A byte count, passed to the Modbus methods as the ushort register
                        // quantity.
                        byte Count;

                        // Each case does one Modbus transaction and picks the next op.
                        // Temperatures alternate 1 and 2; settings run 1, 2, 3, each repeated until
                        // it reads, and then go to temperatures; writing runs 1, 2, 3 and then goes
                        // to temperatures.
                        switch (dt32.op)
                        {
                            case OperationDT32.ReadTemperature1:
                                // Registers 11-30 fill Temperature[0..19] in tenths: raw 235
                                // becomes 23.5 and raw -100 becomes -10.0.
                                StartRegister = 11;
                                Count = 20;
                                short[] Data1 = new short[Count];
                                // A failed read keeps the last readings.
                                ret = modbusMaster.ReadHoldingRegisters(tm_addr, StartRegister, Count, ref Data1);
                                if (ret == true)
                                {
                                    for (i = 0; i < Count; i++)
                                    {
                                        dt32.Temperature[i] = Data1[i];
                                        dt32.Temperature[i] /= 10.0f;
                                    }
                                }
                                // Op advances whether or not the read worked, so the two
                                // temperature halves keep alternating.
                                dt32.op = OperationDT32.ReadTemperature2;
                                break;

                            case OperationDT32.ReadTemperature2:
                                // Registers 31-50 fill Temperature[20..39], with the same scaling.
                                StartRegister = 31;
                                Count = 20;
                                short[] Data2 = new short[Count];
                                ret = modbusMaster.ReadHoldingRegisters(tm_addr, StartRegister, Count, ref Data2);
                                if (ret == true)
                                {
                                    for (i = 0; i < Count; i++)
                                    {
                                        dt32.Temperature[i + 20] = Data2[i];
                                        dt32.Temperature[i + 20] /= 10.0f;
                                    }
                                }
                                dt32.op = OperationDT32.ReadTemperature1;
                                break;

                            case OperationDT32.ReadSetting1:
                                StartRegister = 1;
                                Count = 5;
                                short[] DR1 = new short[Count];
                                ret = modbusMaster.ReadHoldingRegisters(tm_addr, StartRegister, Count, ref DR1);
                                if (ret == true)
                                {
                                    // Register 1 packs two values, split by bytes: 0x0203 gives
                                    // VerHard 2 and VerFW 3. Registers 2, 3 and 5 give mbAddr,
                                    // BaudRate and CountSensor, and register 4's value is not
                                    // stored.
                                    dt32.setting.VerHard = DR1[0] >> 8;
                                    dt32.setting.VerFW = DR1[0] & 0xff;
                                    dt32.setting.mbAddr = DR1[1];
                                    dt32.setting.BaudRate = DR1[2];
                                    dt32.setting.CountSensor = DR1[4];
                                    // Only a successful read advances, so a failing settings step
                                    // is retried on every following pass.
                                    dt32.op = OperationDT32.ReadSetting2;
                                }
                                break;

                            case OperationDT32.ReadSetting2:
                                StartRegister = 51;
                                Count = 20;
                                short[] DR2 = new short[Count];
                                ret = modbusMaster.ReadHoldingRegisters(tm_addr, StartRegister, Count, ref DR2);

                                if (ret == true)
                                {
                                    for (i = 0; i < Count; i++)
                                    {
                                        dt32.setting.LogicNumber[i] = DR2[i];
                                    }
                                    dt32.op = OperationDT32.ReadSetting3;
                                }
                                break;

                            case OperationDT32.ReadSetting3:
                                StartRegister = 71;
                                Count = 20;
                                short[] DR3 = new short[Count];
                                ret = modbusMaster.ReadHoldingRegisters(tm_addr, StartRegister, Count, ref DR3);

                                if (ret == true)
                                {
                                    for (i = 0; i < Count; i++)
                                    {
                                        dt32.setting.LogicNumber[i + 20] = DR3[i];
                                    }
                                    // Status becomes 1 once all three settings reads have
                                    // succeeded; nothing in this class sets it back.
                                    dt32.Status = 1;
                                    dt32.op = OperationDT32.ReadTemperature1;
                                }
                                break;

                            case OperationDT32.SearshSensors:
                                StartRegister = 4;
                                Count = 1;
                                // Writes 1 to register 4, then waits 2 s while still holding
                                // lockThis, so no other transaction runs in the meantime.
                                // SearchSensorsEnd is set and the settings are read again whether
                                // or not the write succeeded.
                                ret = modbusMaster.PresetSingleRegister(tm_addr, StartRegister, 1);
                                Thread.Sleep(2000);
                                dt32.op = OperationDT32.ReadSetting1;
                                dt32.SearchSensorsEnd = true;
                                break;

                            case OperationDT32.WriteSetting1:
                                StartRegister = 51;
                                Count = 20;
                                short[] data31 = new short[Count];
                                for (i = 0; i < Count; i++)
                                {
                                    data31[i] = dt32.setting.LogicNumber[i];
                                }
                                // Write steps advance even on failure; only error and ErrorCount
                                // record it.
                                ret = modbusMaster.PresetMultipleRegisters(tm_addr, StartRegister, Count, data31);
                                dt32.op = OperationDT32.WriteSetting2;
                                break;

                            case OperationDT32.WriteSetting2:
                                StartRegister = 71;
                                Count = 20;
                                short[] data32 = new short[Count];
                                for (i = 0; i < Count; i++)
                                {
                                    data32[i] = dt32.setting.LogicNumber[i + 20];
                                }
                                ret = modbusMaster.PresetMultipleRegisters(tm_addr, StartRegister, Count, data32);
                                dt32.op = OperationDT32.WriteSetting3;
                                break;

                            case OperationDT32.WriteSetting3:
                                // The address and rate go to registers 2-3 as the last write step.
                                // A value outside the short range makes Convert.ToInt16 throw,
                                // which ends polling through the catch in Start.
                                StartRegister = 2;
                                Count = 2;
                                short[] data33 = new short[Count];
                                data33[0] = Convert.ToInt16(dt32.setting.mbAddr);
                                data33[1] = Convert.ToInt16(dt32.setting.BaudRate);
                                ret = modbusMaster.PresetMultipleRegisters(tm_addr, StartRegister, Count, data33);
                                dt32.op = OperationDT32.ReadTemperature1;
                                dt32.WriteSettingEnd = true;
                                Thread.Sleep(2000);
                                break;
                        }
                        // Every case sets ret from its own Modbus call, so error reflects this
                        // pass's transaction.
                        error = !ret;
                    }
                }

                // The search and ErrorCount bookkeeping, and both events, run only when a Complete
                // handler is attached.
                if (Complete != null)
                {
                    PortOpen = transport.IsOpen;
                    if (search == true)
                    {
                        if (error == true)
                        {
                            // A failed probe moves on to the next address, and after 255 the
                            // search ends without setting SearchAddrOk. For example, a device at
                            // address 7 is found after six failed passes of about 600 ms each (300
                            // ms sleep plus the 300 ms read window), leaving SearchCurrentAddr at
                            // 7.
                            if (SearchCurrentAddr < 255)
                                SearchCurrentAddr++;
                            else
                                SearchAddr = false;

                        }
                        else
                        {
                            SearchAddr = false;
                            SearchAddrOk = true;
                        }
                        CompleteSearch(this, EventArgs.Empty);
                    }
                    else
                    {
                        if (error == true)
                            ErrorCount++;
                        else
                            ErrorCount = 0;
                        Complete(this, EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Opens the port and starts the poll thread. If the port cannot be opened, _process is
        /// cleared, ErrorConnect is raised and no thread starts; a port that fails while polling
        /// stops the poll the same way.
        /// </summary>
        public void Start()
        {
            try
            {
                // Set before Open and before the thread starts, so the loop's first check passes.
                _process = true;
                transport.Open(); // открываем порт
                // A new Thread is a foreground thread by default, so this loop keeps the process
                // alive until _process is cleared or an exception ends it.
                Thread ReadT = new Thread(delegate ()
                {
                    try
                    {
                        MeasurementLoop();
                    }
                    catch (Exception)
                    {
                        // The port failed while polling, for example the adapter was pulled out.
                        // Unless Stop caused it, polling ends as when the port does not open.
                        if (_process == true)
                        {
                            Stop();
                            if (ErrorConnect != null)
                                ErrorConnect(this, EventArgs.Empty);
                        }
                    }
                });
                ReadT.Start();
            }
            catch (Exception)
            {
                _process = false;
                if (ErrorConnect != null)
                    ErrorConnect(this, EventArgs.Empty);
            }
        }

        public void Stop()
        {
            lock (lockPort)
            {
                // Cleared before the port is closed, so the loop ends after its current pass. The
                // thread's catch then sees false and raises no ErrorConnect for a read interrupted
                // by the close.
                _process = false;
                transport.Close(); // прерываем порт
            }
        }
    }
}
