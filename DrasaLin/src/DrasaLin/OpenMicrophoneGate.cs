/*
 * Decides, one audio frame at a time, whether open-microphone transmission is live, based on the
 * input level in dBFS. OpenMicrophoneGate keeps its attack counter, open flag, release-hold
 * deadline and counters under one lock. Update is called per frame with a rising timestamp
 * (Stopwatch ticks in the self-test) and returns a new state record. Configure, Cancel and
 * ResetForReplacementSession close the gate at once, and Snapshot reports the counters together
 * with the last returned state. OpenMicrophoneGateSelfTest drives the gate with 20 ms frames and
 * throws on the first mismatch.
 */
using System.Diagnostics;

namespace DrasaLin;

internal sealed record OpenMicrophoneGateDiagnostics(int ThresholdDbfs,int AttackFrames,int ReleaseHoldMilliseconds,int HysteresisDb,long ActivationCount,long ReleaseHoldActivationCount,long CancellationCount,bool EffectiveTransmitGate,bool AttackPending,bool ReleaseHoldActive);

internal sealed class OpenMicrophoneGate
{
    public const int MinimumThresholdDbfs=-60;
    public const int MaximumThresholdDbfs=-20;
    public const int DefaultThresholdDbfs=-42;
    public const int RequiredAttackFrames=2;
    public const int ReleaseHoldMilliseconds=250;
    public const int HysteresisDb=4;

    private readonly object sync=new();
    private int thresholdDbfs;
    private int consecutiveAttackFrames;
    private bool open;
    private bool releaseHoldActive;
    private long releaseHoldDeadline;
    private long activationCount;
    private long releaseHoldActivationCount;
    private long cancellationCount;
    /// <summary>
    /// Starts closed with the level at the floor; Snapshot copies its flags, so it always reflects
    /// the most recent Update or cancellation.
    /// </summary>
    private OpenMicrophoneGateState current=new(false,false,false,MinimumThresholdDbfs);

    public OpenMicrophoneGate(int threshold)
    {
        thresholdDbfs=Validate(threshold);
    }

    public void Configure(int threshold)
    {
        int candidate=Validate(threshold);
        lock(sync)
        {
            // An unchanged threshold returns early, so an open gate stays open and no cancellation
            // is counted.
            if(thresholdDbfs==candidate)return;
            thresholdDbfs=candidate;
            // A real threshold change closes the gate and counts a cancellation if anything was in
            // progress.
            CancelLocked(true);
        }
    }

    public OpenMicrophoneGateState Update(bool enabled,bool transmissionPermitted,double levelDbfs,long monotonicTimestamp)
    {
        // Keeps the level within -60..0, so -80 is treated and reported as -60.
        double level=Math.Clamp(levelDbfs,MinimumThresholdDbfs,0);
        lock(sync)
        {
            // Disabled or not permitted closes the gate on this same frame, but unlike
            // CancelLocked the returned state carries the measured level.
            if(!enabled||!transmissionPermitted)
            {
                CancelLocked(true);
                current=new OpenMicrophoneGateState(false,false,false,level);
                return current;
            }
            if(!open)
            {
                // The level must reach the threshold on consecutive calls, and one quieter frame
                // restarts the count; at -42, two frames at -40 open the gate on the second.
                if(level>=thresholdDbfs)consecutiveAttackFrames++;else consecutiveAttackFrames=0;
                if(consecutiveAttackFrames>=RequiredAttackFrames)
                {
                    open=true;consecutiveAttackFrames=0;releaseHoldActive=false;releaseHoldDeadline=0;activationCount++;
                }
            }
            else
            {
                // An open gate releases only below threshold minus 4, which is -46 at the default,
                // so -45 keeps it open with no hold.
                double releaseThreshold=thresholdDbfs-HysteresisDb;
                if(level>=releaseThreshold)
                {
                    releaseHoldActive=false;releaseHoldDeadline=0;
                }
                else if(!releaseHoldActive)
                {
                    // The first quiet frame starts the hold and fixes its deadline; later quiet
                    // frames leave that deadline unchanged.
                    releaseHoldActive=true;releaseHoldDeadline=PttReleaseTailGate.DeadlineFrom(monotonicTimestamp,ReleaseHoldMilliseconds);releaseHoldActivationCount++;
                }
                else if(monotonicTimestamp>=releaseHoldDeadline)
                {
                    // Closes only on a quiet frame at or after the deadline, because a louder
                    // frame before then clears the hold.
                    open=false;releaseHoldActive=false;releaseHoldDeadline=0;consecutiveAttackFrames=0;
                }
            }
            // AttackPending is reported only while the gate is closed and part of the way through
            // the attack count.
            current=new OpenMicrophoneGateState(open,!open&&consecutiveAttackFrames>0,releaseHoldActive,level);
            return current;
        }
    }

    public void Cancel(TransmitCancellationReason reason)
    {
        lock(sync)CancelLocked(true);
    }

