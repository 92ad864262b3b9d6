/*
 * Calls each handler of a multicast delegate in turn, running it on its target's own thread when
 * that target is an ISynchronizeInvoke requiring it, and returns one result.
 */
using System;
using System.ComponentModel;

namespace Branevan.Extensions
{
    public static class DelegateExtensions
    {
        public static Object RaiseEvent(this MulticastDelegate multicastDelegate, params object[] args)
        {
            // Holds the result of the last handler that returned without throwing; stays null for
            // a null delegate.
            Object obj = null;
            if (multicastDelegate != null)
            {
                Delegate[] invocationList = multicastDelegate.GetInvocationList();
                foreach (Delegate handler in invocationList)
                {
                    // A throwing handler is skipped so later handlers still run.
                    try
                    {
                        var syncer = handler.Target as ISynchronizeInvoke;
                        if (syncer != null && syncer.InvokeRequired)
                        {
                            // EndInvoke blocks until the target's thread has run the handler.
                            obj = syncer.EndInvoke(syncer.BeginInvoke(handler, args));
                        }
                        else
                        {
                            obj = handler.DynamicInvoke(args);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return obj;
        }
    }
}
