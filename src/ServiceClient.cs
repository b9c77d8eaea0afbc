/*
 * Reads an applicant's decision, score and identity-verification results from the scoring service.
 * Each public method checks the partner script ID and application ID. It builds a GET URL from the
 * registered score host, a path segment and the application ID, with the script ID as the query,
 * and hands it to the base GET. DataScienceClientBase signs the request, and the lambda wraps the
 * base result in the matching typed response, which parses the body into its model. Failed checks,
 * HTTP errors and exceptions all reach the caller through the same callback.
 */
using System;
using System.Json;
using System.Net.Http;
using System.Runtime.Serialization;

namespace BelriZa
{
    public class ServiceClient : DataScienceClientBase
    {
        /// <summary>
        /// Uses the same JSON keys as the onboarding result model. The serializer binds DataMember
        /// fields by name, including private ones, and does not run field initializers, so a
        /// missing key leaves its field null or zero.
        /// </summary>
        [DataContract]
        public class GetApplicationDecisionResultModel
        {
            [DataMember(Name = "partner_script_id")]
            internal string partner_script_id = "";

            /// <summary>
            /// Read from the JSON key "application_id" here, whereas the score and verification
            /// models fill ApplicationId from "client_id".
            /// </summary>
            [DataMember(Name = "application_id")]
            private string application_id = "";

            [DataMember(Name = "created")]
            internal int created;

            [DataMember(Name = "decision")]
            private string decision = "";

            /// <summary>
            /// Null when the body has no "flags" key.
            /// </summary>
            [DataMember(Name = "flags")]
            internal string[] flags;

            public string PartnerScriptId
            {
                get
                {
                    return partner_script_id;
                }
            }

            public int Created
            {
                get
                {
                    return created;
                }
            }

            public string[] Flags
            {
                get
                {
                    return flags;
                }
            }

            public string ApplicationId
            {
                get
                {
                    return application_id;
                }
            }

            public string Decision
            {
                get
                {
                    return decision;
                }
            }
        }

        /// <summary>
        /// Adds nothing to APIResponse except fixing its model type.
        /// </summary>
        public class GetApplicationDecisionResponse :
            APIResponse<GetApplicationDecisionResultModel>
        {
            public GetApplicationDecisionResponse(Exception error,
                                                  HttpResponseMessage response,
                                                  string body) :
                base(error, response, body)
            { }
        }

        /// <summary>
        /// Score result; unlike the decision model, it reads the application ID from "client_id"
        /// and also carries a partner ID.
        /// </summary>
        [DataContract]
        public class GetApplicationScoreResultModel
        {
            [DataMember(Name = "partner_script_id")]
            internal string partner_script_id = "";

            /// <summary>
            /// The field name and the JSON key differ: "client_id" is exposed as ApplicationId.
            /// </summary>
            [DataMember(Name = "client_id")]
            private string application_id = "";

            [DataMember(Name = "partner_id")]
            private string partner_id = "";

            [DataMember(Name = "created")]
            internal int created;

            [DataMember(Name = "score")]
            internal int score;

            [DataMember(Name = "flags")]
            internal string[] flags;

            public string PartnerScriptId
            {
                get
                {
                    return partner_script_id;
                }
            }

            public int Created
            {
                get
                {
                    return created;
                }
            }

            public int Score
            {
                get
                {
                    return score;
                }
            }

            public string[] Flags
            {
                get
                {
                    return flags;
                }
            }

            public string ApplicationId
            {
                get
                {
                    return application_id;
                }
            }

            public string PartnerId
            {
                get
                {
                    return partner_id;
                }
            }
        }

        /// <summary>
        /// Data holds a GetApplicationScoreResultModel once parsing succeeds and stays null on
        /// error.
        /// </summary>
        public class GetApplicationScoreResponse :
            APIResponse<GetApplicationScoreResultModel>
        {
            public GetApplicationScoreResponse(Exception error,
                                               HttpResponseMessage response,
                                               string body) :
                base(error, response, body)
            { }
        }