    public void ResetForReplacementSession()
    {
        // Clears the gate like Cancel but leaves cancellationCount unchanged.
        lock(sync)CancelLocked(false);
    }

    public OpenMicrophoneGateDiagnostics Snapshot()
    {
        lock(sync)
        {
            return new(thresholdDbfs,RequiredAttackFrames,ReleaseHoldMilliseconds,HysteresisDb,activationCount,releaseHoldActivationCount,cancellationCount,current.EffectiveTransmitGate,current.AttackPending,current.ReleaseHoldActive);
        }
    }

    private void CancelLocked(bool countCancellation)
    {
        // Counts only when something was active, so repeated cancels on an idle gate do not raise
        // the count.
        if(countCancellation&&(open||releaseHoldActive||consecutiveAttackFrames>0))cancellationCount++;
        consecutiveAttackFrames=0;open=false;releaseHoldActive=false;releaseHoldDeadline=0;
        current=new OpenMicrophoneGateState(false,false,false,MinimumThresholdDbfs);
    }

    private static int Validate(int threshold)
    {
        if(threshold<MinimumThresholdDbfs||threshold>MaximumThresholdDbfs)throw new ArgumentOutOfRangeException(nameof(threshold),"Open-microphone gate threshold must be between -60 and -20 dBFS.");
        return threshold;
    }
}

internal static class OpenMicrophoneGateSelfTest
{
    /// <summary>
    /// 20 ms in Stopwatch ticks, rounded up; at 10,000,000 Hz this is 200,000 ticks.
    /// </summary>
    private static readonly long FrameTicks=(long)Math.Ceiling(20.0*Stopwatch.Frequency/1000.0);

    public static int Run()
    {
        TestAttackAndThreshold();
        TestHysteresisAndReleaseHold();
        TestImmediateCancellation();
        TestThresholdConfiguration();
        Console.WriteLine("open_mic_two_frame_attack=PASS");
        Console.WriteLine("open_mic_250ms_release_hold=PASS");
        Console.WriteLine("open_mic_4db_hysteresis=PASS");
        Console.WriteLine("open_mic_focus_loss_cancellation=PASS");
        Console.WriteLine("open_mic_threshold_range=PASS");
        Console.WriteLine("OPEN_MICROPHONE_GATE_SELF_TEST=PASS");
        return 0;
    }

    private static void TestAttackAndThreshold()
    {
        var gate=new OpenMicrophoneGate(OpenMicrophoneGate.DefaultThresholdDbfs);
        var first=gate.Update(true,true,-40,0);
        Require(!first.EffectiveTransmitGate&&first.AttackPending);
        Require(gate.Update(true,true,-40,FrameTicks).EffectiveTransmitGate);
    }

    private static void TestHysteresisAndReleaseHold()
    {
        var gate=new OpenMicrophoneGate(OpenMicrophoneGate.DefaultThresholdDbfs);
        gate.Update(true,true,-40,0);gate.Update(true,true,-40,FrameTicks);
        // -45 is above the -46 release level, so the gate stays open without starting a hold.
        var held=gate.Update(true,true,-45,2*FrameTicks);
        Require(held.EffectiveTransmitGate&&!held.ReleaseHoldActive);
        // -50 starts the hold at frame 3; frames 4 to 15 must stay open, and frame 16, 260 ms
        // later, must close.
        var holding=gate.Update(true,true,-50,3*FrameTicks);
        Require(holding.EffectiveTransmitGate&&holding.ReleaseHoldActive);
        for(int frame=4;frame<16;frame++)Require(gate.Update(true,true,-50,frame*FrameTicks).EffectiveTransmitGate);
        Require(!gate.Update(true,true,-50,16*FrameTicks).EffectiveTransmitGate);
    }

    private static void TestImmediateCancellation()
    {
        var gate=new OpenMicrophoneGate(OpenMicrophoneGate.DefaultThresholdDbfs);
        gate.Update(true,true,-35,0);gate.Update(true,true,-35,FrameTicks);
        gate.Cancel(TransmitCancellationReason.GameFocusLost);
        Require(!gate.Snapshot().EffectiveTransmitGate);
        // With transmission not permitted, the gate must stay closed even at a loud level.
        Require(!gate.Update(true,false,-35,2*FrameTicks).EffectiveTransmitGate);
    }

    private static void TestThresholdConfiguration()
    {
        var gate=new OpenMicrophoneGate(OpenMicrophoneGate.MinimumThresholdDbfs);
        gate.Configure(OpenMicrophoneGate.MaximumThresholdDbfs);
        Require(gate.Snapshot().ThresholdDbfs==OpenMicrophoneGate.MaximumThresholdDbfs);
    }

    private static void Require(bool condition)
    {
        // Throws on the first failure, so Run prints no PASS lines after a failed check.
        if(!condition)throw new InvalidOperationException("Open-microphone gate deterministic test failed.");
    }
}
