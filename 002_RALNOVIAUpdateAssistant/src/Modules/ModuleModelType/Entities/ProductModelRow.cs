/*
 * A table row as an ordered list of cells; the parser stores null for empty columns.
 */
using System.Collections.Generic;

namespace RALNOVIA.UpdateAssistant.Modules.ModuleModelType.Entities
{
    public class ProductModelRow
    {
        public List<ProductModelCell> Cells { get; set; }
    }
}
