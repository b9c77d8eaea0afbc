/*
 * Registers an applicant with the onboarding service through one unsigned POST.
 * CreatePartnerApplication checks the two required IDs, builds a JSON payload and posts it to the
 * registered onboarding host. The base-class result is wrapped in
 * CreatePartnerApplicationResponse, whose constructor parses the body into
 * CreatePartnerApplicationResultModel when no error occurred. Every outcome, including a failed
 * check, reaches the caller only through the callback.
 */
using System;
using System.Collections.Generic;
using System.Json;
using System.Net.Http;
using System.Runtime.Serialization;

namespace BelriZa
{
    public class OnboardingClient : IxteriaClientBase
    {
        public enum AppTypes
        {
            IXTERIA,
            VERIFI_ME
        }

        /// <summary>
        /// DataContractJsonSerializer fills the private and internal fields through their
        /// DataMember names and does not run field initializers. A key missing from the body
        /// therefore leaves its field null or zero rather than "".
        /// </summary>
        [DataContract]
        public class CreatePartnerApplicationResultModel
        {
            [DataMember(Name = "partner_script_id")]
            internal string partner_script_id = "";

            [DataMember(Name = "application_id")]
            private string application_id = "";

            [DataMember(Name = "created")]
            internal int created;

            [DataMember(Name = "decision")]
            private string decision = "";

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

        public class CreatePartnerApplicationResponse :
            APIResponse<CreatePartnerApplicationResultModel>
        {
            public CreatePartnerApplicationResponse(Exception error,
                                                    HttpResponseMessage response,
                                                    string body) :
                base(error, response, body)
            { }
        }

        public delegate void CreatePartnerApplicationCallback(
            CreatePartnerApplicationResponse result);

        /// <summary>
        /// Each new instance re-registers the onboarding host, overwriting any earlier entry under
        /// that name.
        /// </summary>
        public OnboardingClient() : base()
        {
            Hosts.Add("onboarding_service", Config.Urls.OnboardingService);
        }

        /// <summary>
        /// Left empty, so onboarding requests carry no Date or Authorization headers, unlike
        /// ServiceClient requests.
        /// </summary>
        protected override void OnHttpRequesting(ref RESTTypes method,
                                                 ref Uri uri,
                                                 ref System.Collections.Generic.Dictionary<string, string> header,
                                                 ref JsonObject requestBody)
        {
        }

        public void CreatePartnerApplication(string partnerId,
                                             string partnerScriptId,
                                             string applicationId,
                                             JsonObject partnerData,
                                             AppTypes applicationType,
                                             string mobilInstallationId,
                                             JsonObject verificationData,
                                             CreatePartnerApplicationCallback clientCallback)
        {
            // The script ID is checked first, so when both IDs are empty only its error is
            // reported; the callback runs synchronously here and no request is sent.
            if (string.IsNullOrEmpty(partnerScriptId))
            {
                clientCallback(
                    new CreatePartnerApplicationResponse(
                        new Exception("Partner Script ID is required"), null, "{}"));

                return;
            }

            if (string.IsNullOrEmpty(applicationId))
            {
                clientCallback(
                    new CreatePartnerApplicationResponse(
                        new Exception("Application ID is required"), null, "{}"));

                return;
            }

            // Adding a string to a Uri uses the Uri's text form, so the configured host must end
            // in '/' for the path to join correctly.
            UriBuilder uri = new UriBuilder(Hosts.Get("onboarding_service") + "service/token?method=token");

            // applicationId is sent as "client_id" and the enum name as "application_name", so
            // AppTypes.VERIFI_ME becomes "VERIFI_ME"; partnerId, verificationData and
            // mobilInstallationId are not checked.
            JsonObject data = new JsonObject(
                new KeyValuePair<string, System.Json.JsonValue>("partner_id", partnerId),
                new KeyValuePair<string, System.Json.JsonValue>("partner_script_id", partnerScriptId),
                new KeyValuePair<string, System.Json.JsonValue>("client_id", applicationId),
                new KeyValuePair<string, System.Json.JsonValue>("application_name", applicationType.ToString()),
                new KeyValuePair<string, System.Json.JsonValue>("verification_data", verificationData),
                new KeyValuePair<string, System.Json.JsonValue>("installation_id", mobilInstallationId));

            // partner_data is added only when it is non-null, while the keys above are added
            // whatever their values.
            if (partnerData != null)
            {
                data.Add("partner_data", partnerData);
            }

            // RunRequest replaces the null headers with an empty dictionary, and the lambda turns
            // the base callback's three values into the typed response.
            this.POST(uri.Uri, null, data,
                        (Exception ex, HttpResponseMessage response, string body) =>
                        {
                            clientCallback(new CreatePartnerApplicationResponse(ex, response, body));
                        });
        }
    }
}