        /// <summary>
        /// Verification result with two nested levels: a flat verifications object of strings, and
        /// a probes object whose members are arrays or further objects.
        /// </summary>
        [DataContract]
        public class GetApplicationVerificationResultModel
        {
            [DataMember(Name = "partner_script_id")]
            internal string partner_script_id = "";

            /// <summary>
            /// Nullable, so an explicit JSON null stays null; the false initializer does not apply
            /// during parsing.
            /// </summary>
            [DataMember(Name = "verified_by_facebook")]
            internal bool? verified_by_facebook = false;

            [DataMember(Name = "facebook_photo_url")]
            internal string facebook_photo_url = "";

            /// <summary>
            /// Maps the "verifications" object; every member is a plain string, unlike the members
            /// of the same names in ProbesModel.
            /// </summary>
            [DataContract]
            public class VerificationsModel
            {
                [DataMember(Name = "name")]
                private string name;

                [DataMember(Name = "university")]
                private string university;

                [DataMember(Name = "employer")]
                internal string employer;

                [DataMember(Name = "phone")]
                private string phone;

                [DataMember(Name = "birthday")]
                private string birthday;

                [DataMember(Name = "top_employer")]
                internal string top_employer;

                public string Name
                {
                    get
                    {
                        return name;
                    }
                }

                public string University
                {
                    get
                    {
                        return university;
                    }
                }

                public string Employer
                {
                    get
                    {
                        return employer;
                    }
                }
                public string Phone
                {
                    get
                    {
                        return phone;
                    }
                }

                public string Birthday
                {
                    get
                    {
                        return birthday;
                    }
                }

                public string TopEmployer
                {
                    get
                    {
                        return top_employer;
                    }
                }
            }

            /// <summary>
            /// Despite the initializer, a body without "verifications" leaves this null, so callers
            /// reading Verifications.Name must check it first.
            /// </summary>
            [DataMember(Name = "verifications")]
            private VerificationsModel verifications
                = new VerificationsModel();

            [DataMember(Name = "created")]
            internal int created;

            [DataMember(Name = "flags")]
            internal string[] flags;

            /// <summary>
            /// Maps the "probes" object, whose members differ in shape from those in verifications.
            /// Name is a string array, university and employer are objects that each hold one
            /// string under the same key, and birthday is an array of nullable ints.
            /// </summary>
            [DataContract]
            public class ProbesModel
            {
                [DataMember(Name = "name")]
                private string[] name;

                public string[] Name
                {
                    get
                    {
                        return name;
                    }
                }

                /// <summary>
                /// Nested one level: probes {"university": {"university": "X"}} is read as
                /// Probes.University.University == "X".
                /// </summary>
                [DataMember(Name = "university")]
                private UniversityModel university
                    = new UniversityModel();

                [DataContract]
                public class UniversityModel
                {
                    [DataMember(Name = "university")]
                    private string university;

                    public string University
                    {
                        get
                        {
                            return university;
                        }
                    }
                }

                /// <summary>
                /// Wraps a single "employer" string, read through Probes.Employer.Employer.
                /// </summary>
                [DataContract]
                public class EmployerModel
                {
                    public string Employer
                    {
                        get
                        {
                            return employer;
                        }
                    }

                    [DataMember(Name = "employer")]
                    private string employer = "";
                }

                /// <summary>
                /// Null when probes has no "employer" key.
                /// </summary>
                [DataMember(Name = "employer")]
                internal EmployerModel employer;

                public UniversityModel University
                {
                    get
                    {
                        return university;
                    }
                }

                public EmployerModel Employer
                {
                    get
                    {
                        return employer;
                    }
                }

                [DataMember(Name = "phone")]
                private string phone = "";

                public string Phone
                {
                    get
                    {
                        return phone;
                    }
                }

                /// <summary>
                /// Elements may be JSON null, which int? keeps as null.
                /// </summary>
                [DataMember(Name = "birthday")]
                private int?[] birthday;

