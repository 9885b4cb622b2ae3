namespace RALNOVIA.UpdateAssistant.Base
{
    public enum M8CMD
    {
        /// <summary>
        /// These byte values are protocol codes sent to the M8 device and must match its firmware.
        /// </summary>
        BootMode           = 0x68,//跳转到boot模式
        GetSerial          = 0x01,//读取序列号
        GetModel           = 0x78,//获取机型信息

        /// <summary>
        /// The comments on ReadCRC and ReadCRCLen look swapped compared with the name pattern used
        /// by the Write* groups.
        /// </summary>
        ReadCRC            = 0x71,//读取CRC File长度
        ReadCRCLen         = 0x72,//读取CRC File内容
        ReadCRCNG          = 0x73,//接收CRCFile包检查

        /// <summary>
        /// Each write group is sent in order: header first, then data, then Finally.
        /// </summary>
        WriteFile          = 0x6E,//写入文件数据之前发送文件信息
        WriteFileLen       = 0x6F,//写入文件数据
        WriteFileFinally   = 0x70,//写入文件数据完毕

        WriteCRC           = 0x75,//写入CRC文件数据之前发送文件信息
        WriteCRCLen        = 0x76,//写入CRC文件数据
        WriteCRCFinally    = 0x77,//写入CRC文件数据完毕

        WriteBIN           = 0x79,//写入串屏BIN文件数据之前发送文件信息
        WriteBINLen        = 0x7A,//写入串屏BIN文件数据
        WriteBINFinally    = 0x7B,//写入串屏BIN文件数据完毕

        DeleteFile         = 0x7C,//删除文件
        ReadAllData        = 0x6D,//获取M8历史测试数据
        DeleteAllTestData  = 0x6C,//删除M8历史测试数据

        UpdateResult       = 0x7E,//上报M8升级结果
        UpdateResultEnd    = 0x7F,//上报M8升级结果接收完毕

    }
}
