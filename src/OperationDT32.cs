/*
 * Names the device poll steps: temperature reads, settings reads and writes, sensor search.
 */
namespace DT32_Configurator
{
    public enum OperationDT32
    {
        ReadTemperature1,
        ReadTemperature2,
        ReadSetting1,
        ReadSetting2,
        ReadSetting3,
        SearshSensors,
        WriteSetting1,
        WriteSetting2,
        WriteSetting3
    }
}
