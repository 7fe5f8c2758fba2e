using System;
using System.Collections;
using Cyleno.EMS.Core.Helpers;
using Cyleno.EMS.Common.Utils;



namespace Cyleno.EMS.Core.ClientAPI
{
    /// <summary>
    /// The main purpose/idea of magic numbers is simple -
    /// each number is unique among the numbers currently in use
    /// and is returned to the pool when it is disposed.
    /// </summary>
    internal class UniqueNumberGenerator
    {
        /// <summary>
        /// One allocated number from the generator's pool, in the range 1 to 1000, held until
        /// disposed or finalized.
        /// </summary>
        internal sealed class MagicNumber : IMagucNumber, IDisposable
        {
            private UniqueNumberGenerator UniqueNumberGen;
            private readonly InterlockedBoolean disposed = new InterlockedBoolean(false);
            private readonly int Number;

            internal MagicNumber(UniqueNumberGenerator generator)
            {
                this.UniqueNumberGen = generator;
                this.Number = -1;
                // The scan and the claim of a free bit happen under one lock, so two threads can
                // never take the same slot.
                lock (UniqueNumberGen.m_bits.SyncRoot)
                {
                    int i;
                    for (i = 0; i < UniqueNumberGen.m_bits.Count; i++)
                    {
                        if (!UniqueNumberGen.m_bits[i])
                        {
                            UniqueNumberGen.m_bits[i] = true;
                            // Numbers are one-based, so slot 0 gives 1 and slot 999 gives 1000;
                            // the value 0 is never handed out.
                            Number = i + 1;
                            break;
                        }
                    }
                }
                // All 1000 slots are in use, so construction fails and no number is returned.
                if (this.Number == -1)
                    throw new InvalidOperationException();
            }

            #region Implementation of IMagucNumber
            public int Num
            {
                get
                {
                    // Reading a disposed number throws, because its slot may already belong to
                    // another holder.
                    CheckNotDisposed();
                    return Number;
                }
            }
            #endregion

            #region Overrided Methods

            /// <summary>
            /// Calculates hashcode for Magic number as a number itself
            /// Useful for fast access to hash table
            /// </summary>
            public override int GetHashCode()
            {
                // Because this reads Num, hashing a disposed number throws
                // ObjectDisposedException.
                return Num;
            }

            /// <summary>
            /// Returns pure number only, just use it ;)
            /// </summary>
            public override string ToString()
            {
                return Num.ToString();
            }

            /// <summary>
            /// Compares just the numbers ;)
            /// </summary>
            public override bool Equals(object obj)
            {
                // Assumes obj is a MagicNumber; any other type or a null reference throws here
                // rather than returning false.
                return ((MagicNumber)obj).Num == this.Num;
            }

            #endregion

            #region Object Disposing

            private void CheckNotDisposed()
            {
                if (disposed.Value)
                    throw new ObjectDisposedException(GetType().FullName);
            }

            /// <summary>
            /// At object destructor make sure you are DISPOSED!
            /// </summary>
            ~MagicNumber()
            {
                // Ensures the slot returns to the pool even if Dispose was never called.
                this.Dispose(false);
            }

            /// <summary>
            /// See IDisposable implementation list.
            /// </summary>
            private void Dispose(bool disposing)
            {
                //only dispose once!
                if (disposed.TrySet(true))
                {
                    //we didn't destroy this object yet.
                    if (disposing)
                    {
                        //release all managed resources.
                        GC.SuppressFinalize(this);
                    }
                    //release all unmanaged resources.
                    if (this.Number > 0)
                    {
                        // The finalizer also takes this lock, so release stays consistent with
                        // allocation on other threads.
                        lock (UniqueNumberGen.m_bits.SyncRoot)
                        {
                            UniqueNumberGen.m_bits[this.Number - 1] = false;
                        }
                    }
                }
            }

            /// <summary>
            /// Returns the number to the pool.
            /// </summary>
            public void Dispose()
            {
                // Exceptions from releasing the slot are swallowed, so Dispose never throws to the
                // caller.
                try
                {
                    this.Dispose(true);
                }
                catch (Exception)
                {
                }
            }
            #endregion
        }

        private static UniqueNumberGenerator instance = null;
        private static object Lock = new object();

        /// <summary>
        /// A simple singleton access method
        /// </summary>
        public static UniqueNumberGenerator Instance
        {
            get
            {
                // Creation is locked so that only one generator, and therefore one shared pool,
                // exists per process.
                lock (Lock)
                {
                    if (instance == null)
                        instance = new UniqueNumberGenerator();

                    return instance;
                }
            }
        }

        /// <summary>
        /// One bit per number: bit i set means number i + 1 is in use.
        /// </summary>
        private BitArray m_bits;


        /// <summary>
        /// all internal variables were initialized.
        /// </summary>
        private UniqueNumberGenerator()
        {
            // just usually private constructor
            m_bits = new BitArray(1000, false);
        }

        /// <summary>
        /// Gets a new unique number.
        /// </summary>
        public IMagucNumber GenerateUniqueNumber()
        {
            // Each call claims a fresh slot; the caller must dispose the result to free it.
            return new MagicNumber(this);
        }
    }

}
