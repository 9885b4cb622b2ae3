/*
 * Two CRC file modes: Update, which is 0, and Delete.
 */
namespace RALNOVIA.UpdateAssistant.Base
{
    public enum CrcFileMode
    {
        Update = 0,
        Delete
    }
}
