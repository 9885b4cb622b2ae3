namespace RALNOVIA.UpdateAssistant.Base
{
    public enum M9CMD
    {
        /// <summary>
        /// These are protocol bytes for the M9. Several share values with M8CMD but are sent to a
        /// different device.
        /// </summary>
        Reset                   = 0x68,//重启设备
        GetTestRecord           = 0x6D,//获取历史测试记录
        UpdateFile              = 0x6E,//写入文件数据
        GetCRCFileHeader        = 0x71,//获取CRC File数据长度
        GetCRCFileContent       = 0x72,//获取CRC File内容
        UpdateCRCFile           = 0x75,//写入CRCFile文件数据
        GetModel                = 0x78,//读取设备序列号和机型信息
        DeleteFile              = 0x7C,//删除文件
        PowerOn                 = 0x84,//M9开机
        PowerOff                = 0x85,//M9关机
        SwitchScreen            = 0x86,//画面切换
        ReadGamma               = 0x87,//读取Gamma信息
        SendMuraData            = 0x88,//发送Mura数据
        ReadBurnFlag            = 0x8A,//读取串屏状态
        GetOTPData              = 0x8B,//获取机身GetOPT信息数据，序列号等信息
        AutoBurn                = 0x8C,//M9自动烧录，Switch自动跳转
    }
}
