/*
 * Builds Modbus RTU request frames, sends them over a caller-supplied SerialPort and checks the
 * CRC of each reply. Each public read or write method follows the same path: check that the port
 * is open, discard stale buffered bytes, place the data bytes, let BuildMessage add the address,
 * function code, register fields and CRC, write the frame, sleep, read a reply of one fixed
 * expected length, and verify it with CheckResponse. Alongside the bool result, a text outcome is
 * left in modbusStatus. The class holds no lock, so one transaction has to finish before the next
 * one starts on the same port.
 */
using System;
using System.Threading;
using System.IO.Ports;

namespace DT32_Configurator
{
    public class ModbusRTU
    {
        /// <summary>
        /// Text describing the outcome of a call. The timed-out waits in the multi-register and
        /// read methods return false without assigning it, so it may still hold an earlier call's
        /// text; read it together with the return value.
        /// </summary>
        public String modbusStatus;
        SerialPort serial_port;

        /// <summary>
        /// Milliseconds slept after every write before the reply is read. The polling methods then
        /// wait a further window, so a 20-register read through ReadHoldingRegisters takes about
        /// 300 + 300 = 600 ms in all.
        /// </summary>
        private int delay = 300;                        //Задержка на получение ответа

        /// <summary>
        /// Modbus function codes for reading coils (0x01) and discrete inputs (0x02), used by
        /// ReadCoilRegister and ReadInputRegister; the other functions pass their codes as
        /// literals.
        /// </summary>
        public static byte READ_COIL_STATUS = 0x01;
        public static byte READ_INPUT_STATUS = 0x02;

