/*
 * InvokeFutureHelper raises the static FutureHelper event with a command argument for any
 * subscribers, and does nothing when none are attached. A new argument defaults to SendMessage
 * with an empty MessageArg array.
 */
namespace GalvaRia.Business
{
    public static class ConsoleEvents
    {
        public static event Action<FutureHelperCommandArg> FutureHelper;
        public static void InvokeFutureHelper(FutureHelperCommandArg arg)
        {
            FutureHelper?.Invoke(arg);
        }
    }
    public class FutureHelperCommandArg
    {
        public FutureCommandType CommandType { get; set; } = FutureCommandType.SendMessage;
        public EventTypes EventType { get; set; }
        public Action<object> EventAction { get; set; }
        public object[] MessageArg { get; set; } = [];
        public CommandMessageType MessageType { get; set; }
    }
}
