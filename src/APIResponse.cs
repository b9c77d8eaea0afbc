/*
 * Wraps the outcome of one service call: the error, the raw HTTP response and the body text. When
 * there is no error, it also holds the body parsed into ResponseDataType by
 * DataContractJsonSerializer. Each typed response subclass passes its three arguments straight
 * here, so every client callback reports success or failure the same way.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace BelriZa
{
    public abstract class APIResponse<ResponseDataType>
    {
        private bool _isSuccess;

        public bool IsSuccess
        {
            get { return _isSuccess; }
        }

        private HttpResponseMessage _response;

        public HttpResponseMessage Response
        {
            get { return _response; }
        }

        private string _body;

        public string Body
        {
            get { return _body; }
        }

        public ResponseDataType _data;

        public ResponseDataType Data
        {
            get { return _data; }
        }

        private Exception _error;

        public Exception Error
        {
            get { return _error; }
        }

        protected APIResponse(Exception error, HttpResponseMessage response, string body)
        {
            _error = error;
            _response = response;
            _body = body;

            // Parsing runs only when error is null; otherwise Data stays default and IsSuccess
            // stays false. A body that does not match ResponseDataType becomes the Error, with
            // Data default and IsSuccess false.
            if (error == null)
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(ResponseDataType));
                MemoryStream stream = new MemoryStream(UTF8Encoding.UTF8.GetBytes(body));

                try
                {
                    _data = (ResponseDataType) serializer.ReadObject(stream);
                    _isSuccess = true;
                }
                catch (SerializationException ex)
                {
                    _error = ex;
                }
            }
        }
    }
}
