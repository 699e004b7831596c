using System;
using System.Runtime.InteropServices;

namespace GalvaRia.Product.Push;

public sealed partial class MacApplePushRegistrar
{
    /// <summary>
    /// Adds the two APNs token callbacks to the application delegate's class. A class that already
    /// got them from an earlier call counts as installed.
    /// </summary>
    private static unsafe bool InstallRegistrationCallbacks(nint delegateClass)
    {
        if (s_registrationDelegateClass == delegateClass)
        {
            return true;
        }

        bool tokenAdded = class_addMethod(
            delegateClass,
            Sel("application:didRegisterForRemoteNotificationsWithDeviceToken:"),
            (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, nint, void>)&OnDeviceTokenNative,
            "v@:@@");
        bool errorAdded = class_addMethod(
            delegateClass,
            Sel("application:didFailToRegisterForRemoteNotificationsWithError:"),
            (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, nint, void>)&OnRegistrationErrorNative,
            "v@:@@");
        if (!tokenAdded || !errorAdded)
        {
            return false;
        }

        s_registrationDelegateClass = delegateClass;
        return true;
    }

    /// <summary>
    /// Adds userNotificationCenter:didReceiveNotificationResponse:withCompletionHandler: to the
    /// application delegate's class, once per class.
    /// </summary>
    private static unsafe bool InstallNotificationResponseCallback(nint delegateClass)
    {
        if (s_notificationResponseDelegateClass == delegateClass)
        {
            return true;
        }

        if (!class_addMethod(
                delegateClass,
                Sel("userNotificationCenter:didReceiveNotificationResponse:withCompletionHandler:"),
                (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, nint, nint, void>)&OnNotificationResponseNative,
                "v@:@@@?"))
        {
            return false;
        }

        s_notificationResponseDelegateClass = delegateClass;
        return true;
    }

    /// <summary>
    /// Builds, once, the global block handed to requestAuthorizationWithOptions:completionHandler:.
    /// Its invoke function is OnAuthorizationCompletedNative; the block and its descriptor live in
    /// unmanaged memory for the life of the process. Returns zero when the block class is missing.
    /// </summary>
    private static unsafe nint EnsureAuthorizationCompletionBlock()
    {
        lock (AuthorizationBlockLock)
        {
            if (s_authorizationCompletionBlock != nint.Zero)
            {
                return s_authorizationCompletionBlock;
            }

            nint globalBlockClass = dlsym(dlopen(LibSystem, RtldLazy), "_NSConcreteGlobalBlock");
            if (globalBlockClass == nint.Zero)
            {
                return nint.Zero;
            }

            nint descriptor = Marshal.AllocHGlobal(sizeof(BlockDescriptor));
            *(BlockDescriptor*)descriptor = new BlockDescriptor
            {
                Reserved = 0,
                Size = (nuint)sizeof(BlockLiteral)
            };

            nint block = Marshal.AllocHGlobal(sizeof(BlockLiteral));
            *(BlockLiteral*)block = new BlockLiteral
            {
                Isa = globalBlockClass,
                Flags = BlockIsGlobal,
                Reserved = 0,
                Invoke = (nint)(delegate* unmanaged[Cdecl]<nint, byte, nint, void>)&OnAuthorizationCompletedNative,
                Descriptor = descriptor
            };

            s_authorizationBlockDescriptor = descriptor;
            s_authorizationCompletionBlock = block;
            return block;
        }
    }

    /// <summary>Calls the system's void(^)(void) completion block; a zero block is skipped.</summary>
    private static unsafe void InvokeCompletionHandler(nint completionHandler)
    {
        if (completionHandler == nint.Zero)
        {
            return;
        }

        nint invoke = ((BlockLiteral*)completionHandler)->Invoke;
        if (invoke != nint.Zero)
        {
            ((delegate* unmanaged[Cdecl]<nint, void>)invoke)(completionHandler);
        }
    }
}
