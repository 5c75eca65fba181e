/// <summary>
/// Help topic. Matches holds lookup terms, and Steps holds the instructions in order.
/// </summary>
public class GuidanceTopic
{
    public string Id { get; set; }
    public string Title { get; set; }
    public string Section { get; set; }
    public string[] Matches { get; set; }
    public string[] Steps { get; set; }
}
