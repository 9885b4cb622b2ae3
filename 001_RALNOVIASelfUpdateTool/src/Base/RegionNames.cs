/*
 * Holds the string keys used to name Prism regions and registered dialogs; App registers the
 * message dialog under ControlNames.MessageDialog, and ClientDialogService opens it by that key.
 */
namespace RALNOVIA.SelfUpdateTool.Base
{
    public class RegionNames
    {
        public static readonly string NavAllHomeContent = "NavAllHomeContent";
    }
    public class ControlNames
    {
        public static readonly string ProjectMain = "ProjectMain";
        public static readonly string MessageDialog = "MessageDialog";
        public static readonly string DllParamSetDialog = "DllParamSetDialog";
        public static readonly string CsvParamSetDialog = "CsvParamSetDialog";
    }
}
