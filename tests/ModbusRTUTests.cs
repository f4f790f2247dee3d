using System;
using System.IO.Ports;
using Xunit;

namespace DT32_Configurator.Tests
{
    public class ModbusRTUTests : IClassFixture<Device>, IDisposable
    {
        private readonly SerialPort port;
        private readonly ModbusRTU modbus;

        public ModbusRTUTests(Device device)
        {
            port = new SerialPort(device.Port, 9600);
            port.Open();
            modbus = new ModbusRTU(port);
        }

        public void Dispose()
        {
            port.Close();
        }

        private short[] Read(ushort start, ushort count)
        {
            short[] values = new short[count];
            // modbusStatus becomes the assertion message, so a failed read shows its reason.
            Assert.True(modbus.ReadHoldingRegisters(1, start, count, ref values), modbus.modbusStatus);
            return values;
        }

        [Fact]
        public void ReadsHoldingRegistersWithNegativeValues()
        {
            Assert.Equal(new short[] { 235, -52, 0 }, Read(11, 3));
        }

        [Fact]
        public void WritesOneRegister()
        {
            Assert.True(modbus.PresetSingleRegister(1, 60, 77));
            Assert.Equal(new short[] { 77 }, Read(60, 1));
        }

        [Fact]
        public void WritesSeveralRegisters()
        {
            Assert.True(modbus.PresetMultipleRegisters(1, 70, 3, new short[] { 5, -6, 300 }));
            Assert.Equal(new short[] { 5, -6, 300 }, Read(70, 3));
        }

        [Fact]
        public void WritesCoilsAndReadsSixteenBits()
        {
            Assert.True(modbus.PresetCoilStatus(1, 9, true));
            byte[] coils = new byte[2];
            Assert.True(modbus.ReadCoilRegister(1, 0, 16, ref coils), modbus.modbusStatus);
            // Bit 9 falls in the second byte as bit 1, so 16 bits read back as bytes 0 and 2.
            Assert.Equal(new byte[] { 0, 2 }, coils);
            byte[] inputs = new byte[2];
            Assert.True(modbus.ReadInputRegister(1, 0, 16, ref inputs), modbus.modbusStatus);
            Assert.Equal(new byte[] { 0, 2 }, inputs);
        }

        [Fact]
        public void FailsWithoutAnswerOrOpenPort()
        {
            short[] values = new short[1];
            // No device answers at address 7, so the read fails after the timeout.
            Assert.False(modbus.ReadHoldingRegisters(7, 1, 1, ref values));
            port.Close();
            Assert.False(modbus.ReadHoldingRegisters(1, 1, 1, ref values));
            // Once the port is closed, the read fails before anything is sent, with this status.
            Assert.Equal("Serial port not open", modbus.modbusStatus);
        }
    }
}
