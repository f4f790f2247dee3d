namespace DT32_Configurator
{
    public struct stSetting
    {
        public int VerHard;             // Версия железа
        public int VerFW;               // Версия прошивки
        public int mbAddr;              // Адрес Modbus
        public int BaudRate;            // Код скорости
        public int CountSensor;         // Количество датчиков
        public short[] LogicNumber;     // Логические номера датчиков
    }
}
