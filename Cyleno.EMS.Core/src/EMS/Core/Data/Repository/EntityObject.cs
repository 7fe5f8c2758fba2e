/*
 * Wraps any object together with the database context it belongs to, and converts implicitly back
 * to the wrapped object.
 */
using Cyleno.EMS.Common.Utils;

namespace Cyleno.EMS.Core.Data.Repository
{
    public class EntityObject<T> : EntityBase
    {
        private T _wrappedObject;
        private IDbContext _dbcontext;

        public EntityObject(T objectToWrap, IDbContext dbcontext)
        {
            Assert.ArgumentNotNull(objectToWrap, "objectToWrap");
            Assert.ArgumentNotNull(dbcontext, "dbcontext");

            _wrappedObject = objectToWrap;
            _dbcontext = dbcontext;
        }

        /// <summary>
        /// This conversion lets an EntityObject&lt;T&gt; be passed or assigned wherever a T is
        /// expected, without an explicit cast.
        /// </summary>
        public static implicit operator T(EntityObject<T> obj)
        {
            return obj.WrappedObject;
        }

        internal T WrappedObject
        {
            get { return _wrappedObject; }
        }

        internal IDbContext DbContext
        {
            get { return _dbcontext; }
        }
    }
}
