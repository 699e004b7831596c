namespace GalvaRia.Model;

/// <summary>
/// A parent order and the ids of the child orders placed for it.
/// </summary>
public class ParentOrder
{
    public string ParentOrderID { get; set; }
    public string GroupID { get; set; }
    public Dictionary<string, string> ChildOrderIDs { get; set; } = new();
}
