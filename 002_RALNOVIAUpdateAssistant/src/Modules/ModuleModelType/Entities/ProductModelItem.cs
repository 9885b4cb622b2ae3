/*
 * One brand block cut from a spreadsheet: a display title, Chinese and English names, a hex
 * background, an optional header row and the data rows under it.
 */
using System.Collections.Generic;

namespace RALNOVIA.UpdateAssistant.Modules.ModuleModelType.Entities
{
    public class ProductModelItem
    {
        public string Title {  get; set; }
        public string Name { get; set; }
        public string NameEN { get; set; }
        public string Background { get; set; } = "#FFFFFF";
        public ProductModelRow? Header {  get; set; }
        public List<ProductModelRow> Rows {  get; set; }
    }
}
