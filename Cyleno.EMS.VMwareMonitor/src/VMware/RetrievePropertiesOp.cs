/*
 * Runs one property-collector RetrieveProperties call against a VimService and keeps the returned
 * object contents. A null result becomes InvalidOperationException, and a NoPermission fault on
 * the first object becomes UnauthorizedAccessException.
 */
using System;
using VimApi50;

namespace Cyleno.EMS.VMwareMonitor.VMware
{
    internal class RetrievePropertiesOp : IServiceOperation
    {
        #region Member fields
        private VimApi50.PropertyFilterSpec[] _spec;
        private VimApi50.ManagedObjectReference _collector;
        private ObjectContent[] _objectContentArray;
        #endregion

        #region Properties
        /// <summary>
        /// Stays null until Do has run.
        /// </summary>
        public ObjectContent[] ObjectContentArray
        {
            get { return _objectContentArray; }
        }
        #endregion

        #region Constructors
        public RetrievePropertiesOp(VimApi50.PropertyFilterSpec[] spec, VimApi50.ManagedObjectReference collector)
        {
            _spec = spec;
            _collector = collector;
        }
        #endregion

        #region Interface method implementation
        ObjectContent[] IServiceOperation.Do(VimApi50.VimService service)
        {
            _objectContentArray = service.RetrieveProperties(_collector, _spec);
            if (_objectContentArray == null) throw new InvalidOperationException();
            // Only the first missing property of the first object is inspected; permission faults
            // on other objects or properties stay inside the returned array.
            if (_objectContentArray.Length > 0 && _objectContentArray[0].missingSet != null && _objectContentArray[0].missingSet[0].fault.fault is NoPermission) throw new UnauthorizedAccessException();
            return _objectContentArray;
        }
        #endregion
    }

}
