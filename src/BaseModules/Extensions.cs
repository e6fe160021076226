/*
 * Offers string and list helpers, plus a wrapper for a RIGOL DM3058E multimeter reached over VISA.
 * The wrapper sends one SCPI measure query per call and parses the reply as a number.
 */
using NationalInstruments.Visa;

namespace TestRig2.BaseModules;

internal static class Extensions
{
    /// <summary>
    /// Reads with a 1-based index: for "abc", index 1 gives 'a' and index 4, past the end, gives
    /// '\0'.
    /// </summary>
    public static char GetPascalIndex(this string data, int index)
    {
        if (index > data.Length) return '\0';
        return data[index-1];
    }
    
    /// <summary>
    /// Splits into pieces of chunkSize characters with a shorter last piece: "abcdefg" by 3 yields
    /// "abc", "def", "g".
    /// </summary>
    public static IEnumerable<string> AsChunks(this string str, int chunkSize)
    {
        for (int i = 0; i < str.Length; i += chunkSize)
            yield return str.Substring(i, Math.Min(chunkSize, str.Length - i));
    }

    public static IEnumerable<List<T>> AsChunks<T>(this List<T> values, int chunkSize)
    {
        for (int i = 0; i < values.Count; i += chunkSize)
        {
            yield return values.Skip(i).Take(chunkSize).ToList();
        }
    }
}

internal class RIGOL_DM3058E
{
    public enum SignalTypes
    {
        VoltageAC,
        VoltageDC,
        CurrentAC,
        CurrentDC,
        Resistance,
        Frequency
    }

    private MessageBasedSession device;
    
    
    public RIGOL_DM3058E(string name)
    {
        ResourceManager rm = new ResourceManager();
        device = (MessageBasedSession)rm.Open(name);
    }
    
    /// <summary>
    /// Opens the first resource that the VISA manager finds for the pattern USB?*.
    /// </summary>
    public static RIGOL_DM3058E Open(string name)
    {
        ResourceManager rm = new ResourceManager();
        var r = rm.Find("USB?*").ToList();
        return new RIGOL_DM3058E(r.FirstOrDefault());
    }
    
    public double Measure(SignalTypes type)
    {
        string measure = type switch
        {
            SignalTypes.VoltageDC => "VOLTage:DC?",
            SignalTypes.VoltageAC => "VOLTage:AC?",
            SignalTypes.CurrentDC => "CURRent:DC?",
            SignalTypes.CurrentAC => "CURRent:AC?",
            SignalTypes.Resistance => "RESistance?",
            SignalTypes.Frequency => "FREQuency?",
            _ => throw new NotImplementedException()
        };
        // For VoltageDC the query sent is ":MEASure:VOLTage:DC?"; the ASCII reply has its newlines
        // removed and is parsed with invariant culture, so a decimal point is expected.
        string cmd = ":MEASure:" + measure;
        device?.RawIO.Write(cmd);
        byte[] b = device?.RawIO.Read() ?? new byte[1];
        string result = System.Text.Encoding.ASCII.GetString(b).Replace("\n", string.Empty);
        return double.Parse(result, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
    }
}
