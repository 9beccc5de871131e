using Avalonia;
using Avalonia.Headless;
using LorviLor;
using LorviLor.Tests;

[assembly: AvaloniaTestApplication(typeof(TestAppBuilder))]

namespace LorviLor.Tests
{
    // O App do programa, na plataforma headless do Avalonia
    public static class TestAppBuilder
    {
        /// <summary>
        /// Uses the real App, so App.axaml loads, but no desktop lifetime means no window is
        /// created automatically.
        /// </summary>
        public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}
