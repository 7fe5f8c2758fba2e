/*
 * Adapts an ErrorHandler delegate to IPsvesErrorHandler by forwarding each error record and its
 * terminating flag, which defaults to true.
 */
using System.Management.Automation;


namespace Cyleno.Psves
{
    internal sealed class CustomErrorHandler : IPsvesErrorHandler
    {
        private readonly ErrorHandler ErrorHandler;

        internal CustomErrorHandler(ErrorHandler errorHandler)
        {
            this.ErrorHandler = errorHandler;
        }

        public void HandleError(ErrorRecord errorRecord, bool terminating = true)
        {
            ErrorHandler(errorRecord, terminating);
        }
    }
}
