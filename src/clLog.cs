/*
 * Appends timestamped lines to a text file, opening and closing the file on each call.
 */
using System;
using System.Windows.Forms;
using System.IO;


namespace DT32_Configurator
{
    public class clLog
    {
        // -----------------------------------------------------------------------------------------
        String path;
        public clLog(String ipath)
        {
            path = ipath;
        }
        public void write_log_file(String line)
        {
            try
            {
                StreamWriter sw;

                FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write);
                sw = new StreamWriter(fs);
                // The timestamp is DateTime.Now in the current culture's format. Any exception is
                // swallowed, so a failed write never reaches the caller.
                sw.WriteLine(DateTime.Now.ToString() + "  -  " + line);
                sw.Close();
                fs.Dispose();
            }

            catch (Exception)
            {
            }
        }
    }
}
