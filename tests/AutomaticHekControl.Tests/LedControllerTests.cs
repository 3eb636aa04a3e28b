/*
 * Checks that LedController turns a blink count into an array of millisecond steps, without
 * touching configuration.
 */
using AutomaticHekControl.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace AutomaticHekControl.Tests;

public class LedControllerTests
{
    [Fact]
    public void BlinkPatternIsOnOffForEachBlinkThenThePause()
    {
        var leds = new LedController(NullLogger<LedController>.Instance, new HekContext(new ConfigurationBuilder().Build()));

        leds.SetDefaultLedBlinkPattern(2);

        // Two blinks give 100 on and 250 off each, then a 1000 pause.
        Assert.Equal(new[] { 100, 250, 100, 250, 1000 }, leds.DefaultLedPattern);
    }
}
