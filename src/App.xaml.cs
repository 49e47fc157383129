/*
 * Queues two Init calls on the UI dispatcher once base startup has run, and stops the logger
 * before base exit handling.
 */
using PathRecorder.Common;
using PathRecorder.Common.BRARIBEX;
using System.Windows;

namespace PathRecorder
{
    public partial class App : Application
    {
        private const string TAG = "App";
        private readonly LoggerAPI logger = new LoggerAPI(TAG);

        protected override void OnStartup(StartupEventArgs arg)
        {
            base.OnStartup(arg);

            // InvokeAsync queues each call instead of running it at once, so OnStartup returns
            // first and both Init calls later run on the UI thread in the order queued.
            Dispatcher.InvokeAsync(() =>
            {
                BRARIBEX3DModelLoader.Init();
            });

            Dispatcher.InvokeAsync(() =>
            {
                BRARIBEXEnableFirewall.Init();
            });
            
        }

        /// <summary>
        /// Ends the logger's thread, so the process ends with its last window.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            logger.Exit();
            base.OnExit(e);
        }
    }
}
