namespace ReviewBench;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Updater.CleanUpAfterUpdate();
        Application.Run(new MainForm());
    }
}
