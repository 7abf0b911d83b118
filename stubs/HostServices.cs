// Stand-ins for the host program's services that the plug-in gets from PluginContext: the view
// manager, the log, the licensing service and the plug-in's integration with the host.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Exceptions;

namespace Stubs
{
    /// <summary>
    /// Records what is shown, closed and shown as a dialog; answers its own screen geometry.
    /// </summary>
    public sealed class InMemoryViewManager : IViewManager
    {
        private readonly object sync = new object();

        public (double left, double top, double right, double bottom) ClientRect { get; set; } = (0, 0, 1920, 1080);
        public double ColumnWidth { get; set; } = 100;
        public double DpiScale { get; set; } = 1;

        /// <summary>
        /// The views shown now, with their position.
        /// </summary>
        public Dictionary<object, (double left, double top)> Shown { get; } = new Dictionary<object, (double, double)>();
        public List<object> Dialogs { get; } = new List<object>();
        public List<object> Closed { get; } = new List<object>();

        public void Show(object viewModel, (double left, double top) position)
        {
            lock (sync)
                Shown[viewModel] = position;
        }

        public void ShowDialog(object viewModel)
        {
            lock (sync)
                Dialogs.Add(viewModel);
        }

        public void Close(object viewModel)
        {
            lock (sync)
            {
                Shown.Remove(viewModel);
                Closed.Add(viewModel);
            }
        }

        public (double left, double top, double right, double bottom) GetClientRect() => ClientRect;

        public double GetColumnWidth() => ColumnWidth;

        public double GetDpiScale() => DpiScale;
    }

    /// <summary>
    /// Keeps every line, and writes it to the console when asked to.
    /// </summary>
    public sealed class InMemoryLog : ILog
    {
        private readonly List<string> lines = new List<string>();
        private readonly bool writeToConsole;

        public InMemoryLog(bool writeToConsole = false)
        {
            this.writeToConsole = writeToConsole;
        }

        public IReadOnlyList<string> Lines
        {
            get
            {
                lock (lines)
                    return lines.ToList();
            }
        }

        public void Info(string message) => Add("INFO", message, null);

        public void Warn(string message) => Add("WARN", message, null);

        public void Warn(string message, Exception exception) => Add("WARN", message, exception);

        public void Error(string message) => Add("ERROR", message, null);

        public void Error(string message, Exception exception) => Add("ERROR", message, exception);

        private void Add(string level, string message, Exception exception)
        {
            var line = exception == null ? $"{level} {message}" : $"{level} {message} ({exception.GetType().Name}: {exception.Message})";
            lock (lines)
                lines.Add(line);
            if (writeToConsole)
                Console.WriteLine(line);
        }
    }

    /// <summary>
    /// The licence server is not here: every slot is refused.
    /// </summary>
    public sealed class RefusingLicensingService : ILicensingService
    {
        public IDisposable AcquireSlot(int moduleId, Guid clientId) =>
            throw new InsufficientLicenseException($"No licence slot of module {moduleId} for client {clientId}.");
    }

    public sealed class PluginIntegration : IPluginIntegrationService
    {
        private readonly string configsDirectoryPath;

        public PluginIntegration(string configsDirectoryPath)
        {
            this.configsDirectoryPath = configsDirectoryPath;
        }

        public string GetConfigsDirectoryPath() => configsDirectoryPath;
    }
}
