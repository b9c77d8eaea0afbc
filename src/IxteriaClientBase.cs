/*
 * Runs one HTTP request per call and reports the outcome through a callback instead of a return
 * value. GET and POST both lead into RunRequest. It first lets the subclass rewrite the method,
 * URI, headers and body through OnHttpRequesting, then sends with a fresh HttpClient. Success, an
 * error status and a thrown exception each end in a single callback call carrying an exception,
 * the response and the body text.
 */
using System;
using System.Collections.Generic;
using System.Json;
using System.Net.Http;
using System.Text;

namespace BelriZa
{
    public abstract class IxteriaClientBase
    {
        protected enum RESTTypes
        {
            HEAD,
            GET,
            POST,
            PUT,
            PATCH,
            DELETE,
            TRACE,
            OPTIONS,
            CONNECT
        }

        protected delegate void ResponseCallback(Exception ex,
                                                 HttpResponseMessage response,
                                                 string body);

        /// <summary>
        /// Subclasses add headers such as signatures here; the arguments are passed by ref, so they
        /// may also be replaced.
        /// </summary>
        protected abstract void OnHttpRequesting(ref RESTTypes method,
                                                 ref Uri uri,
                                                 ref Dictionary<string, string> header,
                                                 ref JsonObject requestBody);

        protected IxteriaClientBase() { }

        protected void GET(Uri uri,
                           Dictionary<string, string> header,
                           ResponseCallback callback)
        {
            RunRequest(RESTTypes.GET, uri, header, null, callback);
        }

        protected void POST(Uri uri,
                            Dictionary<string, string> header,
                            JsonObject requestBody,
                            ResponseCallback callback)
        {
            RunRequest(RESTTypes.POST, uri, header, requestBody, callback);
        }

        /// <summary>
        /// Being async void, this hands control back to the caller at the first await; the outcome
        /// is known only through the callback, and there is no Task to await.
        /// </summary>
        protected async void RunRequest(RESTTypes method,
                                        Uri uri,
                                        Dictionary<string, string> header,
                                        JsonObject requestBody,
                                        ResponseCallback callback)
        {

            // Guarantees a dictionary that OnHttpRequesting can add to.
            if (header == null)
            {
                header = new Dictionary<string, string>();
            }

            OnHttpRequesting(ref method, ref uri, ref header, ref requestBody);

            HttpClient http = new HttpClient();

            // Set once the callback has been handed the outcome, so that an exception the callback
            // itself throws is not reported back to it as a second outcome.
            bool reported = false;

            try
            {
                // Headers go on DefaultRequestHeaders, which here affects only this request
                // because the client is created per call and disposed in finally.
                foreach (var h in header)
                {
                    http.DefaultRequestHeaders.Add(h.Key, h.Value);
                }

                HttpResponseMessage response = null;
                // Only GET and POST have a send branch.
                if (method == RESTTypes.GET)
                {
                    response = await http.GetAsync(uri);
                }
                else if (method == RESTTypes.POST)
                {
                    StringContent content = new StringContent(requestBody.ToString(),
                                                              UTF8Encoding.UTF8,
                                                              "application/json");

                    response = await http.PostAsync(uri.AbsoluteUri, content);
                }

                // The body is read for both success and error statuses, so the callback receives
                // the server's text whenever a response arrived.
                string result = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    reported = true;
                    callback(null, response, result);
                }
                else
                {
                    Exception error;

                    // 401, 403 and 404 get specific messages and any other non-success status gets
                    // a generic one; the response and body are still passed along.
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        error = new Exception("This client is unauthorized! " +
                                              "make sure provided credentials are valid");
                    }
                    else if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    {
                        error = new Exception("This client was forbidden from accessing the server! " +
                                              "the credential provided might not have access to the resource");
                    }
                    else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        error = new Exception("This service URI called by the client does not exist. " +
                                              "Please contact admin");
                    }
                    else
                    {
                        error = new Exception("Server did not return a success response");
                    }

                    reported = true;
                    callback(error, response, result);
                }
            }
            catch (Exception ex) when (!reported)
            {
                // The check compares the exact type name, so only HttpRequestException itself, not
                // a derived type, is wrapped with the connection message, which keeps the original
                // as InnerException.
                if (ex.GetType().Name == "HttpRequestException")
                {
                    Exception exNew = new Exception("Connection to Ixteria service failed. " +
                                                 "Please contact adminitrator", ex);

                    // No response exists in this branch, so the body is a short error text built
                    // from the exception message.
                    callback(exNew, null, CastExceptionToJsonString(exNew));
                }
                else
                {
                    callback(ex, null, CastExceptionToJsonString(ex));
                }
            }
            finally
            {
                if (http != null)
                {
                    http.Dispose();
                }

                http = null;
            }
        }

        /// <summary>
        /// Inserts the message verbatim between single quotes; for example, message "boom" gives "{
        /// error: { message: 'boom', type: '' }}".
        /// </summary>
        protected string CastExceptionToJsonString(Exception ex)
        {
            return "{ " + 
                "error: { message: '" + ex.Message + "', type: '' }" + 
                "}";
        }
    }
}
