using System.Windows.Controls;

namespace RALNOVIA.UpdateAssistant.Modules.ModuleFeedback.Views
{
    /// <summary>
    /// FeedbackView.xaml 的交互逻辑
    /// </summary>
    public partial class FeedbackView : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML. The view defines no content of its own.
        /// </summary>
        public FeedbackView()
        {
            InitializeComponent();
        }
    }
}
