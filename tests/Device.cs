using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// ModbusRTU waits out its whole timeout on each request: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DT32_Configurator.Tests
{
    // The DT32 stand-in of stubs/ on a pseudo-terminal linked to Port.
    public class Device : IDisposable
    {
        public readonly String Port = Path.Combine(Path.GetTempPath(), "ttyDT32-" + Guid.NewGuid().ToString("N"));
        private readonly Process process;

        public Device() : this(1, "23.5,-5.2") { }

        internal Device(int addr, String temps)
        {
            String dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "dt32_device.py")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            String args = Path.Combine(dir, "stubs", "dt32_device.py") + " " + Port + " --addr " + addr + " --temps " + temps;
            process = Process.Start(new ProcessStartInfo("python3", args) { UseShellExecute = false });
            Assert.True(Wait(() => File.Exists(Port)), "the stand-in did not start");
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }

        // Waits for a condition, running the window's messages meanwhile.
        public static bool Wait(Func<bool> done, int timeout = 20000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done())
            {
                if (sw.ElapsedMilliseconds > timeout)
                    return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
