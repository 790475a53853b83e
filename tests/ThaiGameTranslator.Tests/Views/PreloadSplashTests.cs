/*
 * Connects MacStartupCoordinator.StepReported to MacPreloadWindow.ApplyProgress and reports steps
 * one by one. The checks read row symbols: ● running, ✓ success, ! warning, × error and ○ not yet
 * reported. The status line follows the most recent step.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using ThaiGameTranslator.Mac;
using ThaiGameTranslator.Mac.Services.Account;

namespace ThaiGameTranslator.Tests.Views;

public class PreloadSplashTests
{
    [AvaloniaFact]
    public void Splash_follows_the_startup_steps_and_never_rewinds_a_row()
    {
        var splash = new MacPreloadWindow();
        var coordinator = new MacStartupCoordinator();
        coordinator.StepReported += splash.ApplyProgress;
        splash.Show();
        string Text(string name) => splash.FindControl<TextBlock>(name)!.Text ?? "";

        coordinator.Report("license", StartupStepState.Running);
        Assert.Equal("●", Text("LicenseState"));
        coordinator.Report("license", StartupStepState.Success, "license ok");
        coordinator.Report("credits", StartupStepState.Running);
        // Reporting the credits step leaves the license row at ✓ rather than resetting it, while
        // the status line moves to the credits text.
        Assert.Equal("✓", Text("LicenseState"));
        Assert.StartsWith("ตรวจสอบเครดิตและแพ็กเกจ", Text("StatusText"));

        coordinator.Report("ocr_engine", StartupStepState.Warning, "helper missing");
        Assert.Equal("!", Text("OcrState"));
        // A warning shows its own status text rather than the step's title.
        Assert.Equal("กำลังเตรียม OCR ต่อในพื้นหลัง...", Text("StatusText"));

        coordinator.Report("account", StartupStepState.Error, "API error");
        Assert.Equal("×", Text("AccountState"));
        // The open-app row stays pending until ReportOpenApp is called, even after an error
        // elsewhere.
        Assert.Equal("○", Text("OpenAppState"));
        coordinator.ReportOpenApp();
        Assert.Equal("✓", Text("OpenAppState"));
    }
}
