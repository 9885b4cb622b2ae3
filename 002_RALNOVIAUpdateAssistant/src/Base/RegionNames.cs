/*
 * Shared string keys for navigation regions, content views and dialogs. Every value equals its
 * field name, and the fields are static readonly rather than const.
 */
namespace RALNOVIA.UpdateAssistant.Base
{
    public class RegionNames
    {
        //导航跳转区域
        public static readonly string NavAllHomeContent = "NavAllHomeContent";
        public static readonly string NavDeviceHomeContent = "NavDeviceHomeContent";
    }

    /// <summary>
    /// Content view keys come first, and the dialog keys, all prefixed Dialog, follow.
    /// </summary>
    public class ControlNames
    {
        //内容区域
        public static readonly string ViewHome = "ViewHome";

        public static readonly string ViewHomeM9 = "ViewHomeM9";
        public static readonly string ViewHomeM8 = "ViewHomeM8";
        public static readonly string ViewHomeM3 = "ViewHomeM3";
        public static readonly string ViewProduct = "ViewProduct";
        public static readonly string ViewModelType = "ViewModelType";
        public static readonly string ViewAbout = "ViewAbout";
        public static readonly string ViewManual = "ViewManual";
        public static readonly string ViewFeedback = "ViewFeedback";

        //对话框
        public static readonly string DialogLogin = "DialogLogin";
        public static readonly string DialogMessage = "DialogMessage";
        public static readonly string DialogBaseWindow = "DialogBaseWindow";
        public static readonly string DialogSetConfig = "DialogSetConfig";
    }
}
