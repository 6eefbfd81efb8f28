namespace RenreNor;

internal static class Program
{
    /// <summary>
    /// Windows Forms requires a single-threaded apartment for dialogs and the clipboard.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}

internal static class ApplicationConfiguration
{
    /// <summary>
    /// This must run before any window is created. SetCompatibleTextRenderingDefault throws if a
    /// window already exists.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
#if NET
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
    }
}
