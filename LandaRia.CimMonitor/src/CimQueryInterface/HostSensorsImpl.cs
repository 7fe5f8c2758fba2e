/*
 * Queries hosts for hardware sensor data over CIM-XML and turns the replies into
 * HostNumericSensorInfo objects. The public RunTask starts one request chain per client holder
 * that has a session. Each chain sends an EnumerateInstances POST over HTTPS, writes the body once
 * the request stream is ready, stores the XML reply under the host name in QueryResult, then
 * dequeues the holder's next class and repeats. A chain stops when the queue is empty, a failure
 * sets MustRetry, or ActiveTask goes false, and it then reports its end to the shared
 * AsyncEnumerator with EndCallback(1). After Execute returns, pending requests are aborted and the
 * result event is raised with the holders; EndTaks and ParseResult then convert the collected
 * documents.
 */
namespace LandaRia.CimMonitor.CimQueryInterface
{
    using ixtaNex;
    using ixtaNex.Utils;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Threading;
    using System.Xml;
    using LandaRia.CimMonitor.CimUtil;
    using VimApi60;

    /// <summary>
    /// Holds the state of one run at a time; RunTask resets QueryResult, the flags and _ae, and the
    /// asynchronous callbacks read those fields when they fire.
    /// </summary>
    public class HostSensorsImpl
    {
        /// <summary>
        /// Set true at the start of each run and cleared when EndTaks gets no documents, or when
        /// ParseResult fails or finds no sensors; nothing in this class sets it true again within a
        /// run.
        /// </summary>
        private bool _validCimData;
        /// <summary>
        /// Gates chaining: EndGetResponseCallback starts a holder's next query only while this is
        /// true, and both Close and the end of RunTask set it false.
        /// </summary>
        private bool _activeTask;
        /// <summary>
        /// Keyed by ticket host name; BeginSendData creates the entry before the first request so
        /// the response callback can index it directly.
        /// </summary>
        private Dictionary<string, CimQueryResult> _queryResult;
        private const string TID = "SIMP";
        /// <summary>
        /// Request timeout in seconds, read once from the registry with a default of 30;
        /// SetPproperties turns it into milliseconds and uses 10 seconds when it is 0.
        /// </summary>
        private static readonly int _requestTimeout = RegistryAccess.getInstance().getInt("Collector/GlobalSettings", "TimeoutCimXmlRequest", 30);
        /// <summary>
        /// Static, so every instance shares it and each constructor overwrites it with the current
        /// collection interval; it is taken as seconds and multiplied by 1000 for the enumerator
        /// wait time and the read/write timeout.
        /// </summary>
        protected static int _perfInterval;
        /// <summary>
        /// Holders of the run in progress, kept so Close can abort their pending requests.
        /// </summary>
        private HashSet<WebClientDetailsHolder> _cimWebClient;
        /// <summary>
        /// Enumerator of the current run; callbacks call EndCallback on whichever instance this
        /// field holds when they fire.
        /// </summary>
        private AsyncEnumerator _ae;

        public HostSensorsImpl()
        {
            this.ActiveTask = false;
            _perfInterval = Singleton<RegistrySettings>.Instance.CollectionInterval;
            this.QueryResult = new Dictionary<string, CimQueryResult>();
        }

        /// <summary>
        /// Stops a run from outside. Clearing ActiveTask keeps completed responses from chaining
        /// into new requests, and each request whose last async step has not completed is aborted;
        /// a failure on one holder is logged and the loop goes on.
        /// </summary>
        public void Close()
        {
            try
            {
                this.ActiveTask = false;
                if (this.CimWebClient != null)
                {
                    foreach (WebClientDetailsHolder holder in this.CimWebClient)
                    {
                        try
                        {
                            // AsyncResult is the last Begin* result stored for the holder, so it
                            // covers either the request-stream phase or the response phase.
                            if ((holder.AsyncResult != null) && !holder.AsyncResult.IsCompleted)
                            {
                                holder.HttpWebReauest.Abort();
                            }
                        }
                        catch (Exception exception)
                        {
                            NTrace.post(3, "SIMP", "Abort failed, " + exception.Message);
                        }
                    }
                }
            }
            catch (Exception exception2)
            {
                NTrace.post(1, "SIMP", "Close failed, " + exception2);
            }
        }

