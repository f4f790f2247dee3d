/*
 * Holds the state of one device, shared between the poll loop in clOpros and its callers. It keeps
 * the request flags the loop consumes, the next operation, the settings read, and 40 temperatures.
 */
namespace DT32_Configurator
{
    public class clDT32
    {
        public int Status;
        public bool SearchSensors;
        public bool SearchSensorsEnd;
        public bool WriteSetting;
        public bool WriteSettingEnd;
        public byte Address;
        public OperationDT32 op;
        public stSetting setting;
        public float[] Temperature;
        public clDT32()
        {
            Status = 0;
            SearchSensors = false;
            WriteSetting = false;
            WriteSettingEnd = false;
            op = OperationDT32.ReadSetting1;
            setting = new stSetting();
            Temperature = new float[40];
            setting.LogicNumber = new short[40];
        }
    }
}
