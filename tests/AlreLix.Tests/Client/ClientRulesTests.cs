/*
 * Checks client rules that run without a window: which launch intents make a new process ask the
 * running instance to show its UI or come to the foreground itself, how a pairing code is spaced
 * or replaced by a placeholder, how a newer lease from the latest-wins gate cancels an older one,
 * and where settings put temporary files. Each test calls the rule directly and asserts on what it
 * returns.
 */
using AlreLix.Client.Config;
using AlreLix.Client.Services;
using AlreLix.Shared.Enums;
using AlreLix.Shared.Policies;
using AlreLix.Shared.Utils;
using Xunit;

namespace AlreLix.Tests.Client;

/// <summary>Client rules that load without WPF: launch decisions, code format, latest-wins gate, settings.</summary>
public class ClientRulesTests
{
    /// <summary>
    /// The rows show that a background recovery never shows UI. For the other two intents, the new
    /// process either sends ShowUi to the instance already running or comes to the foreground
    /// itself, and never does both.
    /// </summary>
    [Theory]
    [InlineData(ClientLaunchIntent.BackgroundRecovery, false, false, false)]
    [InlineData(ClientLaunchIntent.BackgroundRecovery, true, false, false)]
    [InlineData(ClientLaunchIntent.UserInteractive, false, false, true)]
    [InlineData(ClientLaunchIntent.UserInteractive, true, true, false)]
    [InlineData(ClientLaunchIntent.FirstRunActivation, false, false, true)]
    [InlineData(ClientLaunchIntent.FirstRunActivation, true, true, false)]
    public void LaunchPolicyShowsUiOnlyForInteractiveAndFirstRun(ClientLaunchIntent intent, bool anotherRunning, bool sendShowUi, bool bringToForeground)
    {
        var decision = ClientLaunchPolicy.DecideLaunch(intent, anotherRunning, false);

        Assert.Equal(sendShowUi, decision.SendShowUi);
        Assert.Equal(bringToForeground, decision.BringToForeground);
    }

    /// <summary>
    /// Separators such as the dash and space in the second row are dropped before the remaining
    /// characters are spaced. Both empty and null fall back to the placeholder passed in.
    /// </summary>
    [Theory]
    [InlineData("ABCD1234", "A B C D 1 2 3 4")]
    [InlineData("AB-12 34", "A B 1 2 3 4")]
    [InlineData("", "等待获取")]
    [InlineData(null, "等待获取")]
    public void PairingCodeIsEquallySpacedOrPlaceholder(string? code, string expected)
    {
        Assert.Equal(expected, PairingCodeFormatter.FormatEqualSpacing(code, "等待获取"));
    }

    [Fact]
    public void NewerLeaseCancelsTheOlderOne()
    {
        var gate = new LatestWinsOperationGate();
        using var first = gate.Acquire();
        using var second = gate.Acquire();

        // Acquiring the second lease alone cancels the first one's token and moves the current
        // generation to the second. CancelCurrent then cancels the latest lease as well.
        Assert.True(first.Token.IsCancellationRequested);
        Assert.False(gate.IsCurrent(first.Generation));
        Assert.True(gate.IsCurrent(second.Generation));
        Assert.False(second.Token.IsCancellationRequested);

        gate.CancelCurrent();
        Assert.True(second.Token.IsCancellationRequested);
    }

    [Fact]
    public void SettingsDefaultTempFolderIsUserTemp()
    {
        Assert.Equal(Path.Combine(Path.GetTempPath(), "AlreLix", "tts"), Settings.Load().TempFolder);
    }
}
