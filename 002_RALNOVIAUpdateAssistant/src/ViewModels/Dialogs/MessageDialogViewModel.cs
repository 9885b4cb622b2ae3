/*
 * Backs a Prism dialog that shows a title, a message, OK and cancel texts, an optional cancel
 * button and an icon number. OnDialogOpened copies each recognised parameter into its bound
 * property. A property whose key is missing keeps its current value, so BoxImage stays at 1. The
 * OK command closes the dialog through RequestClose with ButtonResult.OK. CanCloseDialog never
 * blocks closing.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Prism.Commands;
using Prism.Services.Dialogs;
using RALNOVIA.UpdateAssistant.Base;
using RALNOVIA.UpdateAssistant.Styles.Langs;

namespace RALNOVIA.UpdateAssistant.ViewModels.Dialogs
{
    internal class MessageDialogViewModel : RALNOVIAViewBase, IDialogAware
    {
        private string _title;
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        private string _message;
        public string Message
        {
            get { return _message; }
            set { SetProperty(ref _message, value); }
        }

        private string _okText;
        public string OkText
        {
            get { return _okText; }
            set { SetProperty(ref _okText, value); }
        }

        private string _cancelText;
        public string CancelText
        {
            get { return _cancelText; }
            set { SetProperty(ref _cancelText, value); }
        }

        private bool _showCancelButton;
        public bool ShowCancelButton
        {
            get { return _showCancelButton; }
            set { SetProperty(ref _showCancelButton, value); }
        }

        /// <summary>
        /// Defaults to 1 when the caller passes no "boxImage" parameter.
        /// </summary>
        int _boxImage = 1;
        public int BoxImage
        {
            get { return _boxImage; }
            set { SetProperty(ref _boxImage, value); }
        }

        public MessageDialogViewModel()
        {
        }

        public ICommand OkCommand
        {
            // Each read of this property creates a new DelegateCommand instance.
            get { return new DelegateCommand<object>(OnOk); }
        }

        private void OnOk(object obj)
        {
            // RequestClose is only raised when a handler is attached. OK is the only result this
            // view model raises itself.
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
        }

        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// Closing is never vetoed.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        /// <summary>
        /// The keys are "title", "message", "confirmContent", "cancelContent", "isShowCancel"
        /// (bool) and "boxImage" (int). Each key is read only if it is present.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            if (parameters.ContainsKey("title"))
            {
                Title = parameters.GetValue<string>("title");
            }
            if (parameters.ContainsKey("message"))
            {
                Message = parameters.GetValue<string>("message");
            }

            if (parameters.ContainsKey("confirmContent"))
            {
                OkText = parameters.GetValue<string>("confirmContent");
            }
            if (parameters.ContainsKey("cancelContent"))
            {
                CancelText = parameters.GetValue<string>("cancelContent");
            }
            if (parameters.ContainsKey("isShowCancel"))
            {
                ShowCancelButton = parameters.GetValue<bool>("isShowCancel");
            }

            if (parameters.ContainsKey("boxImage"))
            {
                BoxImage = parameters.GetValue<int>("boxImage");
            }
        }
    }
}
