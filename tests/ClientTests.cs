/*
 * One test a job of the two clients, run against the stand-in service started in-process on a
 * free local port, then the error paths that those jobs rest on.
 */
using System;
using System.Json;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using BelriZa.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelriZa.Tests
{
    public class ClientTests : IDisposable
    {
        private const string Id = "test-id";
        private const string Secret = "test-secret";
        private const string Script = "script-1";

        private readonly StandInService _service;
        /// <summary>
        /// The port is picked once per instance, and xUnit creates a new instance for each test, so
        /// each test gets its own service, port and empty set of applications.
        /// </summary>
        private readonly string _url = "http://localhost:" + FreePort() + "/";

        public ClientTests()
        {
            _service = new StandInService(_url, Id, Secret);
            _service.Start();
            // Config.Urls is static and shared, so the assembly turns off test parallelization;
            // each test's constructor points both URLs back at its own service, which undoes any
            // change a previous test made.
            Config.Urls.ScoreService = _url;
            Config.Urls.OnboardingService = _url;
        }

        public void Dispose()
        {
            // Closing the listener makes the service's pending GetContextAsync throw, which ends
            // its serving loop.
            _service.Stop();
        }

        private static int FreePort()
        {
            // Binding port 0 lets the operating system choose a free port; the listener is stopped
            // at once, so the port is free again for the service or, in the connection test, left
            // with nothing listening.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Starts a call and waits for the response that its callback receives.
        /// </summary>
        private static T Await<T>(Action<Action<T>> call)
        {
            // SetResult throws if it is called a second time, so a client that calls back twice
            // surfaces as an exception in its callback.
            TaskCompletionSource<T> source = new TaskCompletionSource<T>();
            call(result => source.SetResult(result));
            // Waiting with a timeout turns a callback that never comes into a failed assertion
            // after 10 seconds instead of a hung test; once the wait succeeds, Result returns at
            // once.
            Assert.True(source.Task.Wait(TimeSpan.FromSeconds(10)), "no callback within 10 seconds");
            return source.Task.Result;
        }

        /// <summary>
        /// No top_employer is ever added, so every application built here is flagged for
        /// top_employer; the birthday's last part "xx" is not a number.
        /// </summary>
        private static JsonObject Data(string phone, string employer)
        {
            JsonObject data = new JsonObject();
            data.Add("name", "Ada King Lovelace");
            data.Add("university", "London");
            data.Add("employer", employer);
            data.Add("phone", phone);
            data.Add("birthday", "1815-12-xx");
            return data;
        }

        private static OnboardingClient.CreatePartnerApplicationResponse Create(string script, string applicationId,
                                                                                JsonObject data)
        {
            return Await<OnboardingClient.CreatePartnerApplicationResponse>(done =>
                new OnboardingClient().CreatePartnerApplication("partner-1", script, applicationId, null,
                    OnboardingClient.AppTypes.VERIFI_ME, "install-1", data, r => done(r)));
        }

        [Fact]
        public void ServiceClientRequiresIdAndSecret()
        {
            // Assert.Throws checks the exact type, so the constructor must throw a plain
            // Exception, for an empty id as for a null secret.
            Assert.Equal("API ID is required", Assert.Throws<Exception>(() => new ServiceClient("", Secret)).Message);
            Assert.Equal("API SECRET is required", Assert.Throws<Exception>(() => new ServiceClient(Id, null)).Message);
        }

        [Fact]
        public void CreatePartnerApplicationReportsComputedDecision()
        {
            // The service treats empty text as missing, so the empty employer and the absent
            // top_employer give two flags, and any flag makes the decision "review" rather than
            // "approved".
            var result = Create(Script, "create-1", Data("555-0101", ""));

            Assert.True(result.IsSuccess);
            Assert.Equal("create-1", result.Data.ApplicationId);
            Assert.Equal("review", result.Data.Decision);
            Assert.Equal(new[] { "employer", "top_employer" }, result.Data.Flags);
        }

        [Fact]
        public void CreatePartnerApplicationChecksIdsBeforeSending()
        {
            foreach (var (script, applicationId, message) in new[]
                     {
                         ("", "", "Partner Script ID is required"),
                         (Script, "", "Application ID is required")
                     })
            {
                // No wait is used here: the test requires the callback to have run before
                // CreatePartnerApplication returns, with no response, when an id is empty.
                OnboardingClient.CreatePartnerApplicationResponse result = null;
                new OnboardingClient().CreatePartnerApplication("partner-1", script, applicationId, null,
                    OnboardingClient.AppTypes.IXTERIA, "install-1", new JsonObject(), r => result = r);

                Assert.NotNull(result);
                Assert.False(result.IsSuccess);
                Assert.Equal(message, result.Error.Message);
                Assert.Null(result.Response);
            }
        }

        [Fact]
        public void GetApplicationDecisionReadsDecision()
        {
            Create(Script, "decision-1", Data("555-0201", "Engines"));

            var result = Await<ServiceClient.GetApplicationDecisionResponse>(done =>
                new ServiceClient(Id, Secret).GetApplicationDecision(Script, "decision-1", r => done(r)));

            Assert.True(result.IsSuccess);
            Assert.Equal("decision-1", result.Data.ApplicationId);
            Assert.Equal("review", result.Data.Decision);
            // With employer "Engines" only top_employer is missing, so the single flag still gives
            // "review".
            Assert.Equal(new[] { "top_employer" }, result.Data.Flags);
        }

        [Fact]
        public void GetApplicationScoreReadsScore()
        {
            Create(Script, "score-1", Data("555-0301", ""));

            var result = Await<ServiceClient.GetApplicationScoreResponse>(done =>
                new ServiceClient(Id, Secret).GetApplicationScore(Script, "score-1", r => done(r)));

            Assert.True(result.IsSuccess);
            // Two of the six fields are missing, so the score is 100 * (6 - 2) / 6 = 400 / 6,
            // which integer division makes 66.
            Assert.Equal(66, result.Data.Score);
            Assert.Equal("score-1", result.Data.ApplicationId);
            Assert.Equal("partner-1", result.Data.PartnerId);
        }

        [Fact]
        public void GetApplicationVerificationReadsNestedResults()
        {
            Create(Script, "verify-1", Data("555-0401", "Engines"));
            // Both applications share the phone 555-0401, so the service lists the other one as a
            // duplicate profile of verify-2.
            Create(Script, "verify-2", Data("555-0401", "Engines"));

            var result = Await<ServiceClient.GetApplicationVerificationResponse>(done =>
                new ServiceClient(Id, Secret).GetApplicationVerification(Script, "verify-2", r => done(r)));

            Assert.True(result.IsSuccess);
            Assert.Equal("verified", result.Data.Verifications.Name);
            Assert.Equal("missing", result.Data.Verifications.TopEmployer);
            Assert.Equal(new[] { "Ada", "King", "Lovelace" }, result.Data.Probes.Name);
            Assert.Equal("London", result.Data.Probes.University.University);
            Assert.Equal("Engines", result.Data.Probes.Employer.Employer);
            // The birthday "1815-12-xx" is split on '-' and each part parsed as an integer; "xx"
            // fails and becomes null.
            Assert.Equal(new int?[] { 1815, 12, null }, result.Data.Probes.Birthday);
            Assert.Equal(new[] { "verify-1" }, result.Data.DuplicateProfiles);
        }

        [Fact]
        public void ServiceErrorsReachTheCallback()
        {
            Create(Script, "error-1", Data("555-0501", "Engines"));

            // Each case breaks one check in the service: a wrong secret gives a signature mismatch
            // (401), another script id a mismatch with the stored one (403), and an unknown
            // application id a 404; the test expects the client's error text to contain the given
            // words.
            foreach (var (secret, script, applicationId, status, message) in new[]
                     {
                         ("wrong", Script, "error-1", HttpStatusCode.Unauthorized, "This client is unauthorized!"),
                         (Secret, "script-2", "error-1", HttpStatusCode.Forbidden, "forbidden"),
                         (Secret, Script, "unknown", HttpStatusCode.NotFound, "does not exist")
                     })
            {
                var result = Await<ServiceClient.GetApplicationScoreResponse>(done =>
                    new ServiceClient(Id, secret).GetApplicationScore(script, applicationId, r => done(r)));

                Assert.False(result.IsSuccess);
                Assert.Null(result.Data);
                Assert.Equal(status, result.Response.StatusCode);
                Assert.Contains(message, result.Error.Message);
            }
        }

        /// <summary>
        /// Runs posted work at once and keeps what it throws, so that an exception escaping a
        /// callback reaches the test instead of ending the run.
        /// </summary>
        private class CatchingContext : SynchronizationContext
        {
            public readonly TaskCompletionSource<Exception> Thrown = new TaskCompletionSource<Exception>();

            /// <summary>
            /// Running the work inline inside try means an exception thrown by a callback that is
            /// posted here is caught and stored rather than lost on a pool thread.
            /// </summary>
            public override void Post(SendOrPostCallback work, object state)
            {
                try
                {
                    work(state);
                }
                catch (Exception ex)
                {
                    // TrySetResult keeps only the first exception and never throws if another one
                    // arrives.
                    Thrown.TrySetResult(ex);
                }
            }
        }

        [Fact]
        public void EachRequestCallsBackOnce()
        {
            JsonObject data = Data("555-0601", "Engines");
            // The service copies verified_by_facebook into the verification answer unchanged, here
            // as the text "yes".
            data.Add("verified_by_facebook", "yes");
            Create(Script, "once-1", data);

            var result = Await<ServiceClient.GetApplicationVerificationResponse>(done =>
                new ServiceClient(Id, Secret).GetApplicationVerification(Script, "once-1", r => done(r)));

            // The test requires this answer, though it arrives with status 200, to end in a
            // SerializationException passed to the callback instead of a successful result.
            Assert.False(result.IsSuccess);
            Assert.IsType<SerializationException>(result.Error);
            Assert.Equal(HttpStatusCode.OK, result.Response.StatusCode);

            int calls = 0;
            CatchingContext context = new CatchingContext();
            SynchronizationContext original = SynchronizationContext.Current;
            // The context is installed only around the call that starts the request, and the
            // original is put back in finally so later code on this thread is unaffected.
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                new ServiceClient(Id, Secret).GetApplicationScore(Script, "once-1", r =>
                {
                    calls++;
                    // The test requires this exception to come out through the installed context's
                    // Post, and calls to stay at 1, so a throwing callback must not lead to a
                    // second callback.
                    throw new InvalidOperationException("callback failed");
                });
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(original);
            }

            // calls is increased before the throw, so once the exception has been stored the count
            // is final.
            Assert.True(context.Thrown.Task.Wait(TimeSpan.FromSeconds(10)), "the callback's exception was lost");
            Assert.Equal("callback failed", context.Thrown.Task.Result.Message);
            Assert.Equal(1, calls);
        }

        [Fact]
        public void ClosedPortGivesConnectionFailure()
        {
            // A fresh free port has nothing listening on it, so the request cannot connect; the
            // client is created afterwards so that it takes this URL.
            Config.Urls.ScoreService = "http://localhost:" + FreePort() + "/";

            var result = Await<ServiceClient.GetApplicationDecisionResponse>(done =>
                new ServiceClient(Id, Secret).GetApplicationDecision(Script, "any", r => done(r)));

            Assert.False(result.IsSuccess);
            Assert.Null(result.Data);
            // With no connection there is no HTTP response, so both Response and Data are expected
            // to be null.
            Assert.Null(result.Response);
            Assert.StartsWith("Connection to Ixteria service failed.", result.Error.Message);
        }

        [Fact]
        public void CommitPartnerJobResponseParsesSuccessFlag()
        {
            // With no error the success flag is read from the text; when an error is given, Data
            // is expected to stay null even though the text is valid JSON.
            Assert.True(new CommitPartnerJobResponse(null, null, "{\"success\":true}").Data.IsSuccess);
            Assert.Null(new CommitPartnerJobResponse(new Exception("failed"), null, "{}").Data);
        }
    }
}
