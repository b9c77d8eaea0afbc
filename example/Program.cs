/*
 * Creates an application through the onboarding service, then reads its decision, score and
 * verification from the scoring service:
 * dotnet run --project example -- <url> <apiId> <apiSecret> <partnerScriptId> <applicationId>
 * The callbacks come back on another thread, so each call waits for its own before going on.
 */
using System;
using System.Json;
using System.Threading;

namespace BelriZa.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Any count other than five stops the program with exit code 2 before any request is
            // made.
            if (args.Length != 5)
            {
                Console.Error.WriteLine("usage: <url> <apiId> <apiSecret> <partnerScriptId> <applicationId>");
                Environment.Exit(2);
            }

            string scriptId = args[3];
            string applicationId = args[4];
            // Both services are given the same base URL, and this must happen before either client
            // is created, since the clients take the URLs when they are constructed.
            Config.Urls.ScoreService = args[0];
            Config.Urls.OnboardingService = args[0];

            JsonObject verificationData = new JsonObject();
            verificationData.Add("name", "Ada Lovelace");
            verificationData.Add("university", "University of London");
            verificationData.Add("employer", "Analytical Engines");
            verificationData.Add("phone", "+44 20 7946 0000");
            verificationData.Add("birthday", "1815-12-10");
            verificationData.Add("top_employer", "");

            // One event serves all four calls: each callback sets it and Wait resets it
            // afterwards, so each wait is released by the callback of the call just made.
            ManualResetEvent done = new ManualResetEvent(false);

            // The lookups below read this same script and application id, so they depend on this
            // create step having run first.
            new OnboardingClient().CreatePartnerApplication("partner-1", scriptId, applicationId, null,
                OnboardingClient.AppTypes.IXTERIA, "install-1", verificationData, result =>
                {
                    // Report prints the failure and returns false, so result.Data is read only
                    // after a success.
                    if (Report(result.IsSuccess, result.Error, "create"))
                    {
                        Console.WriteLine("create: decision {0}, flags [{1}]",
                                          result.Data.Decision, string.Join(", ", result.Data.Flags));
                    }
                    // The event is set on failure as well, otherwise Wait would always sit out its
                    // full 30 seconds.
                    done.Set();
                });
            Wait(done);

            // Only the lookups use the API id and secret; the create call above is made without
            // them.
            ServiceClient client = new ServiceClient(args[1], args[2]);

            client.GetApplicationDecision(scriptId, applicationId, result =>
            {
                if (Report(result.IsSuccess, result.Error, "decision"))
                {
                    Console.WriteLine("decision: {0}", result.Data.Decision);
                }
                done.Set();
            });
            Wait(done);

            client.GetApplicationScore(scriptId, applicationId, result =>
            {
                if (Report(result.IsSuccess, result.Error, "score"))
                {
                    Console.WriteLine("score: {0}", result.Data.Score);
                }
                done.Set();
            });
            Wait(done);

            client.GetApplicationVerification(scriptId, applicationId, result =>
            {
                if (Report(result.IsSuccess, result.Error, "verification"))
                {
                    // Verifications hold one status per field, while Probes hold the parsed parts
                    // of the posted values: name words, nested university and employer objects,
                    // and birthday parts, which are joined back with '-'.
                    var v = result.Data.Verifications;
                    var p = result.Data.Probes;
                    Console.WriteLine("verifications: name {0}, university {1}, employer {2}, phone {3}, " +
                                      "birthday {4}, top employer {5}",
                                      v.Name, v.University, v.Employer, v.Phone, v.Birthday, v.TopEmployer);
                    Console.WriteLine("probes: name [{0}], university {1}, employer {2}, phone {3}, " +
                                      "birthday [{4}], top employer {5}",
                                      string.Join(" ", p.Name), p.University.University, p.Employer.Employer,
                                      p.Phone, string.Join("-", p.Birthday), p.TopEmployer);
                    Console.WriteLine("duplicate profiles: [{0}]", string.Join(", ", result.Data.DuplicateProfiles));
                }
                done.Set();
            });
            Wait(done);
        }

        /// <summary>
        /// On failure the error's Message is read without a null check, so a failed result is
        /// expected to carry its error.
        /// </summary>
        private static bool Report(bool isSuccess, Exception error, string call)
        {
            if (!isSuccess)
            {
                Console.WriteLine("{0} failed: {1}", call, error.Message);
            }
            return isSuccess;
        }

        private static void Wait(ManualResetEvent done)
        {
            // After a timeout the program only prints a notice and moves on to the next call.
            if (!done.WaitOne(TimeSpan.FromSeconds(30)))
            {
                Console.WriteLine("no answer within 30 seconds");
            }
            // The reset runs whether or not the wait succeeded, so the next call always starts
            // from an unsignalled event.
            done.Reset();
        }
    }
}
