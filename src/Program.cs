/*
 * Creates a change request through a REST change API, then moves it through the Scheduled,
 * Implement, Review and Closed states. CreateCR posts a body built from fixed fields plus CI
 * environment variables. It reads the record number and sys_id from the JSON reply and leaves
 * sys_id in a static field. Main passes that sys_id to four state methods in order. Each one calls
 * PatchToState and throws when it reports failure, so the first failed step ends the run. The exit
 * code is 0 only when every step succeeded, and 1 otherwise.
 */
using System;
using System.Linq;
using RestSharp;
using RestSharp.Authenticators;
using Newtonsoft.Json.Linq;

namespace ZALVERO
{
    class Program
    {
        /// <summary>
        /// Only CreateCR writes this and only Main reads it. It stays null if the call fails before
        /// parsing; otherwise it holds whatever the reply carried.
        /// </summary>
        private static string sys_id;


        /// <summary>
        /// Returns the process exit code: 1 when creation fails or any transition throws, 0
        /// otherwise.
        /// </summary>
        static int Main(string[] args)
        {
            // CreateCR and PatchToState catch their own exceptions and return 1, so this catch
            // sees what escapes them and the state change that a state method reports as failed.
            try {
                if (CreateCR() != 0) {
                    return 1;
                }
                // A reply with a number but no sys_id skips every transition and still exits 0.
                if (!string.IsNullOrEmpty(sys_id)) {
                    // The order matters because each state method throws on failure. If Scheduled
                    // fails, Implement, Review and Close are never attempted.
                    Scheduled(sys_id);
                    Implement(sys_id);
                    Review(sys_id);
                    Close(sys_id);

                }
            }
            catch (Exception e) {
                Console.WriteLine(e.Message);
                return 1;
            }
                return 0;

        }