        /// <summary>
        /// Starts the first query of each holder and yields how many were actually begun. Holders
        /// without a session id are only flagged for retry. Only one class is dequeued per holder
        /// here; the rest of its queue is sent one at a time from EndGetResponseCallback, so
        /// requests to one host do not overlap.
        /// </summary>
        private IEnumerator<int> RunTask(IEnumerable<WebClientDetailsHolder> webClient, string queryId)
        {
            long quryCount = 0L;
            // Runs before any request of this run is begun, so it precedes every callback of the
            // run.
            this._ae.ReleaseCounters();
            foreach (WebClientDetailsHolder holder in webClient)
            {
                try
                {
                    if (!string.IsNullOrEmpty(holder.Ticket.SessionId))
                    {
                        // Any exception while dequeuing or starting lands in the catch, flags this
                        // holder for retry, and the loop moves on to the next holder.
                        QueryEntity entity = holder.ClassQueue.Dequeue() as QueryEntity;
                        if (entity != null)
                        {
                            this.PostRequestAsync(holder, entity.ClassName, entity.NameSpace, queryId, ref quryCount);
                        }
                    }
                    else
                    {
                        holder.MustRetry = true;
                    }
                }
                catch (Exception exception)
                {
                    holder.MustRetry = true;
                    NTrace.post(1, "SIMP", "RunTask failed, " + exception);
                }
            }
            // BeginSendData increments the counter with Interlocked.Add, so it is read the same
            // way. For example, three holders where one has no session and one fails to begin give
            // a yield of 1.
            int num = (int)Interlocked.Read(ref quryCount);
            yield return num;
        }

        /// <summary>
        /// Entry point of one run: resets state, drives the iterator through a new AsyncEnumerator,
        /// then in finally aborts anything still pending and raises resultEvt with the holders. The
        /// finally runs even when setup or Execute throws, so the event is still raised.
        /// </summary>
        public void RunTask(HashSet<WebClientDetailsHolder> webClient, ResultEvent resultEvt, string queryId)
        {
            try
            {
                this.ActiveTask = true;
                this.ValidCimData = true;
                this.CimWebClient = webClient;
                // Results of an earlier run are dropped before new requests add their host
                // entries.
                this.QueryResult.Clear();
                NTrace.post(4, "SIMP", "Getting host sensors");
                // WaitTime is the collection interval in milliseconds; for example, an interval of
                // 20 gives 20000.
                this._ae = new AsyncEnumerator
                {
                    Uid = "1",
                    Entity = queryId,
                    WaitTime = _perfInterval * 0x3e8
                };
                this._ae.Execute(this.RunTask(webClient, queryId));
            }
            catch (Exception exception)
            {
                NTrace.post(1, "SIMP", "RunTask failed, " + exception);
            }
            finally
            {
                this.ActiveTask = false;
                // Requests not finished once Execute returns are aborted; QueryResult keeps
                // whatever documents arrived before that.
                foreach (WebClientDetailsHolder holder in webClient)
                {
                    try
                    {
                        if ((holder.AsyncResult != null) && !holder.AsyncResult.IsCompleted)
                        {
                            holder.HttpWebReauest.Abort();
                        }
                    }
                    catch (Exception exception2)
                    {
                        NTrace.post(3, "SIMP", "Abort failed, " + exception2.Message);
                    }
                }
                try
                {
                    // BeginInvoke raises the event on another thread, so this method returns
                    // without waiting for the consumer; a failure to start it is only logged.
                    resultEvt.BeginInvoke(webClient, null, null);
                }
                catch (Exception exception3)
                {
                    NTrace.post(1, "SIMP", "resultEvt called failed, " + exception3.Message);
                }
            }
            NTrace.post(0, "SIMP", "Finished query");
        }

