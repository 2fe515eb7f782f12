/*
 * Runs the TestClient executable under mono as a child process against a FakeHttp server whose
 * Response function plays the XML-RPC collector. Call and Value reduce each recorded XML-RPC body
 * to a "method(args)" string, with arrays in brackets, so the calls can be compared with the
 * console commands that caused them. RunClient writes the commands to standard input, ends with x,
 * and splits the output on the client's ">> " prompt into trimmed, non-empty lines.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CookComputing.XmlRpc;
using TestClient;
using Xunit;

namespace VoteCollector.Tests
{
    public class TestClientTests
    {
        static string Call(string body)
        {
            var call = XElement.Parse(body);
            // Each param contributes its value element, so arguments keep their order.
            return call.Element("methodName").Value + "(" + string.Join(", ", call.Descendants("param").Select(p => Value(p.Element("value")))) + ")";
        }

        static string Value(XElement value)
        {
            var array = value.Element("array");
            // An array is shown as its values joined by commas in brackets; a scalar is the text
            // of its value element.
            return array == null ? value.Value : "[" + string.Join(",", array.Descendants("value").Select(v => v.Value)) + "]";
        }

        /// <summary>
        /// Canned answers by method name. getDeviceStatus answers with a fault whose string the
        /// client prints, and unknown methods get an empty value.
        /// </summary>
        static string Response(string body)
        {
            string value;
            switch (XElement.Parse(body).Element("methodName").Value)
            {
                case "voteCollector.prepareVoting": value = "<i4>7</i4>"; break;
                case "voteCollector.sendMessage": value = "<int>4</int>"; break;
                case "voteCollector.stopVoting": value = "<array><data><value><i4>1</i4></value><value><i4>2</i4></value></data></array>"; break;
                case "voteCollector.getLicenseInfo": value = "AB123,,31.12.2099,5"; break;
                case "voteCollector.setLicense": value = "<boolean>0</boolean>"; break;
                case "voteCollector.getDeviceStatus":
                    return "<methodResponse><fault><value><struct><member><name>faultCode</name><value><int>4</int></value></member>" +
                        "<member><name>faultString</name><value><string>Device busy</string></value></member></struct></value></fault></methodResponse>";
                default: value = ""; break;
            }
            return "<?xml version=\"1.0\"?><methodResponse><params><param><value>" + value + "</value></param></params></methodResponse>";
        }

        static string[] RunClient(string url, params string[] commands)
        {
            var start = new ProcessStartInfo("mono", "TestClient.exe " + url)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Path.GetDirectoryName(typeof(TestClientTests).Assembly.Location)
            };
            using (var process = Process.Start(start))
            {
                foreach (var command in commands) process.StandardInput.WriteLine(command);
                process.StandardInput.WriteLine("x");
                // The client is killed after 20 s, so a hung process can't block the test; output
                // is read after it ends.
                if (!process.WaitForExit(20000)) process.Kill();
                string output = process.StandardOutput.ReadToEnd();
                return output.Replace(">> ", "\n").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
            }
        }

        [Fact]
        public void CommandsReachTheServerAndPrintItsAnswers()
        {
            using (var server = new FakeHttp { Answer = Response })
            {
                // "pv" with a list sends bounds -1,-1, "pv2" sends 0,0, and "sm hello 5 8" expands
                // to keypads 5 to 8. The last six commands only print errors, so eight calls reach
                // the server.
                var output = RunClient(server.Url, "pv yna 1 10 20 30", "pv2 sd-5 3 7 12", "sm hello 5 8", "c ReplyPlus 127.0.0.1:2101",
                    "stop", "li", "sl key", "ds", "pv yna 1", "pv md-3 1 x", "c", "sl", "sm hello", "bogus");
                var calls = server.Requests.Select(r => Call(r.Item2)).ToArray();
                Assert.Equal(new[]
                {
                    "voteCollector.prepareVoting(YesNoAbstain, -1, -1, [1,10,20,30])",
                    "voteCollector.prepareVoting(SingleDigit-5, 0, 0, [3,7,12])",
                    "voteCollector.sendMessage(hello, [5,6,7,8])",
                    "voteCollector.connect(ReplyPlus, 127.0.0.1:2101)",
                    "voteCollector.stopVoting()",
                    "voteCollector.getLicenseInfo()",
                    "voteCollector.setLicense(key)",
                    "voteCollector.getDeviceStatus()",
                }, calls);
                // Output is compared from the line after the last usage line printed at start-up:
                // one answer per command, in order.
                Assert.Equal(new[] { "7", "7", "4", "1,2", "AB123,,31.12.2099,5", "False", "Device busy",
                    "Invalid command parameters", "Invalid command parameters", "Missing command parameter", "Missing command parameter",
                    "Invalid command parameters", "unknown command" }, output.Skip(output.ToList().IndexOf("'NumericElection-V:C  or 'ne-V:C', V = number of votes, C = number of candidates") + 1));
            }
        }

        [Fact]
        public void WithoutAddressPrintsBannerAndUsage()
        {
            var output = RunClient("");
            Assert.Equal(new[] { "VoteCollector TestClient 1.0.0", "Copyright © Belrovio", "Usage: TestClient <URI>" }, output.Take(3));
        }
    }
}
