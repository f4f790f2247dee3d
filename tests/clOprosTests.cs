using System.IO;
using System.IO.Ports;
using Xunit;

namespace DT32_Configurator.Tests
{
    public class clOprosTests
    {
        [Fact]
        public void FailedReadsKeepLastValues()
        {
            using (Device device = new Device())
            {
                clOpros opros = new clOpros(new SerialPort(device.Port, 9600), new clLog(Path.GetTempFileName()));
                opros.dt32.Address = 1;
                // Once settings and temperatures are read, the device stops answering.
                opros.Complete += delegate
                {
                    // Status 1 shows the settings were read, and a nonzero second temperature
                    // shows the temperatures arrived; the address check makes the switch happen
                    // only once.
                    if (opros.dt32.Status == 1 && opros.dt32.Temperature[1] != 0 && opros.dt32.Address == 1)
                    {
                        // No device answers at 99, so every request from here on fails and adds to
                        // ErrorCount.
                        opros.dt32.Address = 99;
                        opros.dt32.op = OperationDT32.ReadSetting1;
                    }
                };
                opros.Start();
                try
                {
                    // After five failures, the values below must still be the last ones read
                    // successfully.
                    Assert.True(Device.Wait(() => opros.ErrorCount >= 5));
                    Assert.Equal(23.5f, opros.dt32.Temperature[0]);
                    Assert.Equal(-5.2f, opros.dt32.Temperature[1]);
                    Assert.Equal(1, opros.dt32.setting.mbAddr);
                    // Speed code 3 is the index of 9600 in frmMain.BaudRates.
                    Assert.Equal(3, opros.dt32.setting.BaudRate);
                    Assert.Equal(3, opros.dt32.setting.VerFW);
                }
                finally
                {
                    opros.Stop();
                }
            }
        }

        [Fact]
        public void MissedFirstSettingsReadIsRepeated()
        {
            using (Device device = new Device())
            {
                clOpros opros = new clOpros(new SerialPort(device.Port, 9600), new clLog(Path.GetTempFileName()));
                // The first settings read gets no answer, the following ones do.
                opros.dt32.Address = 99;
                // Every Complete puts the address back to 1, so only the first read goes
                // unanswered and a Status of 1 shows it was repeated.
                opros.Complete += delegate { opros.dt32.Address = 1; };
                opros.Start();
                try
                {
                    Assert.True(Device.Wait(() => opros.dt32.Status == 1));
                    Assert.Equal(3, opros.dt32.setting.VerFW);
                    Assert.Equal(1, opros.dt32.setting.mbAddr);
                }
                finally
                {
                    opros.Stop();
                }
            }
        }
    }
}
