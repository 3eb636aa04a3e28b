/*
 * Drives three LEDs through the setters of the HekContext service, each from an array of
 * millisecond durations. Callers swap in a pattern through the Set methods, and each swap resets
 * that LED's step index. ExecuteAsync runs one loop per LED concurrently. Each loop reads its
 * pattern and index properties by reflection, switches the LED and waits. It advances the index
 * under the same lock that the setters take.
 */
namespace AutomaticHekControl.Services;

public class LedController : BackgroundService
{
    private readonly ILogger<LedController> logger;

    private readonly HekContext hekContext;

    // Held while a pattern is swapped and while the loop moves the index on, so neither undoes the other.
    private readonly object patternLock = new();

    public LedController(ILogger<LedController> logger, HekContext hekContext)
    {
        this.logger = logger;
        this.hekContext = hekContext;
    }

    /// <summary>
    /// Builds on/off pairs followed by one pause, so with the defaults nrOfBlinks 2 gives [100,
    /// 250, 100, 250, 1000], whose length is 2*2+1 = 5. Zero blinks gives just [pauseDuration],
    /// which the loop treats as steady on when positive and off when zero.
    /// </summary>
    public void SetMiddleLedBlinkPattern(int nrOfBlinks, int onDuration = 100, int offDuration = 250, int pauseDuration = 1_000)
    {
        var pattern = new int[nrOfBlinks * 2 + 1];
        for (var i = 0; i < nrOfBlinks; i++) 
        {
            pattern[i * 2] = onDuration; 
            pattern[i * 2 + 1] = offDuration; 
        }
        pattern[nrOfBlinks * 2] = pauseDuration;
        
        SetMiddleLedPattern(pattern);
    }

    public void SetMiddleLedOn()
    {
        // The loop reads a single positive entry as steady on and never uses its value as a delay.
        SetMiddleLedPattern(new[] { 1 });
    }

    public void SetMiddleLedOff()
    {
        // The loop reads an empty pattern as off.
        SetMiddleLedPattern(Array.Empty<int>());
    }

    public void SetMiddleLedPattern(int[] pattern)
    {
        // Setting the index and the array together under the lock keeps the loop from pairing the
        // old index with the new pattern.
        lock (patternLock)
        {
            NextMiddleLedPatternIndex = 0;
            MiddleLedPattern = pattern;
        }
    }

    /// <summary>
    /// Builds the same layout as SetMiddleLedBlinkPattern, for the default LED.
    /// </summary>
    public void SetDefaultLedBlinkPattern(int nrOfBlinks, int onDuration = 100, int offDuration = 250, int pauseDuration = 1_000)
    {
        var pattern = new int[nrOfBlinks * 2 + 1];
        for (var i = 0; i < nrOfBlinks; i++) 
        {
            pattern[i * 2] = onDuration; 
            pattern[i * 2 + 1] = offDuration; 
        }
        pattern[nrOfBlinks * 2] = pauseDuration;
        
        SetDefaultLedPattern(pattern);
    }

    public void SetDefaultLedOn()
    {
        SetDefaultLedPattern(new[] { 1 });
    }

    public void SetDefaultLedOff()
    {
        SetDefaultLedPattern(Array.Empty<int>());
    }

    public void SetDefaultLedPattern(int[] pattern)
    {
        lock (patternLock)
        {
            NextDefaultLedPatternIndex = 0;
            DefaultLedPattern = pattern;
        }
    }

    /// <summary>
    /// Builds the same layout as SetMiddleLedBlinkPattern, for the alternate LED.
    /// </summary>
    public void SetAlternateLedBlinkPattern(int nrOfBlinks, int onDuration = 100, int offDuration = 250, int pauseDuration = 1_000)
    {
        var pattern = new int[nrOfBlinks * 2 + 1];
        for (var i = 0; i < nrOfBlinks; i++) 
        {
            pattern[i * 2] = onDuration; 
            pattern[i * 2 + 1] = offDuration; 
        }
        pattern[nrOfBlinks * 2] = pauseDuration;
        
        SetAlternateLedPattern(pattern);
    }