       //create CR from external source
       static int CreateCR() {
            try
            {

                //Service stuff
                var client = new RestClient((Environment.GetEnvironmentVariable("SERVICENOW_URL") ?? "https://changes-dev.example") + "/api/sn_chg_rest/change/standard/e711a8bbdb75e3c05adc0bb6f496196c");
                // Basic authentication sends the user name and password with each request.
                client.Authenticator =
                    new HttpBasicAuthenticator("svc-change-bot", "<password>");
                var request = new RestRequest(Method.POST);
                // The start and end times are one hour ahead of UTC; for example, 23:30 UTC
                // becomes 00:30 of the next day.
                DateTime now = DateTime.UtcNow.AddHours(1);
                // Uses a 24-hour clock with a space between date and time, and no offset or
                // fractional seconds.
                string isoDateString = now.ToString("yyyy-MM-dd HH:mm:ss");


                //GitHub action stuff
                var strGitHubPrNo = Environment.GetEnvironmentVariable("PR_NUMBER");
                var strGitHubActor = Environment.GetEnvironmentVariable("GITHUB_ACTOR");
                var strGitHubEventType = Environment.GetEnvironmentVariable("GITHUB_EVENT_NAME");
                var strBuildAgentVar = Environment.MachineName;

                // A missing environment variable concatenates as an empty string, so the text
                // around it is still sent.
                var body = "{requested_by:\"svc-change-bot\",cmdb_ci:\"FFDC-org-admin-portal\",category:\"Applications\",u_subcategory:\"Install\",u_ext_reference_number:\"Pull req # " + strGitHubPrNo + "\",assigned_to:\"Jordan Avery\",assignment_group:\"Database\",priority:\"2\",impact:\"Low\",short_description:\"GitHub Event Name " + strGitHubEventType + " " + strGitHubPrNo + " was initiated by " + strGitHubActor + "\",description:\"This is the description\",u_impact_desc:\"Minimal impact\",u_reason:\"Software Upgrade\",u_environment:\"PROD\",u_data_centre:\"No\",u_architecture_type:\"3rd Party Hosted(not Azure)\",u_pci_zone:\"No\",u_sox:\"No\",u_pii_data:\"No\",u_security_standards:\"Yes\",u_dr_update:\"Yes_auto\",justification:\"It has to happen\",start_date:\"" + isoDateString + "\",end_date:\"" + isoDateString + "\",business_service:\"SAP Financial Accounting\"}";


                // With ParameterType.RequestBody, RestSharp treats the first argument as the
                // content type.
                request.AddParameter("application/json", body, ParameterType.RequestBody);
                IRestResponse response = client.Execute(request);
                // An empty or non-JSON reply throws here and lands in the catch, which returns 1.
                JObject jsonObj = JObject.Parse(response.Content);
                // SelectToken returns null when any step of the path is absent, and the check
                // below treats that as failure.
                var strNumber = (string)jsonObj.SelectToken("$.result.number.value");
                // sys_id is stored before the number is checked, but Main walks it only when
                // creation succeeds.
                sys_id = (string)jsonObj.SelectToken("$.result.sys_id.value");

                if (strNumber == null || strNumber == string.Empty)
                {
                    Console.WriteLine("Failed to create ServiceNow record");
                    return 1;
                }

                Console.WriteLine("GitHub "+strGitHubEventType +" number: " + strGitHubPrNo);
                Console.WriteLine("ServiceNow change request number: " + strNumber);
                Console.WriteLine("ServiceNow change request sys_id: " + sys_id);
                Console.WriteLine("The VM machine name is: " + strBuildAgentVar);


            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
            // Reached only after the number was found and the details printed.
            return 0;
        }

        //set to scheduled
        static void Scheduled(string strSys_Id) {
            Console.WriteLine("Setting " + strSys_Id + " to Scheduled state");
            string strState = "Scheduled";
            // A nonzero return from PatchToState becomes an exception, so Main's catch prints it
            // and stops the sequence.
            if (PatchToState(strSys_Id, strState) != 0) throw new Exception("Failed to set " + strSys_Id + " to " + strState + " state");

        }

        //set to implement
        static void Implement(string strSys_Id) {
            Console.WriteLine("Setting " + strSys_Id + " to Implement state");
            string strState = "Implement";
            if (PatchToState(strSys_Id, strState) != 0) throw new Exception("Failed to set " + strSys_Id + " to " + strState + " state");

        }

        //set to review
        static void Review(string strSys_Id) {
            Console.WriteLine("Setting " + strSys_Id + " to Review state");
            string strState = "Review";
            if (PatchToState(strSys_Id, strState) != 0) throw new Exception("Failed to set " + strSys_Id + " to " + strState + " state");

        }
        //set to close
        static void Close(string strSys_Id) {
            Console.WriteLine("Setting " + strSys_Id + " to Closed state");
            string strState = "Closed";
            if (PatchToState(strSys_Id, strState) != 0) throw new Exception("Failed to set " + strSys_Id + " to " + strState + " state");

        }


        //Generic patching tool
        static int PatchToState(string strSys_Id, string strState) {
            try
            {

                //Service stuff
                var client = new RestClient((Environment.GetEnvironmentVariable("SERVICENOW_URL") ?? "https://changes-sandbox.example") + "/api/sn_chg_rest/change/standard/" + strSys_Id);
                // These credentials differ from the ones CreateCR uses. The base URL also falls
                // back to a different default when SERVICENOW_URL is unset.
                client.Authenticator =
                    new HttpBasicAuthenticator("admin", "<password>");
                var request = new RestRequest(Method.PATCH);

                //Body for Closed and else
                if (strState == "Closed")
                {
                    // Closing sends a close code and notes along with the state; every other state
                    // sends the state alone.
                    var body = "{state:\"Closed\",close_code:\"Successful\",close_notes:\"This is being closed\"}";
                    request.AddParameter("application/json", body, ParameterType.RequestBody);
                }
                else {

                    // strState is inserted without escaping, so it must not contain a double
                    // quote.
                    var body = "{state:\"" + strState + "\"}";
                    request.AddParameter("application/json", body, ParameterType.RequestBody);
                }


                IRestResponse response = client.Execute(request);
                // A response that is not JSON throws here, and the catch returns 1. A response
                // that is JSON but not a success prints its error and returns 1.
                JObject jsonObj = JObject.Parse(response.Content);
                // IsSuccessful requires a 2xx status. When the reply has no error.message, the
                // printed message after the status code is empty.
                if (!response.IsSuccessful)
                {
                    Console.WriteLine("ServiceNow answered " + (int)response.StatusCode + ": " + jsonObj.SelectToken("$.error.message"));
                    return 1;
                }



            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
            // 0 means the PATCH returned a success status with a JSON body.
            return 0;
        }


    }



}
