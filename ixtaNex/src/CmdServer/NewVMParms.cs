/*
 * Holds four public string parameters in an XmlContainer rooted at "newVMParms", optionally
 * passing a pathname to load.
 */
using ixtaNex.Collections;

namespace ixtaNex.CmdServer
{
	public class NewVMParms : XmlContainer
	{
		public string templateName;
		public string vmName;
		public string homeFolder;
		public string resourcePool;
		public NewVMParms() : base("newVMParms") {}
		public NewVMParms(string pathname) : base("newVMParms") { load(pathname); }
	}
}
