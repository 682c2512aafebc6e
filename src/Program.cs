namespace Solrevik;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        if (args.Contains("--service"))
        {
            System.ServiceProcess.ServiceBase.Run(new AgentService());
            return;
        }

        if (NewApp.TryStart(args)) return;

        using var uiMutex = new System.Threading.Mutex(false, @"Local\SolrevikUI");
        bool uiOwned;
        try
        {
            uiOwned = uiMutex.WaitOne(args.Contains("--after-update") ? 15000 : 0);
        }
        catch (System.Threading.AbandonedMutexException)
        {
            // A previous Solrevik UI crashed while holding the mutex. Treat this as a successful restart.
            uiOwned = true;
        }
        if (!uiOwned)
        {
            // Another UI is up — signal it to show the window, then exit (no second tray icon).
            try
            {
                System.Threading.EventWaitHandle.OpenExisting(@"Local\SolrevikShow").Set();
            }
            catch (System.Threading.WaitHandleCannotBeOpenedException)
            {
                // Transient window while the old UI is shutting down; nothing else will show us.
            }
            return;
        }
        using var showEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, @"Local\SolrevikShow");

        ApplicationConfiguration.Initialize();
        Application.Run(new TrayContext(args.Contains("--hidden"), showEvent));
    }
}
