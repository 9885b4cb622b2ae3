/*
 * Table cell data read from a spreadsheet: a cell holds pieces of text, each with its own hex
 * foreground colour, and a hex background that defaults to white.
 */
using System.Collections.Generic;

namespace RALNOVIA.UpdateAssistant.Modules.ModuleModelType.Entities
{
    public class ProductModelCell
    {
        public List<ProductModelCellText> Contents { get; set; }
        public string Background { get; set; } = "#FFFFFF";
    }
    public class ProductModelCellText
    {
        public string Text { get; set; }
        public string Foreground { get; set; } = "#000000";
    }
}
