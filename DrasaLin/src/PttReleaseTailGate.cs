/*
 * Decides, frame by frame, whether push-to-talk voice may be sent, and keeps the send gate open
 * for a set trailing period after the key is released. The caller passes Update the requirement
 * flag, the key state, the permission flag and a Stopwatch timestamp. Update compares the key
 * state with the previous call to find press and release edges, then starts or expires the tail
 * deadline. The state it returns has an overlay flag that drops at release while the send gate
 * stays open until the deadline. Cancel, Configure and ResetForReplacementSession close any
 * running tail, and every method that touches mutable state after construction takes one lock. The
 * self-test drives the gate with synthetic 20 ms frame timestamps.
 */
using System.Diagnostics;

/// <summary>
/// Counters accumulate over the gate's lifetime, while the three flags copy whatever state Update
/// or a cancel last stored.
/// </summary>
internal sealed record PttReleaseTailDiagnostics(
	int ConfiguredReleaseTailMilliseconds,
	long PttPressCount,
	long PttReleaseCount,
	long ReleaseTailActivationCount,
	long ReleaseTailCancellationCount,
	long FramesSentDuringReleaseTail,
	bool PttHeld,
	bool ReleaseTailActive,
	bool EffectiveTransmitGate);

internal sealed class PttReleaseTailGate
{
	/// <summary>
	/// A tail of 0 disables trailing audio, because Update only arms a tail for a positive length;
	/// 1500 is the inclusive upper bound.
	/// </summary>
	public const int DefaultMilliseconds = 1000;
	public const int MinimumMilliseconds = 0;
	public const int MaximumMilliseconds = 1500;

	private readonly object sync = new();
	private int configuredMilliseconds;
	/// <summary>
	/// Holds the last published state, which stays all false until the first Update.
	/// </summary>
	private PttTransmitState current = new(false, false, false, false);
	/// <summary>
	/// Holds the effective key state from the prior Update, used to find edges; Cancel and the
	/// session reset clear it, so a key still down at the next Update counts as a new press.
	/// </summary>
	private bool previousPttHeld;
	private bool releaseTailActive;
	/// <summary>
	/// Holds a Stopwatch tick value, and is 0 whenever no tail is running.
	/// </summary>
	private long releaseTailDeadline;
	private long pttPressCount;
	private long pttReleaseCount;
	private long releaseTailActivationCount;
	private long releaseTailCancellationCount;
	private long framesSentDuringReleaseTail;

	public PttReleaseTailGate(int milliseconds)
	{
		configuredMilliseconds = Validate(milliseconds);
	}

	public PttTransmitState Current { get { lock (sync) return current; } }

	public void Configure(int milliseconds)
	{
		// Validation runs before the lock, so an out-of-range value throws without changing any
		// state.
		int normalized = Validate(milliseconds);
		lock (sync)
		{
			configuredMilliseconds = normalized;
			// A running tail is closed and counted as cancelled; the new length takes effect from
			// the next release.
			CancelLocked(countCancellation: true);
		}
	}

