/*
 * Routes debug text either to a replaceable IDebugAssistant sink or, when none is set, to the
 * Windows debugger output through OutputDebugString. The three public WriteLine overloads format
 * the message with its arguments and take a category name from the category argument. They then
 * hand both to the private writer, and any error raised along the way is swallowed. Because they
 * are marked Conditional("DEBUG"), calls to them are left out of calling code compiled without the
 * DEBUG symbol.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;

namespace Cyleno.EMS.Common.Logging
{
    public interface IDebugAssistant
    {
        void WriteLine( string message );
    }

    public static class DebugTrace
    {
        /// <summary>
        /// Replaced atomically by SetDebugAssistant and read once into a local by the private
        /// WriteLine, so a concurrent swap cannot change it between the null check and the call.
        /// </summary>
        private static IDebugAssistant DebugAssistant;

        #region Methods
        [DllImport( @"kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, BestFitMapping = true )]
        static extern void OutputDebugString( [MarshalAs( UnmanagedType.LPTStr )] string message );


        public static void SetDebugAssistant( IDebugAssistant debugAssistant )
        {
            Interlocked.Exchange( ref DebugAssistant, debugAssistant );
        }

        [Conditional( "DEBUG" )]
        public static void WriteLine( ITid category, string msg, params object[] args )
        {
            try
            {
                // With no arguments the message skips string.Format, so literal braces in it are
                // written as they are instead of throwing.
                if( args != null && args.Length > 0 )
                {
                    WriteLine( string.Format( msg, args ), category.FullName );
                }
                else
                {
                    WriteLine( msg, category.FullName );
                }
            }
            catch { }
        }

        [Conditional( "DEBUG" )]
        public static void WriteLine( string category, string msg, params object[] args )
        {
            try
            {
                // Here args may be empty; a message with format items then throws FormatException,
                // which the catch swallows, and nothing is written.
                string formattedMsg = string.Format( msg, args );
                WriteLine( formattedMsg, category );
            }
            catch( Exception ) { }
        }

        [Conditional( "DEBUG" )]
        public static void WriteLine( Tid category, string msg, params object[] args )
        {
            try
            {
                string formattedMsg = string.Format( msg, args );
                WriteLine( formattedMsg, category.FName );
            }
            catch { }
        }

        private static void WriteLine( string message, string category )
        {
            IDebugAssistant da = DebugAssistant;
            if( da != null )
            {
                // Output is "category: message", e.g. category "Net" and message "up" give "Net:
                // up".
                da.WriteLine( category + ": " + message );
            }
            else
            {
                OutputDebugString( category + ": " + message );
            }
        }
        #endregion
    }
}
