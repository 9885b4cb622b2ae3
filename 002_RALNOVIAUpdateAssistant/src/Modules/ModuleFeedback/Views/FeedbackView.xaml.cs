using System.Windows.Controls;

namespace RALNOVIA.UpdateAssistant.Modules.ModuleFeedback.Views
{
    /// <summary>
    /// FeedbackView.xaml 的交互逻辑
    /// </summary>
    public partial class FeedbackView : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; the form (type, content, contact, address, images, submit) is defined there.
        /// </summary>
        public FeedbackView()
        {
            InitializeComponent();
        }
    }
}
