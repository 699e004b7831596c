/*
 * Forwards pushed data responses to Pushed subscribers. Only responses that implement
 * IDataResponse are passed on. If a handler throws, the exception is caught and logged with the
 * subscription's push key and subscription string, so it does not reach the caller.
 */
using System;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.QuoteCore.Protocols;

namespace GalvaRia.QuoteCenter.Protocols
{
    public class DataPushJob : ProtocolPushJob, IPushJob<IDataResponse>
    {
        public event PushedEventHandler<IDataResponse> Pushed;

        #region 数据处理

        public override void RaisePushedEvent(DataResponse data_response)
        {
            try
            {
                if (data_response is IDataResponse dr)
                {
                    Pushed?.Invoke(this, dr);
                }
            }
            catch (Exception e)
            {
                LogHelper.Quote.LogError($"【推送处理程序报错】pushKey:{Subscription?.PushKey} SubscriptionString:{Subscription?.SubscriptionString} \r\n                    {e.Message}\\r\\n{e.StackTrace}");
            }
        }

        #endregion 数据处理

        public override void Stop()
        {
            base.Stop();
            // Pushed is cleared after the base stop, which detaches every subscriber so that later
            // pushes reach no handler.
            Pushed = null;
        }
    }
}
