using PathRecorder.Common.BRARIBEX;
using System.Windows;

namespace PathRecorder
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs arg)
        {
            base.OnStartup(arg);

            // Queued on the UI thread; runs after OnStartup returns, ahead of the firewall setup.
            Dispatcher.InvokeAsync(() =>
            {
                BRARIBEX3DModelLoader.Init();
            });

            Dispatcher.InvokeAsync(() =>
            {
                BRARIBEXEnableFirewall.Init();
            });
            
        }
    }
}
