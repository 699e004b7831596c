using System;
using System.Runtime.InteropServices;

namespace GalvaRia.CompositeControl
{
    /// <summary>
    /// Answers WebKit's open-panel completion block.
    /// </summary>
    internal sealed partial class GalvaRiaMacWebFilePicker
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void CompletionBlockInvoke(IntPtr block, IntPtr urls);

        /// <summary>
        /// Calls the completion block with an NSArray of file URLs, or nil (IntPtr.Zero) when the
        /// panel was cancelled. The block's invoke pointer follows its isa pointer and two 32-bit
        /// fields.
        /// </summary>
        private static void InvokeCompletion(IntPtr completion, IntPtr urls)
        {
            if (completion == IntPtr.Zero)
            {
                return;
            }

            var invoke = Marshal.ReadIntPtr(completion, IntPtr.Size + sizeof(int) * 2);
            Marshal.GetDelegateForFunctionPointer<CompletionBlockInvoke>(invoke)(completion, urls);
        }
    }
}
