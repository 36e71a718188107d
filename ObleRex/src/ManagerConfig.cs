/// <summary>
/// Holds configurable settings with defaults for port, key, printer, host and mode.
/// </summary>
internal class ManagerConfig {
    public int Port = 8088;
    public string ApiKey = "";
    public string Printer = "EPSON L3250 Series";
    public string Host = "";
    public string Mode = "A4";
}
