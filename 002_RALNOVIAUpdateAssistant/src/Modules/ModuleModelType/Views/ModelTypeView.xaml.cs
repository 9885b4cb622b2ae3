using System.Windows.Controls;

namespace RALNOVIA.UpdateAssistant.Modules.ModuleModelType.Views
{
    /// <summary>
    /// ModelTypeView.xaml 的交互逻辑
    /// </summary>
    public partial class ModelTypeView : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; the view's logic lives in its view model.
        /// </summary>
        public ModelTypeView()
        {
            InitializeComponent();
        }
    }
}
