using System;

namespace DRAVOLIN.Core;

/// <summary>
/// The first-match walkthrough's data — the words, in order, and the step timing.
/// The sequence runs locally, and the state lives with the screen that reads it.
/// </summary>
public static class FirstStepsRules
{
    /// <summary>Four steps.</summary>
    public const int Count = 4;

    /// <summary>
    /// A step that is not done after this many seconds on it moves on unfinished.
    /// </summary>
    public const float SkipSeconds = 150f;

    /// <summary>How long a met step shows DONE before the next one.</summary>
    public const float DoneSeconds = 3f;

    /// <summary>
    /// Not before this many seconds into the match.
    /// </summary>
    public const float StartDelay = 14f;

    /// <summary>
    /// The heading: {0} is the step's 1-based number, {1} the count.
    /// </summary>
    public const string Title = "FIRST STEPS {0} / {1}";
    /// <summary>"DONE" in place of the number while a finished step reads its three seconds.</summary>
    public const string DoneTitle = "DONE";

    /// <summary>
    /// The send-off when the last step ends.
    /// </summary>
    public const string MsgFinished = "That is the basics. The guide (F1) has the rest – good hunting.";

    /// <summary>
    /// What one step tells a player, or null for a step out of range. {0} is a key's name.
    /// </summary>
    public static string Text(bool marshal, int step)
    {
        // A step outside the chosen list gives null, which the caller has to handle.
        string[] lines = marshal ? Marshal : Gunslinger;
        return step < 0 || step >= lines.Length ? null : lines[step];
    }

    /// <summary>The gunman's four steps: open the map · take a point · take an escort · hit an enemy.</summary>
    public static readonly string[] Gunslinger =
    {
        "Open the big map with {0}: your team's sectors are green, the enemy's red. Close it the same way.",
        "Take a point: stand in the ring of a sawmill, a mine or a ranch until the bar under your crosshair is full.",
        "Take an escort: next to your own deputies tap {0} and they ride with you.",
        "Hit an enemy: LMB shoots, RMB aims down the sights.",
    };

    /// <summary>The Marshal's four steps.</summary>
    public static readonly string[] Marshal =
    {
        "Pick a charter with 1, 2 or 3 – it shapes your whole match.",
        "Build a Saloon – your gunmen are hired there.",
        "Hire your first gunman at the Saloon.",
        "Take a point: select your gunmen and right-click a sawmill or a mine. They hold it and it pays you.",
    };
}

/// <summary>
/// What <see cref="FirstSteps.Tick"/> reports for a frame.
/// </summary>
public enum FirstStepEvent
{
    /// <summary>Nothing to report this frame.</summary>
    None,

    /// <summary>The condition was met: show DONE and start its three seconds.</summary>
    Done,

    /// <summary>
    /// Time ran out with the condition still unmet: the step moves on unfinished.
    /// </summary>
    Skipped,

    /// <summary>The last one ended: the walkthrough is over (<see cref="FirstSteps.Finished"/>).</summary>
    Finished,
}

/// <summary>
/// The walkthrough as a value: which step is on, how long it has been on without being done,
/// and the DONE beat of a met one. The condition and whether the opening delay is over are the
/// caller's to measure and hand over.
/// </summary>
public sealed class FirstSteps
{
    private float _onStep;     // seconds this step has been on and not done.
    private float _doneFor;    // seconds its DONE has been up.

    /// <summary>0-based index of the step on (or just done) — <see cref="FirstStepsRules.Count"/> once the walk is over.</summary>
    public int Step { get; private set; }

    /// <summary>True once every step has been done or has timed out.</summary>
    public bool Finished => Step >= FirstStepsRules.Count;

    /// <summary>True while the current step is showing its DONE beat.</summary>
    public bool ShowingDone { get; private set; }

    /// <summary>
    /// The step count to persist: a met step still showing DONE already counts as completed.
    /// </summary>
    public int Saved => ShowingDone ? Step + 1 : Step;

    /// <summary>Fresh walkthrough, or — with <paramref name="startStep"/> — a resumed one.
    /// Clamped to 0..<see cref="FirstStepsRules.Count"/>.</summary>
    public FirstSteps(int startStep = 0) => Step = Math.Max(0, Math.Min(FirstStepsRules.Count, startStep));

    /// <summary>
    /// Advance one frame: <paramref name="met"/> is whether the current step's condition holds,
    /// <paramref name="dt"/> the game's seconds since last frame. The DONE beat is timed on its own clock.
    /// </summary>
    public FirstStepEvent Tick(bool met, float dt)
    {
        // Once finished, every tick is None. A negative dt is ignored so neither clock runs
        // backwards.
        if (Finished || dt < 0f) return FirstStepEvent.None;

        // While DONE shows, met is not read. Only the DONE clock advances.
        if (ShowingDone)
        {
            _doneFor += dt;
            // The beat ends once a full 3 seconds have passed.
            if (_doneFor < FirstStepsRules.DoneSeconds) return FirstStepEvent.None;
            ShowingDone = false;
            // Moving on after DONE reports None, except after the last step, where it reports
            // Finished.
            return Next() ? FirstStepEvent.Finished : FirstStepEvent.None;
        }

        // Met is tested before the skip timer, so a step met on the frame it would time out still
        // counts as Done.
        if (met)
        {
            ShowingDone = true;
            _doneFor = 0f;
            return FirstStepEvent.Done;
        }

        _onStep += dt;
        // After 150 s unmet, the step is skipped. On the last step, Finished replaces Skipped.
        if (_onStep < FirstStepsRules.SkipSeconds) return FirstStepEvent.None;
        return Next() ? FirstStepEvent.Finished : FirstStepEvent.Skipped;
    }

    /// <summary>Move to the next step (or out of the walk); both clocks start over.</summary>
    private bool Next()
    {
        // Tick returns early once finished, so Step never passes Count.
        Step++;
        _onStep = 0f;
        _doneFor = 0f;
        return Finished;
    }
}
