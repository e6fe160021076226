namespace TestRig2;

/// <summary>
/// Must follow 0 to 2.
/// </summary>
public enum BasicSignalType
{
    Pulse,
    Voltage,
    Current
};

/// <summary>
/// Possible input types.
/// </summary>
public enum InputType
{
    Analog,
    Pulse
};

/// <summary>
/// The type of conversion.
/// </summary>
public enum ConversionType
{
    DC,
    RMS,
    Calibration,
};

public enum ConversionSpeed
{
    Standard,
    Fast,
    Ultra
};

/// <summary>
/// CreateNewFile iterates over every member, so each new member needs a sweep in GetSweepStandard.
/// </summary>
public enum InputSignalType
{
    LowVoltage,
    MediumVoltage,
    HighVoltage,
    LowCurrent,
    MediumCurrent,
    HighCurrent,
};

/// <summary>
/// Possible output types.
/// </summary>
public enum OutputType
{
    Analog,
    Frequency,
    Pulses
};

public enum PulseType
{
    Hz,
    PulsesPerSecond,
    PulsesPerMinute,
    PulsesPerHour
};

public enum ProgramErrors 
{
    None,
    InputValuesNotDifferent,
    OutputValuesNotDifferent,
    ErrorSendingData
};

public enum CalibrationData
{
    InputLowVoltage,
    InputMediumVoltage,
    InputHighVoltage,
    InputLowCurrent,
    InputMediumCurrent,
    InputHighCurrent,
    InputPulse,
    
    OutputVoltage,
    OutputCurrent,
    OutputPulse
}
