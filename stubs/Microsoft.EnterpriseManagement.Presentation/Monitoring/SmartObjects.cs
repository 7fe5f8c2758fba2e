// Stand-in for the monitoring dashboards' smart value of a time: how long ago its base time was.
using System;
using System.ComponentModel;

namespace Microsoft.EnterpriseManagement.Monitoring.UnitComponents.SmartObjects
{
    public class TimeSinceBaseDateTime : INotifyPropertyChanged
    {
        public TimeSinceBaseDateTime(DateTime baseTime)
        {
            BaseTime = baseTime;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public DateTime BaseTime { get; private set; }

        public TimeSpan TimeSince
        {
            get { return DateTime.UtcNow - BaseTime.ToUniversalTime(); }
        }

        public void SetBaseTime(DateTime baseTime)
        {
            BaseTime = baseTime;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("BaseTime"));
        }

        public override string ToString()
        {
            return TimeSince.ToString();
        }
    }
}
