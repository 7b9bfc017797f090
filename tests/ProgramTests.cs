/*
 * Runs the built program as a child process against an in-memory ServiceNowStub, a listener that
 * refuses everything but POST, or nothing at all. The tests then check the records the stub kept,
 * the lines the program printed and its exit code. Each test takes its own free loopback port, so
 * the listeners never share a prefix. The stub's state is read straight from its Records
 * dictionary once the child process has exited.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Stubs;
using Xunit;

namespace ZALVERO.Tests
{
    public class ProgramTests
    {
        //a loopback prefix on a port that is free now
        static string FreePrefix() {
            // Port 0 lets the system choose any free port. The socket is stopped at once so
            // HttpListener can bind that port, though another process could take it in between.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        //answer POST with a new change request and every other call with a refusal
        static void Refuse(string prefix) {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() => {
                while (true)
                {
                    var context = listener.GetContext();
                    bool post = context.Request.HttpMethod == "POST";
                    // The POST answer wraps each field in an object under "value", as the stub
                    // does. Its sys_id of "1" is why the refused walk expects "Setting 1 to
                    // Scheduled state".
                    var bytes = Encoding.UTF8.GetBytes(post ? "{\"result\":{\"number\":{\"value\":\"CHG0000001\"},\"sys_id\":{\"value\":\"1\"}}}" : "{\"error\":{\"message\":\"Not allowed\"}}");
                    context.Response.StatusCode = post ? 200 : 403;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        //run the built program as the workflow step does, and return what it printed and its exit code
        static (string output, int code) Run(string strUrl) {
            // The working directory is the test output directory, where Program.dll is expected to
            // be. Only standard output is redirected.
            var start = new ProcessStartInfo("dotnet", "Program.dll") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
            start.Environment["SERVICENOW_URL"] = strUrl;
            start.Environment["PR_NUMBER"] = "7";
            start.Environment["GITHUB_ACTOR"] = "octo";
            start.Environment["GITHUB_EVENT_NAME"] = "pull_request";
            using (var process = Process.Start(start))
            {
                // Output is read to the end before waiting, so a full pipe cannot leave the child
                // blocked.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (output, process.ExitCode);
            }
        }

        [Fact]
        public void OpensOneChangeRequestFromTheEvent() {
            string prefix = FreePrefix();
            var stub = new ServiceNowStub(prefix);
            // The program is given the base URL without its trailing slash.
            string output = Run(prefix.TrimEnd('/')).output;

            var record = Assert.Single(stub.Records.Values);
            Assert.Equal("GitHub Event Name pull_request 7 was initiated by octo", (string)record["short_description"]);
            Assert.Equal("Pull req # 7", (string)record["u_ext_reference_number"]);
            Assert.Contains("ServiceNow change request number: " + record["number"], output);
            Assert.Contains("ServiceNow change request sys_id: " + record["sys_id"], output);
        }

        [Fact]
        public void WalksTheRequestToClosed() {
            string prefix = FreePrefix();
            var stub = new ServiceNowStub(prefix);
            var (output, code) = Run(prefix.TrimEnd('/'));

            var record = Assert.Single(stub.Records.Values);
            Assert.Equal(0, code);
            Assert.Equal("Closed", (string)record["state"]);
            Assert.Equal("Successful", (string)record["close_code"]);
            var expected = new[] { "Scheduled", "Implement", "Review", "Closed" }.Select(s => "Setting " + record["sys_id"] + " to " + s + " state");
            // Lines are split on \n and trimmed, which drops any \r, and only the "Setting" lines
            // are compared, in order.
            Assert.Equal(expected, output.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("Setting")));

            // a refused state change stops the walk and fails the step
            string refusing = FreePrefix();
            Refuse(refusing);
            var refused = Run(refusing.TrimEnd('/'));
            Assert.Equal(1, refused.code);
            Assert.Contains("ServiceNow answered 403: Not allowed", refused.output);
            // Only the first state change appears, because the 403 on the first PATCH ends the
            // walk.
            Assert.Equal(new[] { "Setting 1 to Scheduled state" }, refused.output.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("Setting")));
        }

        [Fact]
        public void FailedOpeningWalksNothing() {
            string prefix = FreePrefix();
            var stub = new ServiceNowStub(prefix);
            // The extra segment puts the calls outside the stub's api path. The stub answers such
            // calls with 400.
            var refused = Run(prefix + "unserved");
            // A fresh free port has nothing listening on it, so opening the request cannot reach
            // any server.
            var unreachable = Run(FreePrefix().TrimEnd('/'));

            Assert.Contains("Failed to create ServiceNow record", refused.output);
            Assert.Contains("Error reading JObject from JsonReader", unreachable.output);
            Assert.DoesNotContain("Setting", refused.output + unreachable.output);
            Assert.Equal(1, refused.code);
            Assert.Equal(1, unreachable.code);
            // No record means the stub never accepted a POST.
            Assert.Empty(stub.Records);
        }
    }
}
