using System.Threading;

namespace Cyleno.EMS.Core.Helpers
{
    internal sealed class InterlockedBoolean
    {
        /// <summary>
        /// Holds only 0 or 1, because every write maps a bool; TrySet depends on this when it
        /// derives the expected old value with XOR.
        /// </summary>
        private int m_value;

        public InterlockedBoolean(bool initialValue = false)
        {
            if (initialValue)
                m_value = 1;
        }

        /// <summary>
        /// Get/Set of Value.
        /// </summary>
        public bool Value { get => Thread.VolatileRead(ref m_value) == 1; set => Interlocked.Exchange(ref m_value, value ? 1 : 0); }

        /// <summary>
        /// Try to set new value.
        /// Uses compare and swap pattern.
        /// Would not override the concurrent change.
        /// </summary>
        /// <returns>
        /// Return true if current value of m_value
        /// is opposite to newVal and swap to newVal succeeded.
        /// Return false if current value of m_value is equal to new one
        /// because Interlocked.CompareExchange does not update value if it differs from the comparand.
        /// </returns>
        public bool TrySet(bool newVal) { int a = newVal ? 1 : 0; int b = a ^ 1; return Interlocked.CompareExchange(ref m_value, a, b) == b; }

        /// <summary>
        /// A null instance throws NullReferenceException here instead of converting to false.
        /// </summary>
        public static implicit operator bool(InterlockedBoolean b) => b.Value;

        public override string ToString() => Value.ToString();
    }
}
