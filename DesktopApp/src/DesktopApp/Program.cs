/*
 * Entry point that starts the WPF App only in the first instance. It sets up logging, runs the
 * app, releases the single-instance registration, and restarts the process if App.ToRestart is set
 * once Run returns.
 */
namespace DesktopApp
{
    using Microsoft.Shell;
    using NLog;
    using System;
    using System.Windows;
    using Application = System.Windows.Forms.Application;

    public class Program
    {
        /// <summary>
        /// Key given to SingleInstance; when InitializeAsFirstInstance returns false for it, Main
        /// exits without running the app.
        /// </summary>
        private const string Unique = "{7F5B1D01-8C02-4BF4-B447-4C5AEA65D57D}";

        [STAThread]
        public static void Main(string[] args)
        {
            if (SingleInstance<DesktopApp.App>.InitializeAsFirstInstance(Unique))
            {
                AppConfig.ConfigureLogger();

                var app = new DesktopApp.App();
                app.InitializeComponent();
                app.ProcessCommandLineArgs(args);
                app.Run();
                SingleInstance<DesktopApp.App>.Cleanup();
                if (app.ToRestart)
                {
                    Application.Restart();
                }
            }
        }

        private static ILogger Logger
        {
            get { return LogManager.GetCurrentClassLogger(); }
        }
    }
}
