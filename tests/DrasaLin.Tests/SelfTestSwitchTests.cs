/*
 * Starts each listed switch in a fresh client process with no device folder and expects exit code
 * 0 plus the matching NAME=PASS line.
 */
namespace DrasaLin.Tests;

/// <summary>
/// Each self-test switch the client offers, started as a user starts it.
/// </summary>
public class SelfTestSwitchTests
{
    /// <summary>
    /// Each row pairs a command-line switch with the report name it prints.
    /// </summary>
    [Theory]
    [InlineData("--open-microphone-gate-self-test", "OPEN_MICROPHONE_GATE_SELF_TEST")]
    [InlineData("--update-check-self-test", "VOICE_UPDATE_SELF_TEST")]
    [InlineData("--ptt-release-tail-self-test", "PTT_RELEASE_TAIL_SELF_TEST")]
    [InlineData("--udp-self-test", "PRIVATE_VOICE_UDP_FOUNDATION_SELF_TEST")]
    [InlineData("--udp-session-contract-self-test", "PRIVATE_VOICE_UDP_SESSION_CONTRACT_SELF_TEST")]
    [InlineData("--ui-construction-self-test", "VOICE_CONTROLS_UI_CONSTRUCTION_SELF_TEST")]
    public void SelfTestPasses(string switchName, string passLine)
    {
        ClientProcess.AssertPassed(new ClientProcess().Run(switchName), passLine);
    }
}
