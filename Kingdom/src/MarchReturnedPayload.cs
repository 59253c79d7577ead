/// <summary>
/// Carries a march's id, surviving and total troops, and gathered resources.
/// </summary>
public class MarchReturnedPayload
{
	public int MarchId { get; set; }
	public int SurvivingTroops { get; set; }
	public int TotalTroops { get; set; }
	public double GatheredResources { get; set; }
}
