/*
 * View model for the message dialog. Prism calls OnDialogOpened with the parameters built by
 * ClientDialogService.Show, and each key that is present is copied into a bindable property for
 * the view. The OK command closes the dialog with ButtonResult.OK through RequestClose, which Show
 * turns into true. CanCloseDialog never blocks a close. It also inherits the window commands from
 * ViewBase.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Windows.Input;
using RALNOVIA.SelfUpdateTool.Base;

namespace RALNOVIA.SelfUpdateTool.ViewModels.Dialogs
{
    internal class MessageDialogViewModel : ViewBase, IDialogAware
    {
        string _title;
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }
        string _message;
        public string Message
        {
            get { return _message; }
            set { SetProperty(ref _message, value); }
        }
        string _okText;
        public string OkText
        {
            get { return _okText; }
            set { SetProperty(ref _okText, value); }
        }
        string _cancelText;
        public string CancelText
        {
            get { return _cancelText; }
            set { SetProperty(ref _cancelText, value); }
        }
        bool _showCancelButton;
        public bool ShowCancelButton
        {
            get { return _showCancelButton; }
            set { SetProperty(ref _showCancelButton, value); }
        }
        /// <summary>
        /// ClientDialogService.Show always sends boxImage, so this default of 1 only applies to
        /// dialogs opened without that key.
        /// </summary>
        int _boxImage = 1;
        public int BoxImage
        {
            get { return _boxImage; }
            set { SetProperty(ref _boxImage, value); }
        }

        #region 构造函数
        public MessageDialogViewModel()
        {
        }
        #endregion
        /// <summary>
        /// OK is the only close this class requests; closing the dialog by any other means gives a
        /// non-OK result, which Show reports as false.
        /// </summary>
        public ICommand OkCommand
        {
            get
            {
                return new DelegateCommand<object>(OnOk);
            }
        }

        private void OnOk(object obj)
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
        }
        public bool CanCloseDialog()
        {
            return true;
        }
        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Every key is optional; a missing key keeps the property's previous or default value.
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

        /// <summary>
        /// Prism subscribes to this event and closes the dialog host with the result passed in.
        /// </summary>
        public event Action<IDialogResult> RequestClose;
    }
}
