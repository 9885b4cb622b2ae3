/*
 * Plain data holding an entry's id, title and parent id, with no logic.
 */
namespace RALNOVIA.UpdateAssistant.Modules.ModuleFeedback.Models
{
    /// <summary>
    /// 地址项（国家、地区、城市），ParentId 指向上一级的 Id
    /// </summary>
    public class AddressModel
    {
        public int Id { get; set; }

        public string Title { get; set; }

        public int ParentId { get; set; }
    }
}
