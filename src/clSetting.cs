/*
 * Connection settings with defaults: port COM1, Modbus address 1, a BaudRate value of 3, and not
 * connected.
 */
namespace DT32_Configurator
{
    public class clSetting
    {
        public string ComPortName;      // Результат опроса
        public int mbAddr;
        public bool Connect;            // Соединение с COM портом открыто
        public int BaudRate;            // Скорость
        public clSetting()
        {
            Connect = false;
            mbAddr = 1;
            ComPortName = "COM1";
            BaudRate = 3;
        }
    }
}
