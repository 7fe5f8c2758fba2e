namespace Cyleno.EMS.ClientAPI
{
    /// <summary>
    /// The return value is checked only after the chunk has already been written out.
    /// </summary>
    public interface IProgressInspector
    {
        /// <summary>
        /// When copying files they check (one by one) current count of given input.
        /// If it's True we can copy next datablock, otherwise we close transfer channel
        /// </summary>
        /// <param name="num">Number of bytes, that have been read from input stream</param>
        /// <returns>True if we allow to go on, False if we break transfer</returns>
        bool ReadNextChank(int num);
    }
}
