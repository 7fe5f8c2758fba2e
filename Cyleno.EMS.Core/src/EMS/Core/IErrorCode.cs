namespace Cyleno.EMS.Core
{
    /// <summary>
    /// Interface for description any error ro error's feedback.
    /// </summary>
    public interface IErrorCode
    {
        /// <summary>
        /// Error Code.
        /// </summary>
        int ErrorCode { get; }
    }
}
