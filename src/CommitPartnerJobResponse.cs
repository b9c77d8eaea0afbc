/*
 * Result types for committing a partner job. The body's "success" flag is parsed into
 * CommitPartnerJobResultModel and is separate from APIResponse.IsSuccess, which only reports that
 * no transport or HTTP error occurred.
 */
using System;
using System.Json;
using System.Net.Http;

namespace BelriZa
{
    [System.Runtime.Serialization.DataContract]
    public class CommitPartnerJobResultModel
    {
        [System.Runtime.Serialization.DataMember(Name = "success")]
        internal bool success;

        public bool IsSuccess
        {
            get
            {
                return success;
            }
        }
    }

    public class CommitPartnerJobResponse : APIResponse<CommitPartnerJobResultModel>
    {
        public CommitPartnerJobResponse(Exception error,
                                        HttpResponseMessage response,
                                        string body) :
            base(error, response, body)
        { }
    }
}
