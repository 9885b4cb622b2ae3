/*
 * M3, M8 and M9 device kinds, each with None and Bad variants.
 */
namespace RALNOVIA.UpdateAssistant.Base
{
    public enum DeviceType
    {
        Unknown = 0,
        M3None = 1,
        M3,
        M3Bad,
        M8None,
        M8,
        M8Bad,
        M9None,
        M9,
        M9Bad

    }
}