        /// <summary>
        /// Stores the port without opening or configuring it. The caller owns the port and must
        /// open it, because every transaction method checks IsOpen first and fails with "Serial
        /// port not open" otherwise.
        /// </summary>
        public ModbusRTU(SerialPort serial_port)
        {
            this.serial_port = serial_port;
        }
        // -------------------------------------------------------------------------------
        public bool SetBaudRate(int br)
        {
            // A rate of 0 is rejected with false. A different rate closes the port, applies the
            // rate and reopens it. When the rate already matches, nothing is touched, so a closed
            // port stays closed.
            if (br == 0)
                return false;
            if (serial_port.BaudRate != br)
            {
                serial_port.Close();
                serial_port.BaudRate = br;
                serial_port.Open();
            }
            return true;
        }
        //Функция по расчету контрольной суммы
        private void GetCRC(byte[] message, ref byte[] CRC)
        {
            // Standard Modbus CRC-16: start from 0xFFFF and XOR each byte into the low end. Then
            // shift right eight times, XORing in 0xA001 whenever the bit shifted out was 1. Only
            // message.Length - 2 bytes are covered, since the last two bytes of every frame are
            // the CRC slot itself; this lets the same routine serve outgoing requests and received
            // replies.
            ushort CRCFull = 0xFFFF;
            char CRCLSB;


            for (int i = 0; i < (message.Length) - 2; i++)
            {
                CRCFull = (ushort)(CRCFull ^ message[i]);

                for (int j = 0; j < 8; j++)
                {
                    CRCLSB = (char)(CRCFull & 0x0001);
                    CRCFull = (ushort)((CRCFull >> 1) & 0x7FFF);

                    if (CRCLSB == 1)
                        CRCFull = (ushort)(CRCFull ^ 0xA001);
                }
            }
            // The CRC is sent low byte first, as Modbus RTU requires. A result of 0x1234 gives
            // CRC[0] = 0x34 and CRC[1] = 0x12, and callers copy CRC[0] into the second-to-last
            // frame byte.
            CRC[1] = (byte)((CRCFull >> 8) & 0xFF);
            CRC[0] = (byte)(CRCFull & 0xFF);
        }
        //Функция построения запроса
        public void BuildMessage(byte address, byte type, ushort register, ref byte[] message)
        {
            // Fills bytes 0-3 with the address, the function code and the register number (high
            // byte, then low byte). Bytes 4 and 5 are left as the caller set them, so the value
            // must be placed before this call, because the CRC is computed here over everything
            // but the last two bytes. Register 0x0102 gives message[2] = 0x01 and message[3] =
            // 0x02.
            byte[] CRC = new byte[2];
            message[0] = address;
            message[1] = type;
            message[2] = (byte)(register >> 8);
            message[3] = (byte)register;

            //Функция для расчета контрольной суммы отправляемых данных
            GetCRC(message, ref CRC);
            message[message.Length - 2] = CRC[0];
            message[message.Length - 1] = CRC[1];
        }
        /// <summary>
        /// Same layout, with a start register and a quantity in bytes 2-5, each high byte first.
        /// For function 0x10, the byte count and data from byte 6 on must already be in place,
        /// since the CRC covers them. The array length decides where the CRC goes, so message must
        /// be sized exactly for the request.
        /// </summary>
        private void BuildMessage(byte address, byte type, ushort start, ushort registers, ref byte[] message)
        {
            byte[] CRC = new byte[2];
            message[0] = address;
            message[1] = type;
            message[2] = (byte)(start >> 8);
            message[3] = (byte)start;
            message[4] = (byte)(registers >> 8);
            message[5] = (byte)registers;

            GetCRC(message, ref CRC);
            message[message.Length - 2] = CRC[0];
            message[message.Length - 1] = CRC[1];
        }
        /// <summary>
        /// Recomputes the CRC over all but the last two reply bytes and compares it with those two
        /// bytes, in low-then-high order; true only when both match.
        /// </summary>
        private bool CheckResponse(byte[] response)
        {
            //Функция по проверке контллной суммы полученных данных
            byte[] crc = new byte[2];
            GetCRC(response, ref crc);
            //crc[0] - контр сумма расчетч
            //response[response.Length - 2] - контр сумма данных
            if (crc[0] == response[response.Length - 2] && crc[1] == response[response.Length - 1])
                return true;
            else
                return false;
        }
        //Функция получения ответа по выполненному запросу
        private void GetResponse(ref byte[] response)
        {
            // Reads exactly response.Length bytes one at a time. ReadByte blocks until a byte
            // arrives or the port's ReadTimeout elapses, and the TimeoutException it then throws
            // is caught by the calling method's try block.
            for (int i = 0; i < response.Length; i++)
            {
                response[i] = (byte)serial_port.ReadByte();
            }
        }
        public bool PresetSingleRegister(byte address, ushort register, ushort value)
        {
            // Writes one holding register with function 0x06. Returns true only when an 8-byte
            // reply with a valid CRC is read.
            if (serial_port.IsOpen)
            {
                //Приводим буфер порта в готовности
                serial_port.DiscardOutBuffer();
                serial_port.DiscardInBuffer();

                /*Для отправки в порт всегда используем два буфера:
                  - В первом буфере формирует запрос
                  - второй буфер получает ответ*/
                byte[] msg = new byte[8];
                // An 8-byte request and an 8-byte reply, because a device answers function 0x06 by
                // echoing the request. The value is stored in bytes 4-5 high byte first, before
                // BuildMessage, so that the CRC covers it; 500 (0x01F4) gives msg[4] = 0x01 and
                // msg[5] = 0xF4.
                byte[] response = new byte[8];
                //заполняем буфер записи
                msg[4] = (byte)(value >> 8);
                msg[5] = (byte)(value);
                //Стоим массив запросов
                BuildMessage(address, 0x06, register, ref msg);

                //Отсылаем запрос
                try
                {
                    // Cleared again just before writing, so that only bytes arriving after this
                    // request are taken as its reply.
                    serial_port.DiscardInBuffer();
                    serial_port.Write(msg, 0, msg.Length);
                    // Here the reply is read straight after the fixed delay without checking
                    // BytesToRead; GetResponse then blocks on each of the 8 bytes.
                    Thread.Sleep(delay);
                    GetResponse(ref response);
                }
                catch (Exception err)
                {
                    modbusStatus = "Error in write event: " + err.Message;
                    return false;
                }
                // A reply that was read but fails the CRC comparison gives false with the status
                // "CRC error".
                if (CheckResponse(response))
                {
                    modbusStatus = "Write successful";
                    return true;
                }
                else
                {
                    modbusStatus = "CRC error";
                    return false;
                }
            }
            else
            {
                modbusStatus = "Serial port not open";
                return false;
            }
        }
        //Записать несколько регистров хранения
        public bool PresetMultipleRegisters(byte address, ushort start, ushort registers, short[] values)
        {
            // Writes consecutive holding registers with function 0x10. values must hold at least
            // registers entries; the copy loop runs before the try block, so an index error there
            // reaches the caller.
            if (serial_port.IsOpen)
            {
                //Приводим буфер порта в готовности
                serial_port.DiscardOutBuffer();
                serial_port.DiscardInBuffer();

                /*Для отправки в порт всегда используем два буфера:
                  - В первом буфере формирует запрос
                  - второй буфер получает ответ*/
                byte[] msg = new byte[9 + 2 * registers];
                // The request is 7 header bytes (address, function, start, quantity, byte count),
                // plus two data bytes per register and the 2-byte CRC. For example, 20 registers
                // give 9 + 40 = 49 bytes with msg[6] = 40. The reply to 0x10 is 8 bytes: address,
                // function, start, quantity and CRC.
                byte[] response = new byte[8];
                //заполняем буфер записи
                msg[6] = (byte)(registers * 2);
                for (int i = 0; i < registers; i++)
                {
                    // Register i lands at bytes 7 + 2i and 8 + 2i, high byte first; -1 is written
                    // as 0xFF, 0xFF.
                    msg[7 + 2 * i] = (byte)(values[i] >> 8);
                    msg[8 + 2 * i] = (byte)values[i];
                }

                //Стоим массив запросов
                BuildMessage(address, 0x10, start, registers, ref msg);
                //Отсылаем запрос
                try
                {
                    serial_port.DiscardInBuffer();
                    serial_port.Write(msg, 0, msg.Length);
                    Thread.Sleep(delay);

                    // Ожидание приема

                    int ret = 0;
                    int timeout = 500;
                    // Elapsed time is a difference of TickCount values, which stays correct across
                    // TickCount's wraparound because int subtraction is unchecked by default.
                    int start1 = Environment.TickCount;
                    int stime = Environment.TickCount - start1;
                    // The loop spins for the whole window even after a reply has been read. It
                    // reads only while exactly response.Length bytes are buffered, so a reply of
                    // any other length, such as a 5-byte Modbus exception reply, is never read and
                    // the call returns false.
                    while (stime < timeout)
                    {
                        stime = Environment.TickCount - start1;
                        if (serial_port.BytesToRead == response.Length)
                        {
                            GetResponse(ref response);
                            ret = 1;
                        }
                    }
                    // No reply of the expected length arrived within the window, so false is
                    // returned and modbusStatus is not changed.
                    if (ret == 0)
                        return false;

                }
                catch (Exception err)
                {
                    modbusStatus = "Error in write event: " + err.Message;
                    return false;
                }

                if (CheckResponse(response))
                {
                    modbusStatus = "Write successful";
                    return true;
                }
                else
                {
                    modbusStatus = "CRC error";
                    return false;
                }
            }
            else
            {
                modbusStatus = "Serial port not open";
                return false;
            }
        }
        public bool ReadHoldingRegisters(byte address, ushort start, ushort registers, ref short[] values)
        {
            // Reads consecutive holding registers with function 0x03 and decodes them into signed
            // 16-bit values. values must have room for registers entries.
            if (serial_port.IsOpen)
            {
                //Приводим буфер порта в готовности
                serial_port.DiscardOutBuffer();
                serial_port.DiscardInBuffer();

                /*Для отправки в порт всегда используем два буфера:
                  - В первом буфере формирует запрос
                  - второй буфер получает ответ*/
                byte[] msg = new byte[8];
                // Reply layout: address, function, byte count, two bytes per register, and CRC,
                // which gives 5 + 2 * registers bytes; 20 registers expect 45 bytes.
                byte[] response = new byte[5 + 2 * registers];
                BuildMessage(address, 0x03, start, registers, ref msg);

                //Отсылаем запрос
                try
                {
                    serial_port.DiscardInBuffer();
                    serial_port.Write(msg, 0, msg.Length);
                    Thread.Sleep(delay);

                    // Ожидание приема

                    int ret = 0;
                    // Polling window after the 300 ms sleep above, shorter than the 500 ms used
                    // for multi-register writes.
                    int timeout = 300;
                    int start1 = Environment.TickCount;
                    int stime = Environment.TickCount - start1;
                    while (stime < timeout)
                    {
                        stime = Environment.TickCount - start1;
                        if (serial_port.BytesToRead == response.Length)
                        {
                            GetResponse(ref response);
                            ret = 1;
                        }
                    }
                    if (ret == 0)
                        return false;

                }
                catch (Exception err)
                {
                    modbusStatus = "Error in read event: " + err.Message;
                    return false;
                }

                if (CheckResponse(response))
                {
                    // (response.Length - 5) / 2 recovers the register count. Each value is built
                    // big-endian inside a short, so negative readings survive. For example, bytes
                    // 0xFF, 0x9C give 0x00FF, which shifts to 0xFF00 (-256 as a short); adding 156
                    // gives -100.
                    for (int i = 0; i < (response.Length - 5) / 2; i++)
                    {
                        values[i] = response[2 * i + 3];
                        values[i] <<= 8;
                        values[i] += response[2 * i + 4];
                    }
                    modbusStatus = "Read successful";
                    return true;
                }
                else
                {
                    modbusStatus = "CRC error";
                    return false;
                }
            }
            else
            {
                modbusStatus = "Serial port not open";
                return false;
            }
        }
        /// <summary>
        /// Reads discrete inputs with function 0x02 and copies the reply's packed data bytes into
        /// values unchanged. In Modbus, the first requested input is bit 0 of the first data byte,
        /// and values needs (CountInput + 7) / 8 bytes.
        /// </summary>
        public bool ReadInputRegister(byte address, ushort start, ushort CountInput, ref byte[] values)
        {
            if (serial_port.IsOpen)
            {
                //Приводим буфер порта в готовности
                serial_port.DiscardOutBuffer();
                serial_port.DiscardInBuffer();

                /*Для отправки в порт всегда используем два буфера:
                  - В первом буфере формирует запрос
                  - второй буфер получает ответ*/
                byte[] msg = new byte[8];
                // Address, function, byte count, one data byte for each 8 inputs rounded up, then
                // CRC. For 16 inputs that gives 5 + 2 = 7 bytes.
                byte[] response = new byte[5 + (CountInput + 7) / 8];
                // The input count goes into the quantity field, and the reply is awaited with the
                // same exact-length polling as the register reads, using a 200 ms window.
                BuildMessage(address, READ_INPUT_STATUS, start, CountInput, ref msg);

                //Отсылаем запрос
                try
                {
                    serial_port.DiscardInBuffer();
                    serial_port.Write(msg, 0, msg.Length);
                    Thread.Sleep(delay);

                    // Ожидание приема

                    int ret = 0;
                    int timeout = 200;
                    int start1 = Environment.TickCount;
                    int stime = Environment.TickCount - start1;
                    while (stime < timeout)
                    {
                        stime = Environment.TickCount - start1;
                        if (serial_port.BytesToRead == response.Length)
                        {
                            GetResponse(ref response);
                            ret = 1;
                        }
                    }
                    if (ret == 0)
                        return false;

                }
                catch (Exception err)
                {
                    modbusStatus = "Error in read event: " + err.Message;
                    return false;
                }

                if (CheckResponse(response))
                {
                    // Data bytes start at response[3], after the address, function and byte count.
                    // Their number is the reply length minus those three bytes and the two CRC
                    // bytes.
                    for (int i = 0; i < response.Length - 5; i++)
                    {
                        values[i] = response[i+3];
                    }
                    modbusStatus = "Read successful";
                    return true;
                }
                else
                {
                    modbusStatus = "CRC error";
                    return false;
                }
            }
            else
            {
                modbusStatus = "Serial port not open";
                return false;
            }
        }
        /// <summary>
        /// Same sequence as ReadInputRegister but with function 0x01 for coils. The reply size, the
        /// 200 ms window and the copy of packed bytes are identical.
        /// </summary>
        public bool ReadCoilRegister(byte address, ushort start, ushort CountInput, ref byte[] values)
        {
            if (serial_port.IsOpen)
            {
                //Приводим буфер порта в готовности
                serial_port.DiscardOutBuffer();
                serial_port.DiscardInBuffer();

                /*Для отправки в порт всегда используем два буфера:
                  - В первом буфере формирует запрос
                  - второй буфер получает ответ*/
                byte[] msg = new byte[8];
                // One data byte per 8 coils, rounded up, plus 5 framing bytes; 10 coils expect 5 +
                // 2 = 7 bytes.
                byte[] response = new byte[5 + (CountInput + 7) / 8];
                BuildMessage(address, READ_COIL_STATUS, start, CountInput, ref msg);

                //Отсылаем запрос
                try
                {
                    serial_port.DiscardInBuffer();
                    serial_port.Write(msg, 0, msg.Length);
                    Thread.Sleep(delay);

                    // Ожидание приема

                    int ret = 0;
                    int timeout = 200;
                    int start1 = Environment.TickCount;
                    int stime = Environment.TickCount - start1;
                    while (stime < timeout)
                    {
                        stime = Environment.TickCount - start1;
                        if (serial_port.BytesToRead == response.Length)
                        {
                            GetResponse(ref response);
                            ret = 1;
                        }
                    }
                    if (ret == 0)
                        return false;

                }
                catch (Exception err)
                {
                    modbusStatus = "Error in read event: " + err.Message;
                    return false;
                }

                if (CheckResponse(response))
                {
                    for (int i = 0; i < response.Length - 5; i++)
                    {
                        values[i] = response[i + 3];
                    }
                    modbusStatus = "Read successful";
                    return true;
                }
                else
                {
                    modbusStatus = "CRC error";
                    return false;
                }
            }
            else
            {
                modbusStatus = "Serial port not open";
                return false;
            }
        }