    public void SetAlternateLedOn()
    {
        SetAlternateLedPattern(new[] { 1 });
    }

    public void SetAlternateLedOff()
    {
        SetAlternateLedPattern(Array.Empty<int>());
    }

    public void SetAlternateLedPattern(int[] pattern)
    {
        lock (patternLock)
        {
            NextAlternateLedPatternIndex = 0;
            AlternateLedPattern = pattern;
        }
    }

    /// <summary>
    /// Gives the pattern step that the loop plays next. Setters reset it to 0, and GenericLedTask
    /// advances it through reflection.
    /// </summary>
    public int NextMiddleLedPatternIndex { get; private set; }
    /// <summary>
    /// Holds step durations in milliseconds, where even indices light the LED and odd ones darken
    /// it. Null, the starting value, means off.
    /// </summary>
    public int[]? MiddleLedPattern { get; private set; }

    public int NextDefaultLedPatternIndex { get; private set; }
    public int[]? DefaultLedPattern { get; private set; }

    public int NextAlternateLedPatternIndex { get; private set; }
    public int[]? AlternateLedPattern { get; private set; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Delay(500);
        
        // The three loops run together until stopping, and each is tied to its properties only by
        // the nameof strings passed here.
        await Task.WhenAll(
            GenericLedTask(stoppingToken, nameof(MiddleLedPattern), nameof(NextMiddleLedPatternIndex), b => hekContext.SetMiddleLed(b)),
            GenericLedTask(stoppingToken, nameof(DefaultLedPattern), nameof(NextDefaultLedPatternIndex), b => hekContext.SetDefaultLed(b)),
            GenericLedTask(stoppingToken, nameof(AlternateLedPattern), nameof(NextAlternateLedPatternIndex), b => hekContext.SetAlternateLed(b))
            );
    }

    private async Task GenericLedTask(CancellationToken stoppingToken, string ledPatternPropName, string nextLedPatternIndexPropName, Action<bool> setLed)
    {
        // The lookup by name finds these properties because they are public.
        var ledPatternProp = this.GetType().GetProperty(ledPatternPropName);
        var nextLedPatternIndexProp = this.GetType().GetProperty(nextLedPatternIndexPropName);
        while (!stoppingToken.IsCancellationRequested)
        {
            var ledPattern = (int[]?)ledPatternProp!.GetValue(this);
            var nextLedPatternIndex = (int)nextLedPatternIndexProp!.GetValue(this)!;

            // Off and steady-on states poll every 100 ms, so a newly set pattern takes effect
            // within about that time.
            if (ledPattern is null || ledPattern.Length == 0 || ledPattern.Length == 1 && ledPattern[0] == 0)
            {
                setLed(false);
                await Task.Delay(100, stoppingToken);
                continue;
            }
            
            if (ledPattern.Length == 1 && ledPattern[0] > 0)
            {
                setLed(true);
                await Task.Delay(100, stoppingToken);
                continue;
            }

            // Wrapping here starts the pattern again after its last step.
            if (nextLedPatternIndex >= ledPattern.Length)
            {
                nextLedPatternIndex = 0;
            }

            // For [100, 250, 100, 250, 1000], index 1 is odd, so the LED stays dark for 250 ms.
            setLed(nextLedPatternIndex % 2 == 0);

            // A stop request throws out of this delay, which ends the loop.
            await Task.Delay(ledPattern[nextLedPatternIndex], stoppingToken);

            // A pattern swapped in during the delay keeps the index its setter reset.
            lock (patternLock)
            {
                // The check compares references, so even an array with equal contents set during
                // the delay counts as new, and the index stays at the 0 its setter wrote.
                if (ledPatternProp.GetValue(this) == ledPattern)
                {
                    nextLedPatternIndex++;
                    nextLedPatternIndexProp.SetValue(this, nextLedPatternIndex);
                }
            }
        }
    }
}
