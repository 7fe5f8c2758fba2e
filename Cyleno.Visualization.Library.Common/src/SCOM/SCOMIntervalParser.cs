/*
 * Parses a time interval string into a title and start and end times, raising property-change
 * notifications for each. It builds on the fields and Parse method inherited from
 * SCOMIntervalParserBase. The exported SCOMIntervalParser gets its Interval from outside and is
 * marked initialized by Notify, which parses the current interval. SCOMIntervalParserWrapper does
 * both in its constructor for direct use in code, and it hides the date setters so the parsed
 * times are read-only through the wrapper type.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Globalization;
using System.Xml.XPath;
using Microsoft.EnterpriseManagement.CompositionEngine;
using Microsoft.EnterpriseManagement.Monitoring.DataProviders;
using Cyleno.MP.Toolkit.Functional;

namespace Cyleno.Visualization.Library.Common.SCOM
{
    public sealed class SCOMIntervalParserWrapper: SCOMIntervalParser
    {
        /// <summary>
        /// initialize the SCOMIntervalParser with interval string
        /// </summary>
        /// <param name="interval">interval string</param>
        public SCOMIntervalParserWrapper(string interval)
        {
            // Setting Interval parses as soon as the value differs from the stored one. Notify
            // then sets the initialized flag and parses the same string again.
            this.Interval = interval;
            Notify();

        }

        /// <summary>
        /// Hides the settable base property, so code holding a wrapper reference can only read the
        /// time.
        /// </summary>
        public new DateTime StartDateTime
        {
            get
            {
                return base.StartDateTime;
            }
        }

        public new DateTime EndDateTime
        {
            get
            {
                return base.EndDateTime;
            }

        }
    }
    /// <summary>
    /// SCOM interval parser
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class SCOMIntervalParser : SCOMIntervalParserBase, INotifyPropertyChanged, INotifyInitialized
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string Interval
        {
            get
            {
                return interval;
            }
            set
            {
                //set and parse values only if Interval string is changed
                if (value != null && String.Compare(interval, value, true, CultureInfo.InvariantCulture) != 0)
                {
                    interval = value;
                    Parse(this.interval);
                    NotifyPropertyChanged(XmlNodeNameInterval);
                }
            }
        }

        public string Title
        {
            get
            {
                return title;
            }
            set
            {
                title = value;
                NotifyPropertyChanged(XmlNodeNameTitle);
            }
        }

        public DateTime StartDateTime
        {
            get
            {
                return startDateTime;
            }
            set
            {
                //set time only if DateTime is defined and changed
                if (DateTime.Compare(DateTime.MinValue, value) != 0 && DateTime.Compare(startDateTime, value) != 0)
                {
                    startDateTime = value;


                    if (DateTime.Compare(startDateTime, DateTime.MinValue) != 0)
                    {
                        NotifyPropertyChanged("StartDateTime");
                    }

                }
            }
        }

        public DateTime EndDateTime
        {
            get
            {
                return endDateTime;
            }
            set
            {
                //set time only if DateTime is defined and changed
                if (DateTime.Compare(DateTime.MinValue, value) != 0 && DateTime.Compare(endDateTime, value) != 0)
                {
                    endDateTime = value;

                    if (DateTime.Compare(endDateTime, DateTime.MinValue) != 0)
                    {
                        NotifyPropertyChanged("EndDateTime");
                    }
                }
            }
        }

        /// <summary>
        /// Internal, so code outside this assembly can't construct it directly; the wrapper
        /// supplies a public constructor.
        /// </summary>
        internal SCOMIntervalParser()
        {
        }

        public void Notify()
        {
            isInitialized = true;
            Parse(this.interval);
        }




        /// <summary>
        /// Set internal values (Interval, Title)
        /// </summary>
        /// <param name="titleNavigator">title navigator</param>
        /// <param name="intervalNavigator">interval navigator</param>
        protected override void SetInternalValues(XPathNavigator titleNavigator, XPathNavigator intervalNavigator)
        {
            // A missing title node gives a null Title. intervalNavigator, by contrast, is
            // dereferenced directly and must not be null.
            Title = titleNavigator == null
                ? null
                : titleNavigator.Value;

            // Start and end are each resolved from their own child node, passing the invariant
            // culture, against a separate reading of DateTime.Now.
            StartDateTime =
                new ParameterTimeIntervalPoint(CultureInfo.InvariantCulture,
                                               intervalNavigator.SelectSingleNode(XmlNodeNameStartInterval)).GetValue(
                                                                                                                      DateTime
                                                                                                                          .Now);

            EndDateTime =
                new ParameterTimeIntervalPoint(CultureInfo.InvariantCulture,
                                               intervalNavigator.SelectSingleNode(XmlNodeNameEndInterval)).GetValue(
                                                                                                                    DateTime
                                                                                                                        .Now);

        }

        /// <summary>
        /// notify the PropertyChanged handler for changed properties
        /// </summary>
        /// <param name="propertyName">property name</param>
        protected void NotifyPropertyChanged(string propertyName)
        {
            // Property names come from the base class constants for Interval and Title, and from
            // string literals for the two times.
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                //PropertyChanged can be changed between the next two lines so the PropertyChanged event can be rised with null if we don't use copy
                PropertyChangedEventHandler propertyChanged = PropertyChanged;
                propertyChanged(this, e);
            }
        }
    }
}
