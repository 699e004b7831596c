/*
 * Sets the role a component plays in security linkage: none, sender, receiver or both.
 */
namespace GalvaRia.Interface.Selection;

public enum SecuritySelectionRole
{
    /// <summary>不参与证券联动。</summary>
    None,

    /// <summary>只作为证券选择源。</summary>
    Sender,

    /// <summary>只接收其它源派发来的证券选择。</summary>
    Receiver,

    /// <summary>既是选择源，也是选择接收方。</summary>
    SenderReceiver,
}