        /// <summary>
        /// Thin wrapper that always counts the request toward quryCount when it starts.
        /// </summary>
        protected void PostRequestAsync(WebClientDetailsHolder webClient, string queryClass, string ns, string groupName, ref long quryCount)
        {
            NTrace.post(4, "SIMP", "[" + groupName + ":" + queryClass + "] PostRequestAsync  [" + queryClass + "]");
            this.BeginSendData(webClient, groupName, queryClass, ns, ref quryCount, true);
        }

        /// <summary>
        /// Begins one query for a holder: builds the request, records class, namespace and request
        /// on the holder, and begins getting the request stream. The counter rises only when
        /// BeginGetRequestStream returned a result; a failure before that leaves the count
        /// unchanged and flags the holder with MustRetry and AsyncQuryFailed.
        /// </summary>
        private void BeginSendData(WebClientDetailsHolder clent, string groupName, string qClass, string ns, ref long quryCount, bool increment)
        {
            if (!this.QueryResult.ContainsKey(clent.Ticket.HostName))
            {
                this.QueryResult[clent.Ticket.HostName] = new CimQueryResult {
                    SensorsQueryResult = new HashSet<XmlDocument>()
                };
            }
            IAsyncResult result = null;
            try
            {
                NTrace.post(4, "SIMP", "[" + groupName + ":" + qClass + "] BeginSendData [" + clent.Ticket.HostName + "]");
                HttpWebRequest httpRequest = this.HttpWebRequestInst(ns, qClass, out string request, clent);
                // State layout read by GetRequestStreamCallback: [0] request, [1] null, [2] body,
                // [3] class, [4] group, [5] namespace, [6] host, [7] holder. The indices are
                // positional, so a change here needs the same change in that callback.
                object[] objArray1 = new object[] { httpRequest, null, request, qClass, groupName, ns, clent.Ticket.HostName, clent };
                object[] state = objArray1;
                // The response phase rebuilds its state from these holder fields rather than from
                // this array.
                clent.QClass = qClass;
                clent.QNameSpace = ns;
                clent.HttpWebReauest = httpRequest;
                result = httpRequest.BeginGetRequestStream(new AsyncCallback(this.GetRequestStreamCallback), state);
            }
            catch (Exception exception)
            {
                NTrace.post(1, "SIMP", "[" + groupName + ":" + qClass + "] BeginSendData failed, [" + clent.Ticket.HostName + "], " + ((object) exception));
                clent.MustRetry = true;
                clent.AsyncQuryFailed = true;
            }
            finally
            {
                if (result != null)
                {
                    clent.AsyncResult = result;
                    if (increment)
                    {
                        // Atomic add, matching the Interlocked.Read of the counter in the iterator
                        // and in EndGetResponseCallback.
                        Interlocked.Add(ref quryCount, 1L);
                    }
                }
            }
        }

        /// <summary>
        /// Creates the POST for one EnumerateInstances query on the given class and namespace,
        /// asking only for the properties listed in Util.RequestSensorsProperty. The XML body comes
        /// back through request because it is written later, in GetRequestStreamCallback, while its
        /// length is set now as ContentLength.
        /// </summary>
        protected HttpWebRequest HttpWebRequestInst(string ns, string qClass, out string request, WebClientDetailsHolder client)
        {
            HttpWebRequest httpRequest = (HttpWebRequest) WebRequest.Create(this.url(client.Ticket.HostName));
            IEnumerable<object> requestSensorsProperty = Util.GetInstance().RequestSensorsProperty;
            request = CimCommandHelper.CreateEnumerateInstancesQuery(qClass, ns, requestSensorsProperty.ToList<object>()).InnerXml;
            Dictionary<string, string> param = MakeHttParameters();
            this.CreatePostRequest(httpRequest, param, request, client.Ticket.SessionId);
            return httpRequest;
        }

