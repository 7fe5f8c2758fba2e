using System;
using System.Text;

namespace Cyleno.Psves
{
    /// <summary>
    /// Base of the module's own exceptions.
    /// </summary>
    [Serializable]
    public class PsvesException : Exception
    {
        public PsvesException(string message)
            : base(message)
        {
        }

        public PsvesException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// The messages of the inner exceptions, outermost first, each without its end dot and
        /// joined by ". "; null when there is no inner exception.
        /// </summary>
        protected string ExpandInnerExceptionMessage()
        {
            var text = new StringBuilder();
            for (Exception inner = InnerException; inner != null; inner = inner.InnerException)
            {
                if (text.Length > 0)
                {
                    text.Append(". ");
                }
                text.Append(inner.Message.TrimEnd('.'));
            }
            return text.Length > 0 ? text.ToString() : null;
        }
    }
}
