namespace RALNOVIA.UpdateAssistant.Base.Api
{
    /// <summary>
    /// 对话框图标，对应 ClientDialogService.Show 的 boxImage（1 询问，强制显示取消）
    /// </summary>
    public enum ClientDialogEnum
    {
        Tips = 1,
        Error = 3,
    }
}
