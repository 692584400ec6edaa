/*
 * Holds a mutable snapshot of a radio's settings and readings, and defines two interfaces: one for
 * controlling the radio and one for receiving spectrum scope data. A radio implementation exposes
 * its current RadioState through State and raises StateChanged with a RadioState. The control
 * methods return nothing, so their effect can only be observed through that state and event.
 * Spectrum data arrives through events once StartSpectrumScope has been called.
 */
namespace TelroRen;

/// <summary>
/// Every property has a public setter, so any holder of an instance can change it. Only
/// FrequencyHz, Mode and Connected are non-nullable; they start at 0, "---" and false, and every
/// other property starts as null.
/// </summary>
public sealed class RadioState
{
    public long FrequencyHz { get; set; }
    public string Mode { get; set; } = "---";
    public bool Connected { get; set; }
    public int? SMeter { get; set; }
    public int? RfPower { get; set; }
    public int? RfPowerSetting { get; set; }
    public int? MicGainSetting { get; set; }
    public int? MainAfGain { get; set; }
    public int? MainRfGain { get; set; }
    public int? MainSquelch { get; set; }
    public int? SubAfGain { get; set; }
    public int? SubRfGain { get; set; }
    public int? SubSquelch { get; set; }
    public int? DigiSelShift { get; set; }
    public int? NotchPosition { get; set; }
    public int? NotchWidth { get; set; }
    public int? MonitorLevel { get; set; }
    public bool? DigiSelEnabled { get; set; }
    public bool? AutoNotchEnabled { get; set; }
    public bool? ManualNotchEnabled { get; set; }
    public bool? MonitorEnabled { get; set; }
    public bool? SplitEnabled { get; set; }
    public bool? DualwatchEnabled { get; set; }
    public bool? SubSelected { get; set; }
    public int? Antenna { get; set; }
    public bool? RxAntennaEnabled { get; set; }
    public int? Preamp { get; set; }
    public int? AttenuatorDb { get; set; }
    public bool? IpPlusEnabled { get; set; }
    public int? AgcSpeed { get; set; }
    public bool? VoxEnabled { get; set; }
    public bool? CompressorEnabled { get; set; }
    public bool? Transmitting { get; set; }
    public bool? TunerEnabled { get; set; }
    public bool? NoiseBlankerEnabled { get; set; }
    public bool? NoiseReductionEnabled { get; set; }
    public int? Swr { get; set; }
    public int? Alc { get; set; }
    public int? Comp { get; set; }
    public int? Voltage { get; set; }
    public int? Current { get; set; }
    public int? Temperature { get; set; }
    public int? Pbt1 { get; set; }
    public int? Pbt2 { get; set; }
    public int? ReceiveFilter { get; set; }
    public int? ApfSetting { get; set; }
    public bool? TpfEnabled { get; set; }
    public int? KeySpeedLevel { get; set; }
    public int? CwPitchLevel { get; set; }
    public int? RitOffsetHz { get; set; }
    public bool? RitEnabled { get; set; }
    public bool? DeltaTxEnabled { get; set; }
}

/// <summary>
/// Being IDisposable, each implementation must be disposed by whoever owns it.
/// </summary>
public interface IIcom7300Radio : IDisposable
{
    /// <summary>
    /// Handlers receive a RadioState, but the interface does not say whether it is the same object
    /// as State.
    /// </summary>
    event Action<RadioState> StateChanged;
    RadioState State { get; }

    /// <summary>
    /// Because this method has no return value, callers see its results only through State and
    /// StateChanged.
    /// </summary>
    void QueryIcom7300All();

    void SetPower(bool on);
    void SetTransmit(bool on);
    void SetTunerEnabled(bool on);
    void SetVoxEnabled(bool on);
    void SetAttenuatorDb(int db);
    void SetPreamp(int value);
    void SetManualNotchEnabled(bool on);
    void SetNoiseBlankerEnabled(bool on);
    void SetNoiseReductionEnabled(bool on);
    void SetRitEnabled(bool on);
    void SetDeltaTxEnabled(bool on);
    void ClearRitDeltaTxOffset();
    void SetRitDeltaTxOffset(int hz);
    void SetSplit(bool on);
    void SelectVfoA();
    void SelectVfoB();
    void SetMemoryMode();
    void SetMode(string mode);
    void SetReceiveFilter(int filter);
    void SetFrequency(long hz);
    void SetMainAfGain(int value);
    void SetPbt1(int value);
    void SetPbt2(int value);
    void SetRfPowerSetting(int value);
}

public interface ISpectrumScopeProvider
{
    /// <summary>
    /// Each sweep is delivered as an int array. The range event carries two long values that the
    /// interface leaves unnamed.
    /// </summary>
    event Action<int[]> SpectrumSweepReceived;
    event Action<long, long> SpectrumRangeChanged;
    void StartSpectrumScope();
}
