/*
 * Starts the Avalonia application: it loads the XAML and, under a classic desktop lifetime, opens
 * MainWindow. It also builds one static configuration. appsettings.json must be present in the
 * base directory or Build throws. Environment variables are added after it, so they override
 * matching JSON keys.
 */
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using LorviLor.Views;
using Microsoft.Extensions.Configuration;

namespace LorviLor
{
    public partial class App : Application
    {
        // Lida uma vez: appsettings.json ao lado do executável e depois as variáveis de ambiente
        public static IConfiguration Configuration { get; } = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json")
            .AddEnvironmentVariables()
            .Build();

        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                desktop.MainWindow = new MainWindow();

            base.OnFrameworkInitializationCompleted();
        }
    }
}
