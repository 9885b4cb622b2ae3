/*
 * Code-behind for the product view; its constructor only loads the XAML-defined content.
 */
namespace RALNOVIA.UpdateAssistant.Modules.ModuleProduct.Views
{
    /// <summary>
    /// ProductView.xaml 的交互逻辑
    /// </summary>
    public partial class ProductView
    {
        public ProductView()
        {
            InitializeComponent();
        }

    }
}
