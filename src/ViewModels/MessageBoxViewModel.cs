/*
 * Minimal dialog model holding a title and a message. Its CloseCommand asks the view manager it
 * was given to close this same instance.
 */
using System.Windows.Input;
using Resto.Front.Api.LogisticsConnectorPlugin.Commands;
using Resto.Front.Api.LogisticsConnectorPlugin.Services.Interfaces;

namespace Resto.Front.Api.LogisticsConnectorPlugin.ViewModels
{
    public class MessageBoxViewModel : BaseViewModel
    {
        private readonly IViewManager viewManager;

        public ICommand CloseCommand { get; }
        public string Message { get; }

        /// <summary>
        /// Sets nothing, so Message, CloseCommand and the view manager all stay null.
        /// </summary>
        public MessageBoxViewModel()
        {
        }

        public MessageBoxViewModel(
            string title,
            string message,
            IViewManager viewManager)
        {
            this.viewManager = viewManager;
            Title = title;
            Message = message;

            CloseCommand = new RelayCommand(
                _ =>
                {
                    viewManager.Close(this);
                },
                null);
        }
    }
}
