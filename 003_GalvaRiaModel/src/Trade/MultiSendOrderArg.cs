namespace GalvaRia.Model;

/// <summary>
/// An order of one account that belongs to a parent order of a trade group.
/// </summary>
public class MultiSendOrderArg
{
    public BrokerAccount BrokerAccount { get; set; }
    public SendOrderArg SendOrderArg { get; set; }
    public ParentOrder ParentOrder { get; set; }
}
