namespace Kingdom.Shared;

/// <summary>
/// Admin tool: adds these amounts to the caller's city stores and diamonds.
/// </summary>
public class AdminGiveResourcesRequest
{
    public double Food { get; set; }
    public double Wood { get; set; }
    public double Stone { get; set; }
    public double Iron { get; set; }
    public double Diamonds { get; set; }
}