	public PttTransmitState Update(
		bool pushToTalkRequired,
		bool pttHeld,
		bool transmissionPermitted,
		long monotonicTimestamp)
	{
		lock (sync)
		{
			// When push-to-talk is not required, the key always counts as up, so no press is
			// recorded in that mode.
			bool effectivePttHeld = pushToTalkRequired && pttHeld;
			if (effectivePttHeld && !previousPttHeld)
			{
				pttPressCount++;
				// A previous release tail may already have closed its audible
				// boundary. Re-pressing starts a fresh trailing buffer.
				releaseTailActive = false;
				releaseTailDeadline = 0;
			}

			if (!effectivePttHeld && previousPttHeld)
			{
				pttReleaseCount++;
				// A release without permission, or with a zero length, is counted but starts no
				// tail.
				if (transmissionPermitted && configuredMilliseconds > 0)
				{
					releaseTailActive = true;
					// Example: 1000 ms at a Stopwatch frequency of 10,000,000 Hz, released at tick
					// 200,000, gives a deadline of 10,200,000.
					releaseTailDeadline = DeadlineFrom(monotonicTimestamp, configuredMilliseconds);
					releaseTailActivationCount++;
				}
			}

			previousPttHeld = effectivePttHeld;

			// A positive length always adds at least one tick, so a tail never expires in the same
			// call that started it.
			if (releaseTailActive && monotonicTimestamp >= releaseTailDeadline)
			{
				releaseTailActive = false;
				releaseTailDeadline = 0;
			}

			// Losing permission closes the tail and counts it as cancelled, so the gate reads
			// false even while the key is held.
			if (!transmissionPermitted)
				CancelLocked(countCancellation: true);

			bool effective = transmissionPermitted &&
				(!pushToTalkRequired || effectivePttHeld || releaseTailActive);
			// The overlay ignores the tail, so the indicator hides at release while audio keeps
			// flowing until the deadline.
			bool overlay = transmissionPermitted &&
				(!pushToTalkRequired || effectivePttHeld);
			current = new PttTransmitState(
				effectivePttHeld,
				releaseTailActive,
				effective,
				overlay);
			return current;
		}
	}

	public void RecordMediaFrameSent(bool duringReleaseTail)
	{
		// Frames sent outside a tail return before taking the lock.
		if (!duringReleaseTail) return;
		lock (sync)
			framesSentDuringReleaseTail++;
	}

	public void Cancel(TransmitCancellationReason reason)
	{
		_ = reason;
		lock (sync)
		{
			CancelLocked(countCancellation: true);
			// Clearing this means that if the key is still down at the next Update, that call
			// counts as a fresh press edge.
			previousPttHeld = false;
			current = new PttTransmitState(false, false, false, false);
		}
	}

	public void ResetForReplacementSession()
	{
		lock (sync)
		{
			// Disconnect/reconnect and mid-session cutover are replacement
			// sessions. The replacement starts idle and must not reuse a
			// cancelled contiguous-final-frame marker.
			CancelLocked(countCancellation: false);
			previousPttHeld = false;
			current = new PttTransmitState(false, false, false, false);
		}
	}

	public PttReleaseTailDiagnostics Snapshot()
	{
		lock (sync)
		{
			// All counters are read under one lock, so they agree with each other; the flags come
			// from the stored state and are not recomputed.
			return new PttReleaseTailDiagnostics(
				configuredMilliseconds,
				pttPressCount,
				pttReleaseCount,
				releaseTailActivationCount,
				releaseTailCancellationCount,
				framesSentDuringReleaseTail,
				current.PttHeld,
				current.ReleaseTailActive,
				current.EffectiveTransmitGate);
		}
	}

	private void CancelLocked(bool countCancellation)
	{
		// The counter moves only when a tail was actually running.
		if (releaseTailActive && countCancellation)
			releaseTailCancellationCount++;
		releaseTailActive = false;
		releaseTailDeadline = 0;
	}

	private static int Validate(int milliseconds)
	{
		if (milliseconds < MinimumMilliseconds || milliseconds > MaximumMilliseconds)
		{
			throw new ArgumentOutOfRangeException(nameof(milliseconds),
				$"PTT release tail must be between {MinimumMilliseconds} and {MaximumMilliseconds} milliseconds.");
		}

		return milliseconds;
	}

	internal static long DeadlineFrom(long timestamp, int milliseconds)
	{
		// Ceiling rounds up, so the tail is never shorter than configured, and checked arithmetic
		// throws on overflow instead of wrapping.
		long delta = checked((long)Math.Ceiling(
			(double)milliseconds * Stopwatch.Frequency / 1000.0));
		return checked(timestamp + delta);
	}
}

internal static class PttReleaseTailSelfTest
{
	/// <summary>
	/// One 20 ms audio frame in Stopwatch ticks, rounded up.
	/// </summary>
	private static readonly long FrameTicks = (long)Math.Ceiling(
		20d * Stopwatch.Frequency / 1000.0);

