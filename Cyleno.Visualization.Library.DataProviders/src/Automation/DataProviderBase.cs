/*
 * Holds an implementation object of type T for derived providers and gives them helpers that log
 * method return values. ProviderImpl exposes the object passed to the constructor. The
 * HandleReturnValue overloads write a data object collection, a single data object or any other
 * value to a logger shared by all providers with the same T. The two data-object overloads log
 * only when logging is enabled and print through GDataObject2StringWriter. Each overload catches
 * its own exceptions and logs them, so a logging failure never reaches the caller. ObjectToString
 * renders values, including nested sequences, as bracketed text.
 */
using System;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using System.Text;
using Cyleno.MP.Toolkit.Logging;
using Cyleno.EMS.Common.Logging;
using Cyleno.MP.Toolkit;
using Cyleno.Visualization.Library.Common.GNodeDataModel;


namespace Cyleno.Visualization.Library.DataProviders.Automation
{
    public abstract class DataProviderBase<T>
    {
        public DataProviderBase(T dataProviderImpl)
        {
            this._dataProviderImpl = dataProviderImpl;
        }

        protected T ProviderImpl
        { get { return this._dataProviderImpl; } }

        /// <summary>
        /// Logs Count from the original collection, then the printed form of a collection made
        /// against a new GDataModel; if the made collection is not a DataModelNode, the as-cast
        /// hands the writer null.
        /// </summary>
        protected void HandleReturnValue(IDataObjectCollection dataObjectCollection)
        {
            try
            {
                //checks logging state first. If disabled - just quit
                if (LoggingProvider.Instance.IsLoggingEnabled)
                {
                    if (dataObjectCollection == null)
                    {
                        Logger.WriteLine("Method return value: NULL");
                    }
                    else
                    {
                        // This is tricky DataModel management in Smart Collection!!
                        GDataModel gModel = new GDataModel();
                        IDataObjectCollection gObjectCollection = dataObjectCollection.MakeCollection(gModel, true);

                        Logger.WriteLine("Method return value [" + dataObjectCollection.Count + "]:" +
                            Environment.NewLine +
                            new GDataObject2StringWriter(gObjectCollection as DataModelNode).PrintToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure while building or writing the text is logged here and swallowed, so
                // the caller's flow is untouched.
                Logger.WriteLine(ex.ToString());
            }
        }

        protected void HandleReturnValue(IDataObject dataObject)
        {
            try
            {
                //checks logging state first. If disabled - just quit
                if (LoggingProvider.Instance.IsLoggingEnabled)
                {
                    if (dataObject == null)
                    {
                        Logger.WriteLine("Method return value: NULL");
                    }
                    else
                    {
                        // This is tricky DataModel management in Smart Collection!!
                        GDataModel gModel = new GDataModel();
                        // Mirrors the collection overload by cloning into a fresh GDataModel; a
                        // failed as-cast hands the writer null.
                        DataModelNode gObject = dataObject.Clone(gModel) as DataModelNode;

                        Logger.WriteLine("Method return value:" +
                            Environment.NewLine +
                            new GDataObject2StringWriter(gObject).PrintToString());
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Unlike the data-object overloads, this one writes without checking IsLoggingEnabled, and
        /// a null value is written as &lt;NULL&gt;.
        /// </summary>
        protected void HandleReturnValue(object obj)
        {
            try
            {
                Logger.WriteLine("Method return value:");
                Logger.WriteLine(Environment.NewLine + (obj ?? "<NULL>"));
            }
            catch (Exception exc)
            {
                Logger.WriteLine(exc.ToString());
            }
        }

        protected static string ObjectToString(object obj)
        {
            if (obj == null)
                return "<NULL>";
            // Strings are handled before the IEnumerable test because a string is itself
            // enumerable; without this check "abc" would print as [a,b,c].
            if (obj is string)
                return obj.ToString();

            System.Collections.IEnumerable enumerable = obj as System.Collections.IEnumerable;
            if (enumerable != null)
            {
                StringBuilder sb = null;
                System.Collections.IEnumerator enumerator = enumerable.GetEnumerator();
                if (enumerator.MoveNext())
                {
                    sb = new StringBuilder();
                    sb.Append('[');
                    // Each element goes through ObjectToString again, so nested sequences nest
                    // brackets: a list of 1, null and an empty array gives [1,<NULL>,<NONE>].
                    sb.Append(ObjectToString(enumerator.Current));
                    while (enumerator.MoveNext())
                        sb.Append(',').Append(ObjectToString(enumerator.Current));
                    sb.Append(']');
                }
                // An empty sequence leaves sb null and yields <NONE>, which keeps it distinct from
                // <NULL> for a null reference.
                return sb == null ? "<NONE>" : sb.ToString();
            }

            return obj.ToString();
        }

        /// <summary>
        /// As a static field of a generic class, one logger exists per closed type T, obtained once
        /// when that type's statics are initialized.
        /// </summary>
        protected static readonly ILogger Logger = LoggingProvider.Instance.GetLogger(Tid<T>.Instance);
        private T _dataProviderImpl;
    }
}
