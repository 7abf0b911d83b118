using System;
using System.Windows.Input;
using Resto.Front.Api.LogisticsConnectorPlugin.Commands;
using Resto.Front.Api.LogisticsConnectorPlugin.Localization;

namespace Resto.Front.Api.LogisticsConnectorPlugin.ViewModels
{
    /// <summary>
    /// The banner shown over the delivery order edit screen. A click is counted by BannerService and
    /// opens the instruction.
    /// </summary>
    public class BannerViewModel : BaseViewModel
    {
        public event EventHandler BannerClicked;

        public string Text => UIResources.OneSyncBannerText;

        public ICommand ClickCommand { get; }

        public BannerViewModel(IViewManager viewManager, ILog log)
        {
            ClickCommand = new RelayCommand(
                _ =>
                {
                    log.Info("Banner clicked.");
                    BannerClicked?.Invoke(this, EventArgs.Empty);
                    viewManager.ShowDialog(new MessageBoxViewModel(UIResources.OneSyncInstructionTitle, UIResources.OneSyncInstruction, viewManager));
                },
                null);
        }
    }
}