        /// <summary>
        /// Second step of a query: writes the body into the request stream and begins the response.
        /// On failure the chain ends here with EndCallback(1); the holder is flagged only when all
        /// four values were read from the state, so a failure while reading the state ends the
        /// chain without flagging anything.
        /// </summary>
        private void GetRequestStreamCallback(IAsyncResult asynchronousResult)
        {
            IAsyncResult result = null;
            string singleClass = null;
            string qClass = null;
            string host = null;
            string groupName = "";
            WebClientDetailsHolder httpRequest = null;
            try
            {
                if (asynchronousResult != null)
                {
                    HttpWebRequest state = (HttpWebRequest) ((object[]) asynchronousResult.AsyncState)[0];
                    string request = (string) ((object[]) asynchronousResult.AsyncState)[2];
                    singleClass = (string) ((object[]) asynchronousResult.AsyncState)[3];
                    groupName = (string) ((object[]) asynchronousResult.AsyncState)[4];
                    // This slot holds the namespace, so the local named qClass carries the
                    // namespace and is used only in the failure check.
                    qClass = (string) ((object[]) asynchronousResult.AsyncState)[5];
                    host = (string) ((object[]) asynchronousResult.AsyncState)[6];
                    httpRequest = (WebClientDetailsHolder) ((object[]) asynchronousResult.AsyncState)[7];
                    // Encoding the same string with UTF8Encoding as SetPproperties keeps the
                    // written byte count equal to ContentLength; GetBytes adds no byte order mark.
                    byte[] bytes = new UTF8Encoding().GetBytes(request);
                    Stream stream = state.EndGetRequestStream(asynchronousResult);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Close();
                    stream.Dispose();
                    // Response-phase state, laid out differently from the first: [0] request, [1]
                    // url, [2] class, [3] true, [4] null, [5] group, [6] namespace, [7] host, [8]
                    // holder. ExtractResult reads [0], [2], [5], [6], [7] and [8].
                    object[] state1 = new object[] { httpRequest.HttpWebReauest, this.url(httpRequest.Ticket.HostName), httpRequest.QClass, true, null, groupName, httpRequest.QNameSpace, httpRequest.Ticket.HostName, httpRequest };
                    NTrace.post(4, "SIMP", "[" + groupName + ":" + httpRequest.QClass + "] BeginGetData [" + httpRequest.Ticket.HostName + "]");
                    result = httpRequest.HttpWebReauest.BeginGetResponse(new AsyncCallback(this.EndGetResponseCallback), state1);
                }
            }
            catch (Exception exception)
            {
                if (!(string.IsNullOrEmpty(singleClass) || (string.IsNullOrEmpty(qClass) || (string.IsNullOrEmpty(host) || (httpRequest == null)))))
                {
                    httpRequest.MustRetry = true;
                    httpRequest.AsyncQuryFailed = true;
                }
                this._ae.EndCallback(1);
                object[] objArray1 = new object[] { "[", groupName, ":", string.IsNullOrEmpty(singleClass) ? "" : ":" + singleClass, "] GetRequestStreamCallback failed for [", string.IsNullOrEmpty(host) ? "" : host, "] : try callback, \r\n error : ", exception };
                NTrace.post(1, "SIMP", string.Concat(objArray1));
            }
            finally
            {
                if (result != null)
                {
                    // Storing the response-phase result lets Close and RunTask see whether this
                    // request is still pending.
                    httpRequest.AsyncResult = result;
                }
            }
        }

