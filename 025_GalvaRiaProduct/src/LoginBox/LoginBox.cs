/*
 * Async callback signature that receives a token, a pending login result and optional extra data.
 */
using System.Threading;

namespace GalvaRia.Product.LoginBox
{
    public delegate Task LoginOkHandler(CancellationToken token, Task<bool> isOk, object? extend = null);
}
