/*
 * Keeps one pre-disconnect callback per device object in a shared, locked dictionary, where
 * registering again replaces the earlier handler. RunBeforeDisconnect hands the handler a
 * completion action and waits up to a timeout for it to be called. On a dispatcher thread it pumps
 * a nested frame during the wait, so that thread keeps processing messages meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Threading;

namespace DeviceASDXXXX.Controls
{
    public static class DeviceDisconnectHandlers
    {
        private static readonly Dictionary<object, Action<Action>> _Handlers = new Dictionary<object, Action<Action>>();

        public static void Register(object device, Action<Action> handler)
        {
            if(device == null || handler == null)
            {
                return;
            }

            lock(_Handlers)
            {
                _Handlers[device] = handler;
            }
        }

        public static void Unregister(object device)
        {
            if(device == null)
            {
                return;
            }

            lock(_Handlers)
            {
                _Handlers.Remove(device);
            }
        }

        public static bool RunBeforeDisconnect(object device, TimeSpan timeout)
        {
            Action<Action> handler;

            lock(_Handlers)
            {
                if(device == null || !_Handlers.TryGetValue(device, out handler))
                {
                    // No device or no registered handler means there is nothing to wait for, so
                    // this reports success.
                    return true;
                }
            }

            var completed = new ManualResetEvent(false);
            handler(delegate()
            {
                completed.Set();
            });

            var deadline = DateTime.Now + timeout;

            var dispatcher = Dispatcher.FromThread(Thread.CurrentThread);
            if(dispatcher != null)
            {
                var frame = new DispatcherFrame();
                // Polls every 50 ms at background priority and ends the nested frame once
                // completion is signalled or the deadline passes.
                var timer = new DispatcherTimer(TimeSpan.FromMilliseconds(50), DispatcherPriority.Background, delegate(object sender, EventArgs e)
                {
                    if(completed.WaitOne(0, false) || DateTime.Now > deadline)
                    {
                        frame.Continue = false;
                    }
                }, dispatcher);

                timer.Start();
                Dispatcher.PushFrame(frame);
                timer.Stop();
            }
            else
            {
                // Without a dispatcher, the thread simply blocks until it is signalled or the
                // timeout elapses.
                completed.WaitOne(timeout);
            }

            // True only if the handler called its completion action in time; a timeout yields
            // false.
            return completed.WaitOne(0, false);
        }
    }
}