        /// <summary>
        /// Last step of a query: stores the reply and decides whether the holder's chain continues.
        /// Each document is added to the host's set and also recorded per class, so a later reply
        /// for the same class replaces the per-class entry while both documents stay in the set.
        /// </summary>
        private void EndGetResponseCallback(IAsyncResult asyncResult)
        {
            string singleClass = string.Empty;
            string groupname = string.Empty;
            string ip = string.Empty;
            WebClientDetailsHolder httpRequest = null;
            try
            {
                if (asyncResult != null)
                {
                    // ExtractResult rethrows after flagging the holder, and the out values it
                    // assigned before the throw are already visible here, so the finally can still
                    // see the holder.
                    XmlDocument document = this.ExtractResult(asyncResult, out singleClass, out groupname, out ip, out httpRequest);
                    if (document != null)
                    {
                        // The host entry exists because BeginSendData created it under the same
                        // host name before sending.
                        this.QueryResult[ip].SensorsQueryResult.Add(document);
                        this.QueryResult[ip].SingleQueryResult[singleClass] = document;
                    }
                }
            }
            catch (Exception exception)
            {
                object[] messageArgs = new object[] { "[", groupname, ":", singleClass, "] PutQueryResult failed, [", string.IsNullOrEmpty(ip) ? "" : ip, "], ", exception };
                NTrace.post(1, "SIMP", string.Concat(messageArgs));
            }
            finally
            {
                NTrace.post(4, "SIMP", "[" + groupname + ":" + singleClass + "] PutQueryResult [" + (string.IsNullOrEmpty(ip) ? "" : ip) + "]");
                // The chain continues only with a holder, a non-empty queue, no retry flag and an
                // active run; in every other case EndCallback(1) closes this chain. A reply
                // failure that flags the holder therefore also ends the chain.
                if ((httpRequest != null) && ((httpRequest.ClassQueue.Count > 0) && (!httpRequest.MustRetry && this.ActiveTask)))
                {
                    QueryEntity entity = httpRequest.ClassQueue.Dequeue() as QueryEntity;
                    if (entity != null)
                    {
                        long value = 0L;
                        // The counter is a throwaway local that only shows whether the chained
                        // request started; a chained request continues the same host pipeline and
                        // adds nothing to the count of started pipelines.
                        this.BeginSendData(httpRequest, groupname, entity.ClassName, entity.NameSpace, ref value, true);
                        // The value is still 0 when the chained request could not begin, so no
                        // further callback will arrive for this chain and it has to be closed
                        // here.
                        if (Interlocked.Read(ref value) == 0L)
                        {
                            this._ae.EndCallback(1);
                        }
                    }
                    else
                    {
                        this._ae.EndCallback(1);
                    }
                }
                else
                {
                    this._ae.EndCallback(1);
                }
            }
        }

        /// <summary>
        /// Headers, method and properties are all set here, before BeginSendData asks for the
        /// request stream.
        /// </summary>
        private void CreatePostRequest(HttpWebRequest httpRequest, Dictionary<string, string> parameters, string request, string sessionId)
        {
            this.FillCimXmlHeader(httpRequest, parameters);
            httpRequest.Method = "POST";
            this.SetPproperties(httpRequest, sessionId, request);
        }

        /// <summary>
        /// The session id serves as both user name and password, and PreAuthenticate sends it with
        /// the first request. Timeout is _requestTimeout converted to milliseconds, so 30 gives
        /// 30000 and 0 gives 10000; ReadWriteTimeout is the collection interval in milliseconds.
        /// </summary>
        private void SetPproperties(HttpWebRequest httpRequest, string sessionId, string request)
        {
            NetworkCredential credential = new NetworkCredential(sessionId, sessionId);
            // With keep-alive off and HTTP/1.0, each request uses its own connection.
            httpRequest.KeepAlive = false;
            httpRequest.Credentials = credential;
            byte[] bytes = new UTF8Encoding().GetBytes(request);
            // Byte count, not character count: a body holding one two-byte UTF-8 character is one
            // byte longer than its string length.
            httpRequest.ContentLength = bytes.Length;
            httpRequest.Timeout = (_requestTimeout == 0) ? 0x2710 : (_requestTimeout * 0x3e8);
            httpRequest.Proxy = WebRequest.DefaultWebProxy;
            httpRequest.ContentType = "application/xml; charset=\"utf-8\"";
            httpRequest.Accept = "text/html, text/xml, application/xml";
            httpRequest.AllowAutoRedirect = false;
            httpRequest.PreAuthenticate = true;
            httpRequest.ProtocolVersion = HttpVersion.Version10;
            httpRequest.ReadWriteTimeout = _perfInterval * 0x3e8;
        }

