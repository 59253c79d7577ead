/// <summary>
/// Names the two chat tabs: World as 0 and Alliance as 1.
/// </summary>
public enum ChatUnreadTab
{
    World = 0,
    Alliance = 1,
}
