/*
 * Sends a JSON call to the address a subclass supplies, and downloads files to disk, both over
 * HttpWebRequest with per-host connection groups. Execute builds the request and, for POST,
 * serializes Input through OnPrepareJsonInput. It then parses the reply into Result, copies it
 * into Output through FillOutputProps and leaves the outcome in ResultCode. A failure may trigger
 * one nested Execute, either after a 401 when ShouldRetryOnAuthFailure agrees or after closing the
 * host's connection group; the shared isRetryRequest flag limits OnCallCompleted to the outermost
 * call. DownloadFile writes to a temporary file, checks its length and an optional checksum, then
 * moves it into place.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

namespace DortaZa
{
    public partial class WebApiBase<TI, TO>
    {
        /// <summary>
        /// Only stores the three strings; Execute takes its address from GetApiUrl, which a
        /// subclass may build from ApiUrl and ApiName.
        /// </summary>
        public WebApiBase(string webApiBaseUrl, string webApiName, string webApiUrl)
        {
            this.webApiBaseUrl = webApiBaseUrl;
            this.webApiName = webApiName;
            this.webApiUrl = webApiUrl;
        }

        public async Task<int> ExecuteAsync(HttpWebRequest wr = null,bool resetConnectionOnError=true,int reqTimeoutInSec=45)
        {
            // Runs the blocking Execute on a thread-pool thread and then reads ResultCode from
            // this instance, so the returned value is whatever the last Execute on this object
            // left there.
            await Task.Run(() =>
            {
                Execute(wr, resetConnectionOnError, reqTimeoutInSec);
            });

            return ResultCode;
        }


        /// <summary>
        /// Returns ResultCode. That is the HTTP status when the reply maps cleanly, 10004 when
        /// copying the reply into Output throws, 10001 for non-web exceptions and, for web
        /// failures, the value chosen in the catch below. Example: the base GetApiUrl returns an
        /// empty string, new Uri throws, and the call ends with 10001 and still runs
        /// OnCallCompleted.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Execute(HttpWebRequest wr = null, bool resetConnectionOnError = true, int reqTimeoutInSec = 45)
        {
            string host = string.Empty;
            Uri site = null;


            try
            {
                var uri = GetApiUrl();


                site = new Uri(uri);
                host = site.Host;

                HttpWebRequest wrl = (HttpWebRequest)WebRequest.Create(site);


                if(wr!=null)
                    wr = wrl;


                // Grouping connections by host lets the error path close just this host's pooled
                // connections with CloseConnectionGroup.
                wrl.ConnectionGroupName = host;
                // Any method other than Post is sent as GET with no body.
                wrl.Method = Method == WebApiRequestMethod.Post ? "POST" : "GET";
                // The headers are cleared before the subclass hook, so the hook starts from an
                // empty collection; the two fixed headers are added after it.
                wrl.Headers.Clear();
                wrl.ContentType = "application/json";
                OnPreparingRequestHeader(wrl.Headers);


                wrl.Headers.Add("Release", "qa");
                wrl.Headers.Add("Version", "qa");

                wrl.KeepAlive = true;
                // A null proxy sends the request straight to the host and skips proxy lookup.
                wrl.Proxy = null;

                // These settings belong to the endpoint's shared service point, so they also
                // affect other requests to the same host; without the 100-Continue wait, a POST
                // body goes out right after the headers.
                wrl.ServicePoint.Expect100Continue = false;
                wrl.ServicePoint.UseNagleAlgorithm = false;
                wrl.ServicePoint.ConnectionLimit = 5;

                // ReadWriteTimeout limits stream reads and writes to 60 s, while Timeout below
                // limits GetRequestStream and GetResponse; the default of 45 seconds gives 45000
                // ms.
                wrl.ReadWriteTimeout = 60000;

                wrl.Timeout = reqTimeoutInSec*1000;


                if (Method == WebApiRequestMethod.Post)
                {
                    var jo = new JsonObject();
                    OnPrepareJsonInput(jo);


                    var json = jo.Stringify();
                    byte[] data = Encoding.UTF8.GetBytes(json);

                    // ContentLength has to be set before GetRequestStream, so that the declared
                    // length matches the bytes written.
                    wrl.ContentLength = data.Length;

                    int totalBytes = data.Length;
                    using (var stream = wrl.GetRequestStream())
                    {
                        int sentBytes = 0;
              
                        // Writes the body in pieces of at most 1020 bytes and flushes each one; a
                        // 2500-byte body goes out as 1020, 1020 and 460, and the do-while runs at
                        // least once.
                        do
                        {
                        var packSize = (totalBytes - sentBytes) >= 1020? 1020 : totalBytes - sentBytes;
                        stream.Write(data, sentBytes, packSize);
                            stream.Flush();
                            sentBytes += packSize;
                        } while (sentBytes < totalBytes);
                    }
                }

                using (HttpWebResponse wres = (HttpWebResponse)wrl.GetResponse())
                {
                    // GetResponse returns only for statuses it does not treat as errors; 4xx and
                    // 5xx replies arrive as a WebException and are handled in the catch.
                    ResultCode = (int)wres.StatusCode;

                    string jsonresult = string.Empty;
                    using (var stream = wres.GetResponseStream())
                    {
                        // A null stream leaves jsonresult empty, which the next step treats like a
                        // literal null.
                        if (stream != null)
                            using (StreamReader reader = new StreamReader(stream))
                                jsonresult = reader.ReadToEnd();
                    }

                    // An empty body, or the text null in any letter case, becomes an empty object,
                    // so FillOutputProps reads from an empty object instead of a null.
                    Result = jsonresult.ToLower() == "null" || string.IsNullOrEmpty(jsonresult) ? JsonValue.Parse("{}") : JsonValue.Parse(jsonresult);


                    try
                    {
                        // If mapping Result into Output fails, the parsed Result is kept but the
                        // status is replaced with 10004.
                        FillOutputProps();
                    }
                    catch(Exception er)
                    {
                        ResultCode= 10004;
                    }
                }
            }
            catch (WebException wex)
            {
                // wex.Response is set when the server answered with an error status; it is null
                // for failures such as timeouts or name resolution errors.
                HttpWebResponse webResponse = null;
                if (wex.Response != null)
                    webResponse = wex.Response as HttpWebResponse;

                // The socket error may sit one or two levels down the inner-exception chain, so
                // both levels are checked.
                var innerException = wex.InnerException as SocketException ?? wex.InnerException?.InnerException as SocketException;

                // A refused connection is reported as the SocketError value itself and is not
                // retried here.
                if (innerException != null && innerException.SocketErrorCode == SocketError.ConnectionRefused)
                {
                    ResultCode = (int)SocketError.ConnectionRefused;
                }
                else if (!isRetryRequest && webResponse != null && webResponse.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // On the first 401 of a call chain the status is recorded, and if the subclass
                    // asks for it the whole request runs once more with isRetryRequest set. The
                    // flag blocks a second auth retry and suppresses OnCallCompleted inside the
                    // nested call, whose ResultCode then stands.
                    ResultCode = 401;
                    if (this.ShouldRetryOnAuthFailure())
                    {
                        isRetryRequest = true;
                        Execute(wr,resetConnectionOnError,reqTimeoutInSec);
                        isRetryRequest = false;
                    }
                }
                
                else if (resetConnectionOnError && (webResponse == null ||
                    webResponse.StatusCode != HttpStatusCode.NotFound && webResponse.StatusCode != HttpStatusCode.Forbidden &&
                     !(webResponse.StatusCode == HttpStatusCode.Unauthorized)))
                {
                    try
                    {
                        // Reached when reset is allowed and there was either no response or a
                        // status other than 404, 403 or 401. Closing the host's connection group
                        // drops pooled keep-alive connections before one retry with a 15-second
                        // timeout and reset turned off, so the retry cannot reset again. Example:
                        // a timeout without a response closes the group and retries, and a second
                        // timeout lands in the else branch with 10002.
                        var sp = ServicePointManager.FindServicePoint(site);
                        if (sp != null)
                        {
                            sp.CloseConnectionGroup(host);
                        }
                    }
                    catch (Exception) { }

                    // A reset within a 401 retry gives that retry's flag back, so only the first
                    // call reports OnCallCompleted.
                    bool wasRetryRequest = isRetryRequest;
                    isRetryRequest = true;
                    Execute(wr, false,15);
                    isRetryRequest = wasRetryRequest;
                }
                else
                {

                    // Covers the case with reset off, a 404 or 403, or a 401 during a retry. A
                    // cancelled request that has a response gives 10003, any other response gives
                    // its HTTP status, and no response gives 10002.
                    if (wex.Response != null)
                    {
                        if (wex.Status == WebExceptionStatus.RequestCanceled)
                        {
                            ResultCode = 10003;
                        }
                        else
                        {
                            ResultCode = webResponse != null ? (int)webResponse.StatusCode : 10002;
                        }
                    }
                    else
                    {
                        ResultCode = 10002;
                    }
                }

                // An error response holds its connection until it is closed.
                if (webResponse != null)
                    webResponse.Close();
            }
            catch (Exception ex)
            {
                ResultCode = 10001;
            }

            // Nested retries skip this, so OnCallCompleted runs once per outermost call, after the
            // final ResultCode is set, on success and failure alike.
            if (!isRetryRequest)
                OnCallCompleted();

            return ResultCode;
        }

        /// <summary>
        /// Runs DownloadFile on a thread-pool thread; resetConnectionOnError and the checksum are
        /// not passed, so neither a retry nor a checksum check takes place.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<int> DownloadFileAsync(string url, string filePath,string transferId="", FileTransferProgressIndicator progressHandler=null ,HttpWebRequest wr = null)
        {
            return await Task.Run(() =>
            {
                return DownloadFile(url, filePath, transferId, progressHandler,wr);
            });
        }



        //Change Log 03/10/2017: added file checksum parameter check to check after file downloaded
        //If getting httpwebrequest exception "The response ended prematurely." then download it again
        //Change Log 29/04/2016: changed add two header parameter with value release and version(qa)
        //Change Log 29/03/2016: checked reset connection issue due to get 404 File not found- now not calling reset connection if wres.StatusCode =404
        //return response code on success for future operation
        //Change Log 26/01/2017: added two new parameter progress transferid and progress handler to report download progress to ongoing transfer notification
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int DownloadFile(string url, string filePath, string transferId = "", FileTransferProgressIndicator progressHandler = null, HttpWebRequest wr=null, bool resetConnectionOnError = false,string fileChksm="")
        {
            // Returns the HTTP status on a completed response (200 when the file was stored),
            // 10002 for a length mismatch or a failure without a response, 10005 for a checksum
            // mismatch and 10001 for other exceptions. The folder is created before the try, so an
            // exception there reaches the caller. Data goes to filePath plus .dwnld first, and the
            // target is touched only after the checks pass.
            string host = string.Empty;
            string tmpFilePath = filePath + ".dwnld";
            Uri site = null;

            if (!Directory.Exists(Path.GetDirectoryName(filePath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                FileUtils.PreventFolderFromAppearingInGallery(Path.GetDirectoryName(filePath));
            }

            try
            {
                site = new Uri(url);
                host = site.Host;

                HttpWebRequest wrl = (HttpWebRequest)WebRequest.Create(url);
                if (wr != null)
                    wr = wrl;

                // Uses the same per-host grouping as Execute, though the retries below do not
                // close the group.
                wrl.ConnectionGroupName = host;
                wrl.Headers.Add("Release", "qa");
                wrl.Headers.Add("Version", "qa");

                wrl.KeepAlive = true;
                wrl.Proxy = null;
                   
                wrl.ReadWriteTimeout = 60000;
                // Timeout covers connecting and GetResponse; the ReadTimeout set below replaces
                // the 60 s read limit with 20 s per read where the stream supports it.
                wrl.Timeout = 60000;
                wrl.ServicePoint.ConnectionLimit = 5;

                using (var wres = wrl.GetResponse())
                {
                    if (wres != null)
                    {
                        // ContentLength is -1 when the server sends no length; TotalSize > 0 then
                        // turns off both progress reporting and the length check.
                        long TotalSize = wres.ContentLength;

                        using (var stream = wres.GetResponseStream())
                        {
                            if (stream.CanTimeout)
                                stream.ReadTimeout = 20000;
                            using (var fs = File.Create(tmpFilePath))
                            {
                                byte[] buffer = new byte[4096];
                                int size = 0;
                                var nTotalRead = 0;
                                int percentage = 0;

                                //Reduce frequency of progress indicator call
                                DateTime lastProgress = DateTime.Now.AddSeconds(-5);

                                // Reads until Read returns 0, and that last pass writes zero
                                // bytes. Because lastProgress starts five seconds back, the first
                                // chunk reports at once; later reports come at most once per
                                // second.
                                do
                                {
                                    size = stream.Read(buffer, 0, buffer.Length);

                                    fs.Write(buffer, 0, size);

                                    nTotalRead += size;

                                    if (progressHandler != null && TotalSize > 0)
                                    {
                                        DateTime current = DateTime.Now;

                                        if(current.Subtract(lastProgress).TotalSeconds>=1)
                                            {
                                            // 100L forces long arithmetic, so 100 times a large
                                            // byte count cannot overflow int; for example,
                                            // 1,500,000 of 3,000,000 bytes gives 50.
                                            percentage = (int)(100L * nTotalRead / TotalSize);

                                            progressHandler(transferId, percentage);
                                            lastProgress = current;

                                        }
                                    }


                                } while (size > 0);

                                // The temp file is closed before the length check, the checksum
                                // and the move, which all need it released.
                                fs.Flush();
                                fs.Close();
                                
                                // A body shorter or longer than the declared length is discarded
                                // with 10002, and the target file is left alone.
                                if (TotalSize > 0 && nTotalRead != TotalSize)
                                {
                                    if (System.IO.File.Exists(tmpFilePath))
                                        System.IO.File.Delete(tmpFilePath);

                                    return 10002;
                                }
                            }


                            if (!string.IsNullOrEmpty(fileChksm))
                            {
                                string downloadedFileChecksum = FileUtils.GetFileChecksum(tmpFilePath);

                                // This is a plain string comparison, so the expected checksum must
                                // match the format of FileUtils.GetFileChecksum exactly, including
                                // letter case.
                                if (downloadedFileChecksum != fileChksm)
                                {
                                    if (System.IO.File.Exists(tmpFilePath))
                                        System.IO.File.Delete(tmpFilePath);

                                    return 10005;
                                }
                            }

                            // File.Move does not overwrite, so an existing target is deleted
                            // first.
                            if (System.IO.File.Exists(filePath))
                                System.IO.File.Delete(filePath);     
                           
                            
                            System.IO.File.Move(tmpFilePath, filePath);
                           

                        }
                    }
                    // GetResponse returns only for non-error statuses, so this removes the stored
                    // file for a success code other than 200, such as 206, while still returning
                    // that code.
                    if (((HttpWebResponse)wres).StatusCode != HttpStatusCode.OK)
                        System.IO.File.Delete(filePath);



                    return (int)((HttpWebResponse)wres).StatusCode;
                }
            }
            catch (WebException wex)
            {
                // File.Delete ignores a missing file, so this also works when the failure came
                // before the temp file was created.
                System.IO.File.Delete(tmpFilePath);

                // A retry runs at most once, because it passes resetConnectionOnError as false; a
                // second failure returns a code instead of recursing.
                if (wex.Response == null && resetConnectionOnError)
                {
                    return DownloadFile(url, filePath,transferId, progressHandler,wr ,false, fileChksm);
                }
                else
                {
                    // Disposed on leaving this block, so the error response frees its connection.
                    using HttpWebResponse wres = wex.Response as HttpWebResponse;
                    if (wres != null)
                    {

                        // 404, 401, 500 and 403 are returned as they are; other statuses get one
                        // retry when reset is on.
                        if (resetConnectionOnError && wres.StatusCode != HttpStatusCode.NotFound && wres.StatusCode != HttpStatusCode.Unauthorized && wres.StatusCode != HttpStatusCode.InternalServerError && wres.StatusCode != HttpStatusCode.Forbidden)
                        {
                            
                            return DownloadFile(url, filePath, transferId, progressHandler, wr, false, fileChksm);
                        }
                        else
                        {

                            return (int)wres.StatusCode;
                        }
                    }
                    else
                    {
                        // Reached when reset is off and there is no response, or when the response
                        // is not an HttpWebResponse.
                        if (resetConnectionOnError)
                            return DownloadFile(url, filePath, transferId, progressHandler, wr, false, fileChksm);

                        return 10002;
                    }
                }
            }
            catch (Exception ex)
            {
                // The using blocks have closed the temp file by the time this runs, so it can be
                // deleted.
                System.IO.File.Delete(tmpFilePath);
                return 10001;
            }
        }
	}

}
