/*
 * Checks the live interpreter's start with no usable microphone. The permission hint modal must
 * appear, the voice state must stay stopped, the start button must stay enabled, and the balance
 * must remain the shell's starting 100 credits.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using ThaiGameTranslator.Mac.Views.Modes;
using ThaiGameTranslator.Tests.MacServices;

namespace ThaiGameTranslator.Tests.Modes;

[Collection(MacDataFolders.Name)]
public class VoiceModeTests
{
    /// <summary>This machine has no microphone the app may use: the interpreter's start is refused before any credit is reserved.</summary>
    [AvaloniaFact]
    public async Task Live_interpreter_refuses_to_start_without_a_microphone_and_says_so()
    {
        await using var shell = await ModeShell.StartAsync();
        shell.Window.SelectMode("LiveInterpreter");
        var view = shell.View<VoiceModeView>();
        var start = view.FindControl<Button>("StartButton")!;
        // The click is raised as a routed event on the button.
        start.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        var title = shell.Window.FindControl<TextBlock>("HintModalTitle")!;
        Assert.True(await ModeShell.WaitAsync(() => title.Text == "ต้องอนุญาตไมโครโฟน"), shell.LogTail());
        Assert.False(view.TestVoiceState.IsRunning);
        Assert.True(start.IsEnabled);
        // An unchanged balance shows no credit was reserved before the refusal.
        Assert.Equal(100, await shell.Host.TryGetCreditBalanceAsync());
    }
}