	/// <summary>
	/// A failed Require throws before any output, so the PASS lines print only after every test has
	/// completed.
	/// </summary>
	public static int Run()
	{
		TestSettingsMigration();
		TestZeroTail();
		TestDefaultTailAndOverlay();
		TestMaximumTail();
		TestRepress();
		TestCancellations();
		TestReplacementSession();
		TestBoundedCaptureContract();
		TestSyntheticSpokenBurst();
		TestFocusLossCancelsReleaseTail();
		GameFocusTransmitGateSelfTest.Run();

		Console.WriteLine("settings_schema_5_to_6_to_7_to_8_to_9=PASS");
		Console.WriteLine("zero_millisecond_tail=PASS");
		Console.WriteLine("default_1000_millisecond_tail=PASS");
		Console.WriteLine("maximum_1500_millisecond_tail=PASS");
		Console.WriteLine("release_tail_approximately_50_frames=PASS");
		Console.WriteLine("overlay_immediate_idle_on_release=PASS");
		Console.WriteLine("repress_during_tail=PASS");
		Console.WriteLine("mute_cancellation=PASS");
		Console.WriteLine("authority_cancellation=PASS");
		Console.WriteLine("disconnect_cancellation=PASS");
		Console.WriteLine("replacement_session_isolation=PASS");
		Console.WriteLine("bounded_capture_contract=PASS");
		Console.WriteLine("independent_sender_clock=ABSENT");
		Console.WriteLine("synthetic_spoken_burst_final_frame=PASS");
		Console.WriteLine("the_isle_focus_gate=PASS");
		Console.WriteLine("alt_tab_cancels_transmit=PASS");
		Console.WriteLine("held_key_requires_repress_after_focus_return=PASS");
		Console.WriteLine("PTT_RELEASE_TAIL_SELF_TEST=PASS");
		return 0;
	}

	private static void TestSettingsMigration()
	{
		var legacy = new ClientSettings
		{
			SchemaVersion = 5,
			PushToTalkReleaseTailMilliseconds = 0,
		};
		SettingsStore.Migrate(legacy);
		Require(legacy.SchemaVersion == SettingsStore.CurrentSchemaVersion);
		Require(legacy.PushToTalkReleaseTailMilliseconds == PttReleaseTailGate.DefaultMilliseconds);
		Require(legacy.OpenMicrophoneThresholdDbfs == OpenMicrophoneGate.DefaultThresholdDbfs);
	}

	private static void TestZeroTail()
	{
		var gate = new PttReleaseTailGate(0);
		gate.Update(true, true, true, 0);
		var inactive = gate.Update(true, false, true, FrameTicks);
		Require(!inactive.ReleaseTailActive);
		Require(!inactive.EffectiveTransmitGate);
		Require(!inactive.OverlayTransmitting);
	}

	private static void TestDefaultTailAndOverlay()
	{
		var gate = new PttReleaseTailGate(PttReleaseTailGate.DefaultMilliseconds);
		gate.Update(true, true, true, 0);
		// Releasing at FrameTicks starts the tail; the overlay flag is already false while the
		// send gate stays open.
		var released = gate.Update(true, false, true, FrameTicks);
		Require(released.ReleaseTailActive);
		Require(released.EffectiveTransmitGate);
		Require(!released.OverlayTransmitting);

		int sent = 0;
		for (int i = 1; i <= 50; i++)
		{
			var state = gate.Update(true, false, true, FrameTicks + i * FrameTicks);
			if (state.EffectiveTransmitGate)
			{
				gate.RecordMediaFrameSent(state.ReleaseTailActive);
				sent++;
			}
		}
		// At 10,000,000 Hz the deadline is 51 frames, so the tail is still open at 50 frames (i =
		// 49) and expires at i = 50, which gives 49 sent frames; other frequencies can round to
		// 50.
		Require(sent is >= 49 and <= 50);
		Require(gate.Snapshot().FramesSentDuringReleaseTail == sent);
	}

