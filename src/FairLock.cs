using System.Threading;

namespace Velderen.UCR10
{
    // Mutex.WaitOne doesn't promise FIFO. Ticket lock: takes are handed to waiters in the
    // order they arrived, unlike a Monitor.
    internal sealed class FairLock
    {
        private readonly object gate = new object();
        private long next;
        private long serving;

        public void Enter()
        {
            lock (gate)
            {
                // Tickets are taken under the gate, so each one is unique and they follow arrival
                // order.
                long ticket = next++;
                while (ticket != serving)
                {
                    Monitor.Wait(gate);
                }
            }
        }

        public void Exit()
        {
            lock (gate)
            {
                serving++;
                // PulseAll, not Pulse: only the holder of the next ticket may proceed, and Pulse
                // could wake a different waiter.
                Monitor.PulseAll(gate);
            }
        }
    }
}
