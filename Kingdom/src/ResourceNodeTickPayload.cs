/// <summary>
/// Holds a resource node's id and its current resource amount.
/// </summary>
public class ResourceNodeTickPayload
{
	public int NodeId { get; set; }
	public double CurrentResources { get; set; }
}