        /// <summary>
        /// Switches one coil with function 0x05. Modbus encodes on as 0xFF00 and off as 0x0000 in
        /// bytes 4-5, and the device echoes the 8-byte request.
        /// </summary>
        public bool PresetCoilStatus(byte address, ushort register, bool value)
        {
            if (serial_port.IsOpen)
            {
                //Приводим буфер порта в готовности
                serial_port.DiscardOutBuffer();
                serial_port.DiscardInBuffer();

                /*Для отправки в порт всегда используем два буфера:
                  - В первом буфере формирует запрос
                  - второй буфер получает ответ*/
                byte[] msg = new byte[8];
                byte[] response = new byte[8];
                //заполняем буфер записи
                if (value)
                {
                    msg[4] = 0xff;
                    msg[5] = 0x00;
                }
                else
                {
                    msg[4] = 0x00;
                    msg[5] = 0x00;
                }
                //Стоим массив запросов
                BuildMessage(address, 0x05, register, ref msg);
                //Отсылаем запрос
                try
                {
                    serial_port.DiscardInBuffer();
                    serial_port.Write(msg, 0, msg.Length);
                    Thread.Sleep(delay);
                    // As in PresetSingleRegister, the reply is read straight after the delay by
                    // blocking byte reads.
                    GetResponse(ref response);
                }
                catch (Exception err)
                {
                    modbusStatus = "Error in write event: " + err.Message;
                    return false;
                }

                if (CheckResponse(response))
                {
                    modbusStatus = "Write successful";
                    return true;
                }
                else
                {
                    modbusStatus = "CRC error";
                    return false;
                }
            }
            else
            {
                modbusStatus = "Serial port not open";
                return false;
            }
        }
    }
}
