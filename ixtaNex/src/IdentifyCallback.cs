
namespace ixtaNex
{
	//
	// IdentifyCallback interface -- call this to notify external client of progress in the remote system identify
	//
	public interface IdentifyCallback
	{
		/// <summary>
		/// Reports progress of a remote system identify to the caller.
		/// </summary>
		void identifyStatusUpdate(  Identify.IdentifyState state, string message ); //ident state and message
	}
}
