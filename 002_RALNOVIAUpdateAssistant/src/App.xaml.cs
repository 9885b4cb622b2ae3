/*
 * Sets up the Prism application on Unity. RegisterTypes fills the container with services,
 * navigable views and dialogs, and CreateShell then shows the login dialog before building the
 * main window. Services are registered as singletons, so every view model that resolves them gets
 * the same instance. Views and dialogs are keyed by names from ControlNames, and navigation or
 * dialog requests must use those same names.
 */
using Prism.Ioc;
using Prism.Unity;
using System.Windows;
using RALNOVIA.UpdateAssistant.Base;
using RALNOVIA.UpdateAssistant.Modules.ModuleFeedback.Views;
using RALNOVIA.UpdateAssistant.Modules.ModuleHome.Views;
using RALNOVIA.UpdateAssistant.Modules.ModuleLogin.ViewModels;
using RALNOVIA.UpdateAssistant.Modules.ModuleLogin.Views;
using RALNOVIA.UpdateAssistant.Modules.ModuleManual.Views;
using RALNOVIA.UpdateAssistant.Modules.ModuleModelType.Views;
using RALNOVIA.UpdateAssistant.Modules.ModuleProduct.Views;
using RALNOVIA.UpdateAssistant.Services;
using RALNOVIA.UpdateAssistant.Services.M3;
using RALNOVIA.UpdateAssistant.Services.M8;
using RALNOVIA.UpdateAssistant.Services.M9;
using RALNOVIA.UpdateAssistant.ViewModels.Dialogs;
using RALNOVIA.UpdateAssistant.Views;
using RALNOVIA.UpdateAssistant.Views.Dialogs;

namespace RALNOVIA.UpdateAssistant
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : PrismApplication
    {
        /// <summary>
        /// 先登录：只有登录对话框返回 OK 才创建主窗口；未登录就关闭则退出程序。
        /// 对话框运行时没有其他窗口，所以此间程序只在显式 Shutdown 时退出。
        /// </summary>
        protected override Window CreateShell()
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Prism calls RegisterTypes before CreateShell, so the dialog service, the login
            // dialog and its host window are already in the container here.
            if (!Container.Resolve<ClientDialogService>().ShowViewDialog(ControlNames.DialogLogin))
            {
                Shutdown();
                // No main window is created; the Shutdown request above ends the application.
                return null;
            }
            // Restored only after a successful login, so closing the main window from now on ends
            // the application.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            return Container.Resolve<MainWindow>();
        }

        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // 服务：单例（共享客户端、串口与事件订阅者）
            containerRegistry.RegisterSingleton<ApiService>();
            containerRegistry.RegisterSingleton<OssService>();
            containerRegistry.RegisterSingleton<ClientDialogService>();
            containerRegistry.RegisterSingleton<UsbService>();
            containerRegistry.RegisterSingleton<M8ApiService>();
            containerRegistry.RegisterSingleton<M9ApiService>();
            containerRegistry.RegisterSingleton<M3AdbApiService>();
            containerRegistry.RegisterSingleton<M3BurnerApiService>();

            // 导航视图（视图模型由 ViewModelLocator 按命名找到）
            containerRegistry.RegisterForNavigation<HomeView>(ControlNames.ViewHome);
            containerRegistry.RegisterForNavigation<HomeM3View>(ControlNames.ViewHomeM3);
            containerRegistry.RegisterForNavigation<HomeM8View>(ControlNames.ViewHomeM8);
            containerRegistry.RegisterForNavigation<HomeM9View>(ControlNames.ViewHomeM9);
            containerRegistry.RegisterForNavigation<ProductView>(ControlNames.ViewProduct);
            containerRegistry.RegisterForNavigation<ModelTypeView>(ControlNames.ViewModelType);
            containerRegistry.RegisterForNavigation<AboutView>(ControlNames.ViewAbout);
            containerRegistry.RegisterForNavigation<ManualView>(ControlNames.ViewManual);
            containerRegistry.RegisterForNavigation<FeedbackView>(ControlNames.ViewFeedback);

            // 对话框及承载它们的窗口
            containerRegistry.RegisterDialog<LoginDialogView, LoginDialogViewModel>(ControlNames.DialogLogin);
            containerRegistry.RegisterDialog<MessageDialogView, MessageDialogViewModel>(ControlNames.DialogMessage);
            containerRegistry.RegisterDialog<SetConfigDialogView, SetConfigDialogViewModel>(ControlNames.DialogSetConfig);
            // Registered under a name, so Prism hosts a dialog in this window when that window
            // name is requested.
            containerRegistry.RegisterDialogWindow<DialogBaseWindow>(ControlNames.DialogBaseWindow);
        }
    }
}
