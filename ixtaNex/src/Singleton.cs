namespace ixtaNex
{
	/// <summary>
	/// Lazily created, thread safe single instance of T.
	/// </summary>
	public class Singleton<T> where T:new() {
        private static T _instance;

        private static object lockObj = new object();
        public static T Instance {
            get {
                // Locking on every access means concurrent first calls still create only one T.
                lock (lockObj) {
                    if (_instance == null) {
                        _instance=new T();
                    }
                    return _instance;
                }
            }
        }
    }
}
