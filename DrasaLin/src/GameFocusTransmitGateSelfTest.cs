/// <summary>
/// Runs deterministic checks of GameFocusTransmitGate and GameDetector, and throws on the first
/// failed expectation, which ends the run. Each gate test builds a fresh gate and feeds it a
/// scripted sequence of Update calls. Each call passes two flags and a GameFocusSnapshot from
/// Focus. The test then inspects the returned GameFocusTransmitState or the counters from the
/// gate's Snapshot. Together the sequences fix the expected behaviour: transmit only while the game
/// owns the foreground, cancel when focus is lost, and demand a release and a new press after a
/// cancel or after RequireFreshPress.
/// </summary>
internal static class GameFocusTransmitGateSelfTest
{
    /// <summary>
    /// Runs each test in turn; the first Require that fails throws InvalidOperationException out of
    /// Run, and the tests after it are skipped.
    /// </summary>
    public static void Run()
    {
        TestFocusedPress();
        TestPressOutsideGame();
        TestAltTabDuringPtt();
        TestAltTabDuringReleaseTail();
        TestHeldKeyDoesNotResumeAfterReturn();
        TestExternalSuppressionRequiresRepress();
        TestOpenMicrophoneFocusGate();
        TestKnownEvrimaProcessNames();
    }

    private static void TestFocusedPress()
    {
        var gate = new GameFocusTransmitGate();
        // Both flags are true with the game in the foreground, so the press is expected to count
        // for transmit with no cancellation.
        GameFocusTransmitState state = gate.Update(true, true, Focus(foreground: true, gameProcessId: 101));
        Require(state.GameFocused);
        Require(state.PttHeldForTransmit);
        Require(!state.CancelTransmit);
    }

    private static void TestPressOutsideGame()
    {
        var gate = new GameFocusTransmitGate();
        // A press while another process (id 202) owns the foreground must be refused, counted once
        // as a rejected attempt, and leave the gate waiting for a new press.
        GameFocusTransmitState state = gate.Update(true, true, Focus(foreground: false, gameProcessId: 101));
        Require(!state.PttHeldForTransmit);
        Require(state.FreshPressRequired);
        Require(gate.Snapshot().PttAttemptsRejectedWhileUnfocused == 1);
    }

    private static void TestAltTabDuringPtt()
    {
        var gate = new GameFocusTransmitGate();
        gate.Update(true, true, Focus(foreground: true, gameProcessId: 101));
        // The key stays held but focus moves away, so the transmit already under way is expected
        // to be cancelled and counted once.
        GameFocusTransmitState state = gate.Update(true, true, Focus(foreground: false, gameProcessId: 101));
        Require(state.CancelTransmit);
        Require(!state.PttHeldForTransmit);
        Require(state.FreshPressRequired);
        Require(gate.Snapshot().FocusLossCancellationCount == 1);
    }

    private static void TestAltTabDuringReleaseTail()
    {
        var gate = new GameFocusTransmitGate();
        gate.Update(true, true, Focus(foreground: true, gameProcessId: 101));
        gate.Update(true, false, Focus(foreground: true, gameProcessId: 101));
        // The second flag is already false while the first stays true; losing focus in this phase
        // must still cancel, but without setting FreshPressRequired.
        GameFocusTransmitState state = gate.Update(true, false, Focus(foreground: false, gameProcessId: 101));
        Require(state.CancelTransmit);
        Require(!state.FreshPressRequired);
    }

    private static void TestHeldKeyDoesNotResumeAfterReturn()
    {
        var gate = new GameFocusTransmitGate();
        gate.Update(true, true, Focus(foreground: true, gameProcessId: 101));
        gate.Update(true, true, Focus(foreground: false, gameProcessId: 101));
        // Focus returns while the key is still held; transmit must stay off until a call with the
        // second flag false is followed by one with it true.
        GameFocusTransmitState returned = gate.Update(true, true, Focus(foreground: true, gameProcessId: 101));
        Require(!returned.PttHeldForTransmit);
        Require(returned.FreshPressRequired);

        gate.Update(true, false, Focus(foreground: true, gameProcessId: 101));
        GameFocusTransmitState repressed = gate.Update(true, true, Focus(foreground: true, gameProcessId: 101));
        Require(repressed.PttHeldForTransmit);
        Require(!repressed.FreshPressRequired);
    }

    private static void TestExternalSuppressionRequiresRepress()
    {
        var gate = new GameFocusTransmitGate();
        gate.Update(true, true, Focus(foreground: true, gameProcessId: 101));
        // Forces the same repress rule as focus loss, here while the game stays focused the whole
        // time.
        gate.RequireFreshPress();
        GameFocusTransmitState continuedHold = gate.Update(true, true, Focus(foreground: true, gameProcessId: 101));
        Require(!continuedHold.PttHeldForTransmit);
        Require(continuedHold.FreshPressRequired);

        gate.Update(true, false, Focus(foreground: true, gameProcessId: 101));
        GameFocusTransmitState repressed = gate.Update(true, true, Focus(foreground: true, gameProcessId: 101));
        Require(repressed.PttHeldForTransmit);
        Require(!repressed.FreshPressRequired);
    }

    private static void TestOpenMicrophoneFocusGate()
    {
        var gate = new GameFocusTransmitGate();
        // With both flags false the result still reports GameFocused, which follows the foreground
        // alone.
        Require(!gate.Update(false, false, Focus(foreground: false, gameProcessId: 101)).GameFocused);
        Require(gate.Update(false, false, Focus(foreground: true, gameProcessId: 101)).GameFocused);
    }

    private static void TestKnownEvrimaProcessNames()
    {
        // Both shipping executable names must match, and an unrelated process name must not.
        Require(GameDetector.IsKnownTheIsleProcessName("TheIsleClient-Win64-Shipping"));
        Require(GameDetector.IsKnownTheIsleProcessName("TheIsle-Win64-Shipping"));
        Require(!GameDetector.IsKnownTheIsleProcessName("Discord"));
    }

    private static GameFocusSnapshot Focus(bool foreground, int gameProcessId)
    {
        // The game process id stays fixed; out of the foreground, the foreground process becomes
        // id 202 named notepad, so focus loss is modelled as a different process and not just a
        // false flag.
        return new GameFocusSnapshot(
            foreground,
            foreground ? gameProcessId : 202,
            foreground ? "TheIsleClient-Win64-Shipping" : "notepad",
            gameProcessId);
    }

    private static void Require(bool condition)
    {
        if (!condition)
        {
            throw new InvalidOperationException("The Isle focus-gate deterministic test failed.");
        }
    }
}