        /// <summary>
        /// Adds the CIM operation headers under a random two-digit extension prefix from 00 to 99,
        /// declared in the Man header. With prefix 47 the headers are 47-CIMProtocolVersion,
        /// 47-CIMOperation, 47-CIMMethod and 47-CIMObject, the last valued root/cimv2 from
        /// MakeHttParameters.
        /// </summary>
        private void FillCimXmlHeader(HttpWebRequest httpRequest, Dictionary<string, string> param)
        {
            if (httpRequest == null)
            {
                throw new ArgumentNullException("httpRequest");
            }
            if (param == null)
            {
                throw new ArgumentNullException("param");
            }
            Random random = new Random();
            // Two separate digits, so a leading zero is kept; 0 then 7 gives 07.
            string str = random.Next(10).ToString(CultureInfo.InvariantCulture) + random.Next(10).ToString(CultureInfo.InvariantCulture);
            httpRequest.Headers.Add("Man", "http://www.dmtf.org/cim/mapping/http/v1.0;ns=" + str);
            httpRequest.Headers.Add(str + "-CIMProtocolVersion", "1.0");
            // The dictionary must hold all three keys; a missing one throws KeyNotFoundException
            // before any request is sent.
            httpRequest.Headers.Add(str + "-CIMOperation", param["-CIMOperation"]);
            httpRequest.Headers.Add(str + "-CIMMethod", param["-CIMMethod"]);
            httpRequest.Headers.Add(str + "-CIMObject", "root/" + param["-CIMObject"]);
        }

        /// <summary>
        /// Keys carry the leading dash so they read as the header suffix that follows the prefix.
        /// </summary>
        public static Dictionary<string, string> MakeHttParameters()
        {
            Dictionary<string, string> dictionary1 = new Dictionary<string, string>();
            dictionary1.Add("-CIMObject", "cimv2");
            dictionary1.Add("-CIMMethod", "EnumerateInstances");
            dictionary1.Add("-CIMOperation", "MethodCall");
            return dictionary1;
        }