                public int?[] Birthday
                {
                    get
                    {
                        return birthday;
                    }
                }

                [DataMember(Name = "top_employer")]
                internal string top_employer;

                public string TopEmployer
                {
                    get
                    {
                        return top_employer;
                    }
                }
            }

            /// <summary>
            /// Same rule as verifications: if the key is absent from the body, this field is null.
            /// </summary>
            [DataMember(Name = "probes")]
            private ProbesModel probes =
                new ProbesModel();

            [DataMember(Name = "client_id")]
            private string application_id = "";

            /// <summary>
            /// Maps the JSON key "_id", exposed as Id; it is distinct from application_id, which
            /// comes from "client_id".
            /// </summary>
            [DataMember(Name = "_id")]
            private string _id = "";

            [DataMember(Name = "partner_id")]
            private string partner_id = "";

            /// <summary>
            /// The serializer fills this protected field by its DataMember name, just like the
            /// private and internal ones.
            /// </summary>
            [DataMember(Name = "updated")]
            protected int updated;

            /// <summary>
            /// Null when the body has no "duplicate_profiles" key.
            /// </summary>
            [DataMember(Name = "duplicate_profiles")]
            internal string[] duplicate_profiles;

            public string PartnerScriptId
            {
                get
                {
                    return partner_script_id;
                }
            }

            public int Updated
            {
                get
                {
                    return updated;
                }
            }

            public string[] DuplicateProfiles
            {
                get
                {
                    return duplicate_profiles;
                }
            }

            public bool? VerifiedByFacebook
            {
                get
                {
                    return verified_by_facebook;
                }
            }

            public string FacebookPhotoURL
            {
                get
                {
                    return facebook_photo_url;
                }
            }

            public int Created
            {
                get
                {
                    return created;
                }
            }

            public string[] Flags
            {
                get
                {
                    return flags;
                }
            }

            public VerificationsModel Verifications
            {
                get
                {
                    return verifications;
                }
            }

            public string ApplicationId
            {
                get
                {
                    return application_id;
                }
            }

            public string Id
            {
                get
                {
                    return _id;
                }
            }

            public string PartnerId
            {
                get
                {
                    return partner_id;
                }
            }

            public ProbesModel Probes
            {
                get
                {
                    return probes;
                }
            }
        }

        /// <summary>
        /// On error no parsing happens, so Data is null and its nested Verifications and Probes
        /// cannot be read.
        /// </summary>
        public class GetApplicationVerificationResponse :
            APIResponse<GetApplicationVerificationResultModel>
        {
            public GetApplicationVerificationResponse(Exception error,
                                                      HttpResponseMessage response,
                                                      string body) :
                base(error, response, body)
            { }
        }

        /// <summary>
        /// Each callback receives one typed response; check IsSuccess or Error before reading Data.
        /// </summary>
        public delegate void GetApplicationDecisionCallback(
            GetApplicationDecisionResponse result);

        public delegate void GetApplicationScoreCallback(
            GetApplicationScoreResponse result);

        public delegate void GetApplicationVerificationCallback(
            GetApplicationVerificationResponse result);

        /// <summary>
        /// The base constructor validates the ID and secret first, so bad credentials throw before
        /// the score host is registered; each instance re-registers the host, overwriting earlier
        /// entries.
        /// </summary>
        public ServiceClient(string apiId, string apiSecret) : 
            base(apiId, apiSecret)
        {
            Hosts.Add("score_service", Config.Urls.ScoreService);
        }

