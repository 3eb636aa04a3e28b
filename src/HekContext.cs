namespace AutomaticHekControl;

/// <summary>
/// The gate's hardware: each LED is a Linux LED class device whose brightness file takes "1" or "0".
/// The paths come from the "Leds" section of the configuration.
/// </summary>
public class HekContext
{
    private readonly IConfiguration configuration;

    public HekContext(IConfiguration configuration)
    {
        this.configuration = configuration;
    }

    public void SetMiddleLed(bool on) => SetLed("Middle", on);

    public void SetDefaultLed(bool on) => SetLed("Default", on);

    public void SetAlternateLed(bool on) => SetLed("Alternate", on);

    private void SetLed(string led, bool on)
    {
        File.WriteAllText(configuration[$"Leds:{led}"]!, on ? "1" : "0");
    }
}
