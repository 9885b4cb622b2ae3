// Part of a stand-in for the Prism library (not the real Prism), written from its callers in this repository.
namespace Prism.Services.Dialogs
{
    public enum ButtonResult
    {
        None = 0,
        OK = 1
    }

    public interface IDialogResult
    {
        ButtonResult Result { get; }
    }

    /// <summary>
    /// The outcome of a dialog, handed to the ShowDialog callback.
    /// </summary>
    public class DialogResult : IDialogResult
    {
        public DialogResult(ButtonResult result)
        {
            Result = result;
        }

        public ButtonResult Result { get; }
    }
}