        /// <summary>
        /// Fetches the decision record for one application; either failed check returns right after
        /// calling back.
        /// </summary>
        public void GetApplicationDecision(string partnerScriptId,
                                           string applicationId,
                                           GetApplicationDecisionCallback clientCallback)
        {
            // The script ID is checked first, so when both are empty only its error is reported;
            // these failures call back synchronously with body "{}" and send nothing.
            if (string.IsNullOrEmpty(partnerScriptId))
            {
                clientCallback(
                        new GetApplicationDecisionResponse(
                            new Exception("Partner Script ID is required"), null, "{}"));
                return;
            }

            if (string.IsNullOrEmpty(applicationId))
            {
                clientCallback(
                        new GetApplicationDecisionResponse(
                            new Exception("Application ID is required"), null, "{}"));
                return;
            }

            // For applicationId "a1" and partnerScriptId "p9" this builds "<score
            // host>ApplicationDecision/a1?partner_script_id=p9"; both values are joined as given,
            // and the host text must end in '/'.
            UriBuilder uri = new UriBuilder(Hosts.Get("score_service") +
                                            "ApplicationDecision/" +
                                             applicationId) { Query = "partner_script_id=" + partnerScriptId };

            // No headers are passed here; OnHttpRequesting in the base adds Date and Authorization
            // before sending.
            this.GET(uri.Uri, null,
                        (Exception ex, HttpResponseMessage response, string body) =>
                        {
                            // Runs after the request finishes; the typed response parses the body
                            // only when ex is null.
                            clientCallback(new GetApplicationDecisionResponse(ex, response, body));
                        });
        }

        /// <summary>
        /// Uses the same check order, synchronous failures and URL pattern as
        /// GetApplicationDecision; only the "ClientScore/" segment and the result type differ.
        /// </summary>
        public void GetApplicationScore(string partnerScriptId,
                                        string applicationId,
                                        GetApplicationScoreCallback clientCallback)
        {

            if (string.IsNullOrEmpty(partnerScriptId))
            {
                clientCallback(
                        new GetApplicationScoreResponse(
                                new Exception("Partner Script ID is required"), null, "{}"));
                return;

            }

            if (string.IsNullOrEmpty(applicationId))
            {
                clientCallback(
                        new GetApplicationScoreResponse(
                            new Exception("Application ID is required"), null, "{}"));
                return;
            }

            // With applicationId "a1" and partnerScriptId "p9" this yields "<score
            // host>ClientScore/a1?partner_script_id=p9".
            UriBuilder uri = new UriBuilder(Hosts.Get("score_service") +
                                            "ClientScore/" +
                                             applicationId) { Query = "partner_script_id=" + partnerScriptId };

            // A successful body is parsed into GetApplicationScoreResultModel, which reads the ID
            // from "client_id".
            this.GET(uri.Uri, null,
                        (Exception ex, HttpResponseMessage response, string body) =>
                        {
                            clientCallback(new GetApplicationScoreResponse(ex, response, body));
                        });

        }

        /// <summary>
        /// Fetches the verification record; the request is checked, built and signed exactly like
        /// the other two lookups.
        /// </summary>
        public void GetApplicationVerification(string partnerScriptId,
                                               string applicationId,
                                               GetApplicationVerificationCallback clientCallback)
        {

            if (string.IsNullOrEmpty(partnerScriptId))
            {
                clientCallback(
                        new GetApplicationVerificationResponse(
                                new Exception("Partner Script ID is required"), null, "{}"));
                return;

            }

            if (string.IsNullOrEmpty(applicationId))
            {
                clientCallback(
                        new GetApplicationVerificationResponse(
                            new Exception("Application ID is required"), null, "{}"));
                return;
            }

            // The path segment "ClientVerification/" is followed by the application ID, with the
            // script ID as the query.
            UriBuilder uri = new UriBuilder(Hosts.Get("score_service") +
                                            "ClientVerification/" +
                                             applicationId) { Query = "partner_script_id=" + partnerScriptId };

            this.GET(uri.Uri, null,
                        (Exception ex, HttpResponseMessage response, string body) =>
                        {
                            // Nested members that are absent from the verification body stay null
                            // after parsing, so callers check them before use.
                            clientCallback(
                                new GetApplicationVerificationResponse(ex, response, body));
                        });
        }
    }
}
