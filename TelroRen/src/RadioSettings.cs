/// <summary>
/// Holds the radio's IP address and login credentials, each defaulting to empty.
/// </summary>
public sealed class RadioSettings
{
    public string RadioIp { get; set; } = "";
    public string UserId { get; set; } = "";
    public string Password { get; set; } = "";
}
