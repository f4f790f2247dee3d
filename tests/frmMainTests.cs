using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DT32_Configurator.Tests
{
    public class frmMainTests
    {
        /// <summary>
        /// The same log file frmMain writes; it grows across tests, so the checks use Contains.
        /// </summary>
        private static readonly String LogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DT32_Configurator.log");

        private static frmMain Open(String port, int addr)
        {
            frmMain form = new frmMain();
            // Showing creates the window handle that Post's BeginInvoke needs, and PerformClick
            // acts only on a visible, enabled button.
            form.Show();
            form.cbPort.Text = port;
            form.cbSpeed.SelectedIndex = 3;
            form.nudAddr.Value = addr;
            return form;
        }

        private static void Click(frmMain form, String text)
        {
            // Single throws if a text matches no button or more than one.
            form.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();
        }

        private static object Cell(frmMain form, int row, int column)
        {
            return form.grid.Rows[row].Cells[column].Value;
        }

        [Fact]
        public void ShowsSettingsAndTemperatures()
        {
            using (Device device = new Device())
            using (frmMain form = Open(device.Port, 1))
            {
                Click(form, "Connect");
                // The second row's temperature arriving shows a full poll; the error label becomes
                // the failure message.
                Assert.True(Device.Wait(() => "-5.2".Equals(Cell(form, 1, 1))), form.lbErrors.Text);
                Assert.Equal("Hardware 2, firmware 3, address 1, speed code 3, sensors 0", form.lbInfo.Text);
                Assert.Equal("23.5", Cell(form, 0, 1));
                // Logic number 40 in the last row appears only after a completed settings read.
                Assert.Equal((short)40, Cell(form, 39, 2));
                Assert.Equal("Errors: 0", form.lbErrors.Text);
            }
        }

        [Fact]
        public void FindsDeviceAddress()
        {
            using (Device device = new Device())
            using (frmMain form = Open(device.Port, 2))
            {
                Click(form, "Connect");
                // Nothing answers at address 2, so the error label gets its no-answer note first.
                Assert.True(Device.Wait(() => form.lbErrors.Text.EndsWith("the device does not answer")));
                Click(form, "Find address");
                Assert.True(Device.Wait(() => form.lbStatus.Text == "Device found at address 1"), form.lbStatus.Text);
                Assert.Equal(1, form.nudAddr.Value);
                // The settings are read again from the found address.
                Assert.True(Device.Wait(() => form.lbInfo.Text.Contains("address 1")));
                Assert.Contains("Device found at address 1", File.ReadAllText(LogPath));
            }
        }

        [Fact]
        public void SearchesSensors()
        {
            using (Device device = new Device(1, "20,21,22"))
            using (frmMain form = Open(device.Port, 1))
            {
                Click(form, "Connect");
                // Waits for the first settings read before asking for the search.
                Assert.True(Device.Wait(() => form.lbInfo.Text.EndsWith("sensors 0")));
                Click(form, "Find sensors");
                Assert.True(Device.Wait(() => form.lbStatus.Text == "Sensor search done"));
                Assert.True(Device.Wait(() => form.lbInfo.Text.EndsWith("sensors 3")));
            }
        }

        [Fact]
        public void WritesSettingsAndFollowsDevice()
        {
            using (Device device = new Device())
            using (frmMain form = Open(device.Port, 1))
            {
                int polls = 0;
                form.opros.Complete += delegate { polls++; };
                Click(form, "Connect");
                // The column holds short values and is empty until settings are read, hence the
                // short? comparison.
                Assert.True(Device.Wait(() => (short)1 == (Cell(form, 0, 2) as short?)));
                form.grid.Rows[0].Cells[2].Value = (short)7;
                form.nudAddr.Value = 9;
                // Index 4 is 19200 baud.
                form.cbSpeed.SelectedIndex = 4;
                Click(form, "Write settings");
                Assert.True(Device.Wait(() => form.lbStatus.Text == "Settings written: address 9, speed 19200"), form.lbStatus.Text);
                int written = polls;
                // Two more polls must succeed at the new address and speed, leaving ErrorCount at
                // 0.
                Assert.True(Device.Wait(() => polls >= written + 2));
                Assert.Equal(0, form.opros.ErrorCount);
                Assert.Equal(19200, form.opros.transport.BaudRate);
                Assert.Equal(9, form.setting.mbAddr);

                Click(form, "Disconnect");
                // The boxes still hold address 9 and index 4, so reconnecting reads the stored
                // values and the logic number 7 back from the device.
                Click(form, "Connect");
                Assert.True(Device.Wait(() => form.lbInfo.Text.Contains("address 9, speed code 4")));
                Assert.True(Device.Wait(() => (short)7 == (Cell(form, 0, 2) as short?)));
            }
        }

        [Fact]
        public void KeepsPortSettingsInIni()
        {
            // Without the INI, the form shows the clSetting defaults.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DT32_Configurator.ini"));
            using (Device device = new Device())
            {
                using (frmMain form = new frmMain())
                {
                    Assert.Equal("COM1", form.cbPort.Text);
                    Assert.Equal(3, form.cbSpeed.SelectedIndex);
                    Assert.Equal(1, form.nudAddr.Value);
                    form.Show();
                    form.cbPort.Text = device.Port;
                    form.cbSpeed.SelectedIndex = 5;
                    form.nudAddr.Value = 17;
                    Click(form, "Connect");
                    // Connect opens the port synchronously, so the flag is set right after the
                    // click.
                    Assert.True(form.setting.Connect);
                }
                // A second window reads back what the first one saved on Connect.
                using (frmMain form = new frmMain())
                {
                    Assert.Equal(device.Port, form.cbPort.Text);
                    Assert.Equal(5, form.cbSpeed.SelectedIndex);
                    Assert.Equal(17, form.nudAddr.Value);
                }
            }
        }

        [Fact]
        public void LogsConnectAndDisconnect()
        {
            using (Device device = new Device())
            using (frmMain form = Open(device.Port, 1))
            {
                Click(form, "Connect");
                Click(form, "Disconnect");
                // Report writes the log synchronously, so it can be read right after the clicks.
                String log = File.ReadAllText(LogPath);
                Assert.Contains("Connected to " + device.Port + " at 9600, address 1", log);
                Assert.Contains("Disconnected from " + device.Port, log);
            }
        }

        [Fact]
        public void ReportsPortThatCannotBeOpened()
        {
            using (frmMain form = Open("/nonexistent/ttyDT32", 1))
            {
                Click(form, "Connect");
                // The failure is known right after the click, while the status text arrives
                // through the message loop.
                Assert.False(form.setting.Connect);
                Assert.True(Device.Wait(() => form.lbStatus.Text == "Cannot open port /nonexistent/ttyDT32"));
                Assert.Contains("Cannot open port /nonexistent/ttyDT32", File.ReadAllText(LogPath));
            }
            // A port that fails while polling, as when its adapter is pulled out, is reported the same way.
            Device device = new Device();
            // The device is not in a using block because it is killed midway through the test.
            using (frmMain form = Open(device.Port, 1))
            {
                Click(form, "Connect");
                Assert.True(Device.Wait(() => "23.5".Equals(Cell(form, 0, 1))));
                device.Dispose();
                Assert.True(Device.Wait(() => form.lbStatus.Text == "Cannot open port " + device.Port), form.lbStatus.Text);
                Assert.False(form.setting.Connect);
                // After a failure during polling, the port is left closed.
                Assert.False(form.opros.transport.IsOpen);
            }
        }
    }
}