        /// <summary>
        /// Ends the response and loads its body as UTF-8 XML. A response whose ContentLength is 0
        /// or unknown (-1) yields an empty XmlDocument rather than null, and the caller still
        /// stores it. On any failure it flags the holder when all four state values were read, then
        /// rethrows with the original stack.
        /// </summary>
        protected XmlDocument ExtractResult(IAsyncResult asyncResult, out string singleClass, out string groupname, out string hostName, out WebClientDetailsHolder httpRequest)
        {
            singleClass = null;
            string qClass = null;
            hostName = string.Empty;
            HttpWebRequest request = null;
            httpRequest = null;
            try
            {
                object[] asyncState = (object[]) asyncResult.AsyncState;
                request = (HttpWebRequest) asyncState[0];
                // Indices follow the response-phase layout built in GetRequestStreamCallback; slot
                // [6] is the namespace, held in the local named qClass.
                singleClass = asyncState[2].ToString();
                groupname = (string) asyncState[5];
                qClass = (String)asyncState[6];
                hostName = (string)asyncState[7];
                httpRequest = (WebClientDetailsHolder)asyncState[8];
                using (WebResponse response = request.EndGetResponse(asyncResult))
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        XmlDocument document = new XmlDocument();
                        if (response.ContentLength > 0L)
                        {
                            document.Load(reader);
                        }
                        else
                        {
                            NTrace.post(3, "SIMP", "response.ContentLength is 0");
                        }
                        return document;
                    }
                }
            }
            catch
            {
                if ((!string.IsNullOrEmpty(singleClass) && (!string.IsNullOrEmpty(qClass) && (!string.IsNullOrEmpty(hostName) && (httpRequest != null)))))
                {
                    httpRequest.AsyncQuryFailed = true;
                    httpRequest.MustRetry = true;
                }
                throw;
            }
            finally
            {
            }
        }

        /// <summary>
        /// Handles one holder's collected documents: a null or empty set clears ValidCimData, and
        /// anything else goes to ParseResult. A result that is not a HashSet&lt;XmlDocument&gt;
        /// fails the cast and is only logged.
        /// </summary>
        public void EndTaks(object result, WebClientDetailsHolder client)
        {
            try
            {
                NTrace.post(4, "SIMP", "Task for cim sensors finished, [" + client.Ticket.HostName + "]");
                if (result != null)
                {
                    HashSet<XmlDocument> requestResul = (HashSet<XmlDocument>) result;
                    NTrace.post(4, "SIMP", "number of response  " + ((object) requestResul.Count) + " [" + client.Ticket.HostName + "]");
                    if (requestResul.Count != 0)
                    {
                        this.ParseResult(requestResul, client.Ticket.HostName);
                    }
                    else
                    {
                        this.ValidCimData = false;
                    }
                }
                else
                {
                    this.ValidCimData = false;
                    NTrace.post(3, "SIMP", "EndTaks result is null, [" + client.Ticket.HostName + "]");
                }
            }
            catch (Exception exception)
            {
                NTrace.post(1, "SIMP", "EndTaks failed, " + exception.Message);
            }
        }

        /// <summary>
        /// Builds a HostRuntimeInfo whose boot time, connection, power and maintenance fields are
        /// fixed values set here, not read from the replies, and fills its numeric sensor array
        /// from every INSTANCE element of every document. Any exception clears ValidCimData and
        /// returns info as built so far, without healthSystemRuntime when parsing failed.
        /// </summary>
        public HostRuntimeInfo ParseResult(HashSet<XmlDocument> requestResul, string hostName)
        {
            HostRuntimeInfo info = null;
            try
            {
                NTrace.post(4, "SIMP", "ParseResult begin [" + hostName + "]");
                info = new HostRuntimeInfo {
                    bootTime = DateTimeUtil.Now(),
                    bootTimeSpecified = true,
                    connectionState = HostSystemConnectionState.connected,
                    inMaintenanceMode = false,
                    powerState = HostSystemPowerState.poweredOn
                };
                HashSet<HostNumericSensorInfo> result = new HashSet<HostNumericSensorInfo>();
                foreach (XmlDocument document in requestResul)
                {
                    if (document != null)
                    {
                        // GetElementsByTagName finds INSTANCE elements at any depth, while
                        // SelectNodes below takes only direct PROPERTY children.
                        XmlNodeList elementsByTagName = document.GetElementsByTagName("INSTANCE");
                        foreach (XmlElement element in elementsByTagName)
                        {
                            string text2;
                            Dictionary<string, string> instanceProperties = new Dictionary<string, string>();
                            XmlNodeList list2 = element.SelectNodes("PROPERTY");
                            if (list2 != null)
                            {
                                foreach (XmlElement element2 in list2)
                                {
                                    XmlAttribute attributeNode = element2.GetAttributeNode("NAME");
                                    if (!string.IsNullOrEmpty(element2.InnerText) && (attributeNode != null))
                                    {
                                        // Add throws on a repeated NAME within one instance, which
                                        // aborts the whole parse through the outer catch;
                                        // properties with empty text are skipped.
                                        instanceProperties.Add(attributeNode.Value, element2.InnerText);
                                    }
                                }
                            }
                            HostNumericSensorInfo item = new HostNumericSensorInfo();
                            // Only instances with HealthState or CurrentState become sensors, and
                            // HealthState wins when both are present. The value is mapped through
                            // Util.HealthState when listed, otherwise kept as is, and serves as
                            // both key and label.
                            if (instanceProperties.TryGetValue("HealthState", out text2) || instanceProperties.TryGetValue("CurrentState", out text2))
                            {
                                string text3;
                                string str3;
                                ElementDescription description = new ElementDescription();
                                if (Util.GetInstance().HealthState.TryGetValue(text2, out text3))
                                {
                                    text2 = text3;
                                }
                                description.key = text2;
                                description.label = text2;
                                item.healthState = description;
                                if (instanceProperties.TryGetValue("BaseUnits", out str3))
                                {
                                    item.baseUnits = Util.GetInstance().BaseUnit.TryGetValue(str3, out string text4) ? text4 : "";
                                }
                                if (instanceProperties.TryGetValue("CurrentReading", out str3))
                                {
                                    long result1;
                                    // A reading that does not parse leaves 0.
                                    long.TryParse(str3, out result1);
                                    item.currentReading = result1;
                                }
                                item.name = instanceProperties.TryGetValue("ElementName", out str3) ? str3 : "";
                                // Sensor type precedence: a mapped IpmiSensorType (or unknown),
                                // then the element's first attribute value looked up in
                                // ClassToSensorType, then System.
                                if (instanceProperties.TryGetValue("IpmiSensorType", out str3))
                                {
                                    item.sensorType = Util.GetInstance().IpmiSensorType.TryGetValue(str3, out string text5) ? text5 : "unknown";
                                }
                                else if (Util.GetInstance().ClassToSensorType.TryGetValue(element.Attributes[0].Value, out str3))
                                {
                                    item.sensorType = str3;
                                    if (instanceProperties.TryGetValue("BankLabel", out str3))
                                    {
                                        // For example, BankLabel DIMM A and ElementName Memory 1
                                        // give DIMM A: Memory 1.
                                        item.name = item.name.Insert(0, str3 + ": ");
                                    }
                                    // Power supplies report TotalOutputPower instead; with
                                    // modifier -3 a value of 750000 reads as 750 watts, unless a
                                    // UnitModifier property below replaces the -3.
                                    if ((element.HasAttribute("CLASSNAME") && element.Attributes[0].Value == "OMC_PowerSupply") && instanceProperties.TryGetValue("TotalOutputPower", out str3))
                                    {
                                        item.baseUnits = "Watts";
                                        item.unitModifier = -3;
                                        int.TryParse(str3, out int result2);
                                        item.currentReading = result2;
                                    }
                                }
                                else
                                {
                                    item.sensorType = "System";
                                }
                                // Runs after the power supply branch, so an explicit UnitModifier
                                // replaces the -3 set there.
                                if (instanceProperties.TryGetValue("UnitModifier", out str3))
                                {
                                    int.TryParse(str3, out int result3);
                                    item.unitModifier = result3;
                                }
                                result.Add(item);
                            }
                        }
                    }
                }
                info.healthSystemRuntime = new HealthSystemRuntime {
                    systemHealthInfo = new HostSystemHealthInfo {
                        numericSensorInfo = new HostNumericSensorInfo[result.Count]
                    }
                };
                // The sensors are copied into an array sized to the set's count; with no sensors
                // the array is empty and ValidCimData is cleared.
                result.CopyTo(info.healthSystemRuntime.systemHealthInfo.numericSensorInfo, 0);
                NTrace.post(4, "SIMP", "ParseResult end [" + hostName + "]");
                if (result.Count == 0)
                {
                    this.ValidCimData = false;
                }
            }
            catch (Exception exception)
            {
                this.ValidCimData = false;
                NTrace.post(4, "SIMP", string.Concat(new object[] { "ParseResult failed [", hostName, "], ", exception }));
            }
            return info;
        }

        /// <summary>
        /// Queries go over HTTPS to port 5989 at path /cimom on the ticket's host name.
        /// </summary>
        public string url(string host)
        {
            return ("https://" + host + ":5989/cimom");
        }

        /// <summary>
        /// Same address as url, returned as a Uri.
        /// </summary>
        public Uri Uri(string host)
        {
            return new Uri("https://" + host + ":5989/cimom");
        }

        public bool ValidCimData
        {
            get
            {
                return this._validCimData;
            }
            set
            {
                this._validCimData = value;
            }
        }

        public bool ActiveTask
        {
            get
            {
                return this._activeTask;
            }
            set
            {
                this._activeTask = value;
            }
        }

        public Dictionary<string, CimQueryResult> QueryResult
        {
            get
            {
                return this._queryResult;
            }
            set
            {
                this._queryResult = value;
            }
        }

        public HashSet<WebClientDetailsHolder> CimWebClient
        {
            get
            {
                return this._cimWebClient;
            }
            set
            {
                this._cimWebClient = value;
            }
        }
    }
}
