/*
 * Starts the app: applies Windows Forms defaults, then runs the main window until it closes.
 */
namespace RalraNor
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            ApplicationConfiguration.Initialize();
            System.Windows.Forms.Application.Run(new Form1());
        }
    }
}
