// Stand-in for the console's base of data components: the composition engine sets the inputs and
// calls Notify; GetData marks the component busy and fetches; the component reports its busy
// state and its errors.
using System;
using System.ComponentModel;
using Microsoft.EnterpriseManagement.CompositionEngine;
using Microsoft.EnterpriseManagement.Instrumentation.ErrorHandling;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using Unity;

namespace Microsoft.EnterpriseManagement.Presentation.Data
{
    public abstract class BaseData : INotifyPropertyChanged, INotifyInitialized
    {
        bool _isBusy;

        public event PropertyChangedEventHandler PropertyChanged;

        [Dependency]
        public IDataGateway Gateway { get; set; }

        [Dependency]
        public IDisplayErrorService ErrorService { get; set; }

        public string ConnectionSessionTicket { get; set; }

        public bool IsNotified { get; private set; }

        public bool IsBusy
        {
            get { return InternalIsBusy; }
        }

        public Exception LastError { get; private set; }

        protected virtual bool InternalIsBusy
        {
            get { return _isBusy; }
            set
            {
                if (_isBusy != value)
                {
                    _isBusy = value;
                    NotifyPropertyChanged("IsBusy");
                }
            }
        }

        public void Notify()
        {
            IsNotified = true;
            GetData();
        }

        public void GetData()
        {
            InternalIsBusy = true;
            FetchData();
        }

        public void RefreshData()
        {
            InternalIsBusy = true;
            FetchRefreshData();
        }

        protected abstract void FetchData();

        protected virtual void FetchRefreshData()
        {
            FetchData();
        }

        protected void HandleError(string header, Exception exception)
        {
            LastError = new DashboardException(header, exception);
            NotifyPropertyChanged("LastError");
        }

        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
