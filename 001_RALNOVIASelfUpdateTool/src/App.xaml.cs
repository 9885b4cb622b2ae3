/*
 * Boots the Prism/Unity application. It registers the message dialog and three singleton services,
 * then resolves MainWindow as the shell. When the shell is initialized, a named mutex limits the
 * program to a single running instance, and global exception handlers are hooked up. Both handlers
 * report through the ClientDialogService resolved in InitializeShell, so they rely on that field
 * being set first. Application_Startup copies the startup arguments into Global.StartupArgs, which
 * MainWindowViewModel reads to choose an install mode.
 */
using Prism.Ioc;
using Prism.Unity;
using System;
using System.Threading;
using System.Diagnostics;
using System.Windows;
using RALNOVIA.SelfUpdateTool.Views;
using RALNOVIA.SelfUpdateTool.Services;
using RALNOVIA.SelfUpdateTool.Base;
using RALNOVIA.SelfUpdateTool.ViewModels.Dialogs;
using RALNOVIA.SelfUpdateTool.Views.Dialogs;

namespace RALNOVIA.SelfUpdateTool
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : PrismApplication
    {
        /// <summary>
        /// Assigned in InitializeShell and read by both exception handlers below.
        /// </summary>
        ClientDialogService _dialogService;

        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // ClientDialogService.Show opens the dialog by this same ControlNames.MessageDialog
            // key.
            containerRegistry.RegisterDialog<MessageDialogView, MessageDialogViewModel>(ControlNames.MessageDialog);
            containerRegistry.RegisterSingleton<ClientDialogService>();
            containerRegistry.RegisterSingleton<RichLogService>();
            containerRegistry.RegisterSingleton<OssService>();
            // OssService 首次调用前须初始化
            Container.Resolve<OssService>().Init();
        }

        protected override Window CreateShell()
        {
            return Container.Resolve<MainWindow>();
        }

        protected override void InitializeShell(Window shell)
        {
            _dialogService = Container.Resolve<ClientDialogService>();
            bool isNew;
            // The mutex is named after the process, so a second copy of the same executable finds
            // it already created and gets isNew false; the static field keeps the mutex referenced
            // for the life of the process.
            mutex = new Mutex(true, Process.GetCurrentProcess().ProcessName, out isNew);
            if (!isNew)
            {
                // Show is modal, so the exit happens only after the user closes this notice.
                _dialogService.Show("程序已经在运行中！", boxImage: 2);
                Environment.Exit(0);
            }
            //处理全局异常
            this.DispatcherUnhandledException += Current_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            base.InitializeShell(shell);
        }

        /// <summary>
        /// Runs on whichever thread threw, which is why the dialog call is marshalled through the
        /// Dispatcher.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception exception = (Exception)e.ExceptionObject;
            string message = "线程异常：" + exception.Message + Environment.NewLine + exception.StackTrace;
            // 非UI线程的异常，弹窗须回到UI线程
            Dispatcher.Invoke(() => _dialogService.Show("异常：" + exception.Message,isShowCancel:false, boxImage:3));
        }
        private void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking the exception handled keeps WPF from ending the process after an exception
            // on the UI thread.
            e.Handled = true;
            _dialogService.Show("异常：" + e.Exception.Message, isShowCancel:false, boxImage:3);
        }
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // MainWindowViewModel.OnLoaded reads these to pick between driver install, update and
            // full install.
            Global.StartupArgs = e.Args;
        }

        private static Mutex mutex;
    }
}