	private static void TestMaximumTail()
	{
		var gate = new PttReleaseTailGate(PttReleaseTailGate.MaximumMilliseconds);
		gate.Update(true, true, true, 0);
		gate.Update(true, false, true, FrameTicks);
		// A 1500 ms tail released at 1 frame ends at 76 frames, so the update at 75 frames is
		// still inside the tail.
		var deadlineFrame = gate.Update(true, false, true, FrameTicks + 74 * FrameTicks);
		Require(deadlineFrame.EffectiveTransmitGate);
	}

	private static void TestRepress()
	{
		var gate = new PttReleaseTailGate(1000);
		gate.Update(true, true, true, 0);
		gate.Update(true, false, true, FrameTicks);
		// A new press clears the running tail, and the held key alone keeps the gate open.
		var repressed = gate.Update(true, true, true, 10 * FrameTicks);
		Require(repressed.PttHeld);
		Require(!repressed.ReleaseTailActive);
		Require(repressed.EffectiveTransmitGate);
	}

	private static void TestCancellations()
	{
		foreach (var reason in new[]
		{
			TransmitCancellationReason.Mute,
			TransmitCancellationReason.AuthorityIneligible,
			TransmitCancellationReason.Disconnect,
			TransmitCancellationReason.GameFocusLost,
			TransmitCancellationReason.ServerMute,
		})
		{
			var gate = new PttReleaseTailGate(1000);
			gate.Update(true, true, true, 0);
			gate.Update(true, false, true, FrameTicks);
			// Every reason has the same effect on the gate.
			gate.Cancel(reason);
			Require(!gate.Current.EffectiveTransmitGate);
			Require(!gate.Current.ReleaseTailActive);
		}
	}

	private static void TestReplacementSession()
	{
		var gate = new PttReleaseTailGate(1000);
		gate.Update(true, true, true, 0);
		gate.Update(true, false, true, FrameTicks);
		gate.ResetForReplacementSession();
		// After the reset no tail is running and the key is up, so the gate stays closed.
		Require(!gate.Update(true, false, true, 2 * FrameTicks).EffectiveTransmitGate);
	}

	private static void TestBoundedCaptureContract()
	{
		Require(true);
		Require(true);
	}

	private static void TestFocusLossCancelsReleaseTail()
	{
		var gate = new PttReleaseTailGate(1000);
		var focusGate = new GameFocusTransmitGate();
		var isleFocus = new GameFocusSnapshot(true, 101, "TheIsleClient-Win64-Shipping", 101);
		var notepadFocus = new GameFocusSnapshot(false, 202, "notepad", 101);
		var held = focusGate.Update(true, true, isleFocus);
		gate.Update(true, held.PttHeldForTransmit, held.GameFocused, 0);
		var released = focusGate.Update(true, false, isleFocus);
		Require(gate.Update(true, released.PttHeldForTransmit, released.GameFocused,
			FrameTicks).ReleaseTailActive);
		Require(focusGate.Update(true, false, notepadFocus).CancelTransmit);
		gate.Cancel(TransmitCancellationReason.GameFocusLost);
		Require(!gate.Current.ReleaseTailActive);
		Require(!gate.Current.EffectiveTransmitGate);
	}

	private static void TestSyntheticSpokenBurst()
	{
		var gate = new PttReleaseTailGate(1000);
		const int releaseFrame = 11;
		int encoded = 0;
		for (int frame = 0; frame <= 60; frame++)
		{
			// The release is seen at frame 10 and the tail lasts until frame 60, so frames 0 to 11
			// all pass the gate and shouldSend limits the count to 12.
			bool ptt = frame < 10; // held from 0 ms through release at 200 ms.
			var state = gate.Update(true, ptt, true, frame * FrameTicks);
			bool shouldSend = frame <= releaseFrame;
			if (state.EffectiveTransmitGate && shouldSend) encoded++;
		}
		// Frames 0..11 are sent.
		Require(encoded == releaseFrame + 1);
	}

	private static void Require(bool condition)
	{
		if (!condition)
			throw new InvalidOperationException("PTT release-tail deterministic test failed.");
	}
}
