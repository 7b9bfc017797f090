using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Stubs;
using Xunit;

namespace ZALVERO.Tests
{
    public class ProgramTests
    {
        //a loopback prefix on a port that is free now
        static string FreePrefix() {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        //run the built program as the workflow step does, and return what it printed
        static string Run(string strUrl) {
            var start = new ProcessStartInfo("dotnet", "Program.dll") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
            start.Environment["SERVICENOW_URL"] = strUrl;
            start.Environment["PR_NUMBER"] = "7";
            start.Environment["GITHUB_ACTOR"] = "octo";
            start.Environment["GITHUB_EVENT_NAME"] = "pull_request";
            using (var process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void OpensOneChangeRequestFromTheEvent() {
            string prefix = FreePrefix();
            var stub = new ServiceNowStub(prefix);
            string output = Run(prefix.TrimEnd('/'));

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
            string output = Run(prefix.TrimEnd('/'));

            var record = Assert.Single(stub.Records.Values);
            Assert.Equal("Closed", (string)record["state"]);
            Assert.Equal("Successful", (string)record["close_code"]);
            var expected = new[] { "Scheduled", "Implement", "Review", "Closed" }.Select(s => "Setting " + record["sys_id"] + " to " + s + " state");
            Assert.Equal(expected, output.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("Setting")));
        }

        [Fact]
        public void FailedOpeningWalksNothing() {
            string prefix = FreePrefix();
            var stub = new ServiceNowStub(prefix);
            string refused = Run(prefix + "unserved");
            string unreachable = Run(FreePrefix().TrimEnd('/'));

            Assert.Contains("Failed to create ServiceNow record", refused);
            Assert.Contains("Error reading JObject from JsonReader", unreachable);
            Assert.DoesNotContain("Setting", refused + unreachable);
            Assert.Empty(stub.Records);
        }
    }
}
