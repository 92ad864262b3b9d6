/*
 * Shared static helpers: joining byte arrays eagerly or lazily, packing an IPv4 endpoint into six
 * bytes and back, defaults that turn null into empty, one-shot delayed callbacks on a timer, and
 * raising a multicast delegate handler by handler. ToEPButeArray writes the address bytes and then
 * a two-byte port in machine order, and IPEndPointFromBytes reads four address bytes and then that
 * port, so the two must agree on this layout. Logger delivers its entries through Raise, and Raise
 * logs handler failures back through Logger except when the failing delegate is a logger one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Threading;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Net.Sockets;

namespace dorroTix
{
    public static class Helper
    {        
        public delegate void stateArgCallbackFunctionWithArg(object arg);
        public delegate void noArgCallbackFunction();

        /// <summary>
        /// Copies the arrays in argument order into one array sized to their total length; a null
        /// element throws when the lengths are summed. Example: {1,2} and {3} give {1,2,3}.
        /// </summary>
        public static byte[] CombineByteArrays(params byte[][] arrays)
        {
            byte[] CombinedArray = new byte[arrays.Sum( x=> x.Length)];

            int index = 0;

            foreach (var array in arrays)
            {
                Buffer.BlockCopy(array, 0, CombinedArray, index, array.Length); 
                index += array.Length;
            }

            return CombinedArray;
        }

        /// <summary>
        /// Gives the same result as CombineByteArrays but can be called as an extension on an array
        /// of arrays.
        /// </summary>
        public static byte[] Combine(this byte[][] arrays)
        {
            byte[] CombinedArray = new byte[arrays.Sum(x => x.Length)];

            int index = 0;

            foreach (var array in arrays)
            {
                Buffer.BlockCopy(array, 0, CombinedArray, index, array.Length);
                index += array.Length;
            }

            return CombinedArray;
        }

        /// <summary>
        /// Lazy: nothing is read until the result is enumerated, so changes made to the arrays
        /// before then show up in the output.
        /// </summary>
        public static IEnumerable<byte> CombineByteArraysAsEnumerable(params byte[][] arrays)
        {
            foreach (var array in arrays)
            {
                foreach (var i in array)
                {
                    yield return i;
                }
            }
        }

        public static IEnumerable<byte> CombineAsEnumerable(this byte[][] arrays)
        {
            foreach (var array in arrays)
            {
                foreach (var i in array)
                {
                    yield return i;
                }
            }
        }

        public static byte[] ToEPButeArray(this IPEndPoint EP)
        {            
            if (EP == null) return new byte[6];

            return Combine(new byte[][]
                               {
                                   EP.Address.GetAddressBytes(),
                                   BitConverter.GetBytes((ushort)EP.Port)
                               });

        }

        /// <summary>
        /// Needs six bytes from startIndex; the port is read at startIndex + 4 in machine order,
        /// matching ToEPButeArray.
        /// </summary>
        public static IPEndPoint IPEndPointFromBytes(byte[] buff, int startIndex = 0)
        {
            IPAddress Address = new IPAddress(buff.Skip(startIndex).Take(4).ToArray());
            UInt16 Port = BitConverter.ToUInt16(buff, startIndex + 4);

            return new IPEndPoint(Address, Port);
        }

        public static string EmptyIfNull(this string str)
        {
            if (str == null) return String.Empty;

            return str;
        }
        
        public static byte[] EmptyIfNull(this byte[] bytes)
        {
            if (bytes == null) return new byte[0];
            
            return bytes;
        }

        /// <summary>
        /// Runs function once, on a thread-pool timer thread, after the delay, and does not block
        /// the caller.
        /// </summary>
        public static void Delay(int milliseconds, noArgCallbackFunction function)
        {
            Timer timer = null;
            // The timer is created stopped (Timeout.Infinite) so the callback cannot fire before
            // timer is assigned; Change then starts it with period -1, which means a single
            // firing.
            timer = new Timer(
                arg =>
                    {
                        // Disposed before function runs, so the timer is released even if function
                        // throws.
                        timer.Dispose();
                        function();
                    }, null, Timeout.Infinite, -1);
            timer.Change(milliseconds, -1);
        }

        public static void Delay(int milliseconds, stateArgCallbackFunctionWithArg function, object Arg)
        {
            Timer timer = null;
            timer = new Timer(
                arg =>
                {
                    timer.Dispose();
                    function(arg);
                }, Arg, Timeout.Infinite, -1);
            timer.Change(milliseconds, -1);
        }

        

        /// <summary>
        /// Calls each handler in turn and returns the last value a handler returned without
        /// throwing, or null if none did or the delegate is null.
        /// </summary>
        public static object Raise(this MulticastDelegate multicastDelegate, params object[] args)
        {
            object returnValue = null;
            if (multicastDelegate != null)
            {
                foreach (Delegate d in multicastDelegate.GetInvocationList())
                {
                    try
                    {
                        // A handler whose target is an ISynchronizeInvoke that needs invoking runs
                        // on that target's thread, and the caller waits for it through EndInvoke.
                        ISynchronizeInvoke syncInvoke = (d.Target as ISynchronizeInvoke);
                        if ((syncInvoke != null) && (syncInvoke.InvokeRequired))
                        {
                            returnValue = syncInvoke.EndInvoke(syncInvoke.BeginInvoke(d, args));
                        }
                        else
                        {
                            returnValue = d.DynamicInvoke(args);
                        }
                    }
                    catch (System.Exception e)
                    {
                        // Each handler's exception is caught so later handlers still run. Failures
                        // of LoggerWrite delegates are not logged, because logging goes back
                        // through the same event and could repeat the failure.
                        if (!(multicastDelegate is Logger.LoggerWrite))
                            Logger.WriteLogEntry("Helper.Raise", e.Message);
                    }
                }
            }
            return returnValue;
        }
    }
}
