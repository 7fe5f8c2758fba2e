/*
 * Takes snapshots of per-key hashtables of collection state and keeps named snapshots in one
 * shared caretaker. Hashtable.Clone is shallow, so each snapshot's tables are new but their values
 * are shared with the source.
 */
using System.Collections.Generic;
using System.Collections;

namespace ixtaNex
{
	public class VMwareStatsCollectionMemento
	{
		private Dictionary<string,Hashtable> _state = new Dictionary<string,Hashtable>();

		public 
		VMwareStatsCollectionMemento( Dictionary<string,Hashtable> state )
		{
			foreach ( string key in state.Keys )
			{
				_state.Add( key, (Hashtable)state[key].Clone() );
			}
		}

		public Dictionary<string,Hashtable> State
		{
			get { return _state; }
		}
	}

	public class VMwareStatsCollectionCaretaker
	{
		private static VMwareStatsCollectionCaretaker _inst = null;
		private static object _InstanceLock = new object();
		private  Dictionary<string,VMwareStatsCollectionMemento> _memento = new Dictionary<string,VMwareStatsCollectionMemento>();

		public Dictionary<string, VMwareStatsCollectionMemento> Memento
		{
			get { return _memento; }
			set { _memento = value; }
		}
		/// <summary>
		/// The lock makes concurrent first callers all get the same instance; the public
		/// constructor still allows other instances.
		/// </summary>
		public static VMwareStatsCollectionCaretaker getInstance() 
		{
			lock ( _InstanceLock )
			{
				if ( _inst == null ) _inst = new VMwareStatsCollectionCaretaker();

				return _inst;
			}
		}	
		public VMwareStatsCollectionCaretaker() { }
	}
}
