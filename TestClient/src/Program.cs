/*
 * Runs an interactive console client for a remote vote collector reached over XML-RPC. Main prints
 * a banner from the entry assembly's metadata, requires exactly one argument (the server URL),
 * creates a proxy over IRemoteProxy and loops reading commands. Each line is split into tokens,
 * and the first token, lowercased, selects a case. That case parses the remaining tokens, calls
 * the matching remote method and prints its result. Per-command handlers report missing or
 * malformed parameters, and an outer handler prints the message of any other exception, so a
 * failed call does not end the loop; only exit or end of input does.
 */
using System;
using System.Linq;

using ApplAttr = TestClient.ApplicationAttributes;
using XmlRpc = CookComputing.XmlRpc.XmlRpcProxyGen;

namespace TestClient
{
    class Program
    {
        /// <summary>
        /// Printed at start and by help. The aliases and mode abbreviations listed here must match
        /// the switch cases and the Replace chain in the prepare-voting cases.
        /// </summary>
        static string commandSet =
@"Command Set:

Command            | token | parameters
------------------------------------------------------------------------------
autoConnect        | ac    |
connect            | c     | name [hosts]
disconnect         | d     |
getDeviceStatus    | ds    |
prepareVoting      | pv    | mode minKeypad1 maxKeypad1 [minKeypadN maxKeypadN]
prepareVoting2     | pv2   | mode keypad1 [keypadN]
startVoting        | start |
stopVoting         | stop  |
sendMessage        | sm    | text minKeypad [maxKeypad]
clearMessages      | cm    |
getVotingStatus    | vs    |
getVotingResult    | vr    |
clearVotingResult  | cr    |
getVotes           | v     |
getVoteLog         | vl    |
setLicense         | sl    | licenseKey
getLicenseInfo     | li    |
help               | ?     |
exit               | x     |

supported 'mode' entries:
  'YesNoAbstain'      or 'yna'
  'SingleDigit-N'     or 'sd-N', N = highest digit, range: 1 to 9
  'MultiDigit-N'      or 'md-N', N = max. allowed string length, range: 1 to 12
  'NumericElection-V:C  or 'ne-V:C', V = number of votes, C = number of candidates
";

        static string usage = "Usage: TestClient <URI>\nExamples:\nTestClient http://localhost:8030\nTestClient http://192.168.178.20:8030";

        static void Main(string[] args)
        {
            string title = ApplAttr.Title + " " + ApplAttr.Version.ToString(3);
            string copyright = ApplAttr.Copyright;
            System.Console.WriteLine("\n" + title + "\n" + copyright + "\n");

            if (args.Length != 1)
            {
                System.Console.WriteLine(usage);
                return;
            }

            IRemoteProxy proxy = XmlRpc.Create<IRemoteProxy>();
            proxy.Url = args[0];

            System.Console.WriteLine(commandSet);

            while (true)
            {
                System.Console.Write(">> ");
                // Splitting with RemoveEmptyEntries makes repeated spaces harmless, and a blank
                // line produces no tokens. The end of input ends the program like "exit".
                var tokenizer = (System.Console.ReadLine() ?? "exit").Split(
                    new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (tokenizer.Length == 0)
                {
                    continue;
                }

                try
                {
                    // Only the command token is lowercased, so commands are case-insensitive while
                    // parameters such as mode abbreviations and message text are passed as typed.
                    switch (tokenizer[0].ToLower())
                    {
                        case "?":
                        case "help":
                            System.Console.WriteLine(commandSet);
                            break;

                        case "":
                        case "x":
                        case "exit":
                            return;

                        case "ac":
                        case "autoconnect":
                            System.Console.WriteLine(proxy.AutoConnect());
                            break;

                        case "c":
                        case "connect":
                            try
                            {
                                // An absent hosts token becomes an empty string. An absent device
                                // name makes tokenizer[1] throw IndexOutOfRangeException, which is
                                // caught below.
                                string hosts = (tokenizer.Length >= 3) ? tokenizer[2] : string.Empty;
                                proxy.Connect(tokenizer[1], hosts);
                            }
                            catch (System.IndexOutOfRangeException)
                            {
                                System.Console.WriteLine("Missing command parameter");
                            }
                            break;

                        case "d":
                        case "disconnect":
                            proxy.Disconnect();
                            break;

                        case "ds":
                        case "getdevicestatus":
                            System.Console.WriteLine(proxy.GetDeviceStatus());
                            break;

                        case "pv":
                        case "preparevoting":
                            try
                            {
                                // Valid input is the command, a mode and one or more min,max
                                // pairs, so the token count must be even and at least four: "pv
                                // yna 1 10" passes, while "pv yna 1 10 20" is rejected.
                                if (tokenizer.Length < 4 || tokenizer.Length % 2 == 1)
                                {
                                    throw new System.FormatException();
                                }

                                // Abbreviations are expanded by substring replacement, so "sd-3"
                                // becomes "SingleDigit-3" and "ne-2:5" becomes
                                // "NumericElection-2:5". Full names pass through unchanged.
                                string mode = tokenizer[1]
                                    .Replace("yna", "YesNoAbstain")
                                    .Replace("sd", "SingleDigit")
                                    .Replace("md", "MultiDigit")
                                    .Replace("ne", "NumericElection");

                                // Every token after the mode becomes one integer. A non-numeric
                                // token makes int.Parse throw FormatException, which is reported
                                // as invalid parameters. A value outside the int range throws
                                // OverflowException instead, which the outer handler prints.
                                int[] keypadList = new int[tokenizer.Length - 2];
                                for (int i = 0; i < keypadList.Length; i++)
                                {
                                    keypadList[i] = int.Parse(tokenizer[i + 2]);
                                }

                                // Passing -1 for both bounds tells the server that the array holds
                                // min,max pairs.
                                System.Console.WriteLine(proxy.PrepareVoting(mode, -1, -1, keypadList));
                            }
                            catch (System.FormatException)
                            {
                                System.Console.WriteLine("Invalid command parameters");
                            }
                            break;

                        case "pv2":
                        case "preparevoting2":
                            try
                            {
                                // Needs a mode and at least one keypad. Any count of keypads is
                                // accepted because each one is listed individually.
                                if (tokenizer.Length < 3)
                                {
                                    throw new System.FormatException();
                                }

                                string mode = tokenizer[1]
                                    .Replace("yna", "YesNoAbstain")
                                    .Replace("sd", "SingleDigit")
                                    .Replace("md", "MultiDigit")
                                    .Replace("ne", "NumericElection");

                                int[] keypadList = new int[tokenizer.Length - 2];
                                for (int i = 0; i < keypadList.Length; i++)
                                {
                                    keypadList[i] = int.Parse(tokenizer[i + 2]);
                                }

                                // Passing 0 for both bounds marks the array as an explicit keypad
                                // list.
                                System.Console.WriteLine(proxy.PrepareVoting(mode, 0, 0, keypadList));
                            }
                            catch (System.FormatException)
                            {
                                System.Console.WriteLine("Invalid command parameters");
                            }
                            break;

                        case "start":
                        case "startvoting":
                            System.Console.WriteLine(proxy.StartVoting());
                            break;

                        case "stop":
                        case "stopvoting":
                            int[] result = proxy.StopVoting();
                            // Prints the results as one comma-separated line, so [5,3,1] prints as
                            // "5,3,1".
                            System.Console.WriteLine(string.Join(",", result.Select(s => s.ToString())));
                            break;

                        case "sendmessage":
                        case "sm":
                            try
                            {
                                // The message text is a single token because the line is split on
                                // spaces, so it cannot contain spaces.
                                if (tokenizer.Length < 3)
                                {
                                    throw new System.FormatException();
                                }

                                int minKeypad = int.Parse(tokenizer[2]);
                                // Only a line of exactly four tokens supplies a maximum. Otherwise
                                // the message goes to the single minimum keypad.
                                int maxKeypad = (tokenizer.Length == 4) ? int.Parse(tokenizer[3]) : minKeypad;
                                // For "sm hi 3 5" the count is 3 and the list is [3,4,5]. A
                                // maximum below the minimum gives a count of zero or less, and a
                                // negative size makes the array allocation throw, which the outer
                                // handler prints.
                                int keypadCountToSendTo = (maxKeypad - minKeypad + 1);
                                int[] keypadList = new int[keypadCountToSendTo];
                                for (int i = 0; i< keypadCountToSendTo; i++)
                                {
                                    keypadList[i] = minKeypad + i;
                                }

                                System.Console.WriteLine(proxy.SendMessage(tokenizer[1], keypadList));
                            }
                            catch (System.FormatException)
                            {
                                System.Console.WriteLine("Invalid command parameters");
                            }
                            break;

                        case "clearmessages":
                        case "cm":
                            proxy.ClearMessages();
                            break;

                        case "vs":
                        case "getvotingstatus":
                            System.Console.WriteLine(string.Join(",", proxy.GetVotingStatus().Select(s => s.ToString())));
                            break;

                        case "vr":
                        case "getvotingresult":
                            System.Console.WriteLine(string.Join(",", proxy.GetVotingResult().Select(r => r.ToString())));
                            break;

                        case "cr":
                        case "clearvotingresult":
                            proxy.ClearVotingResult();
                            break;


                        case "v":
                        case "getvotes":
                            System.Console.WriteLine(proxy.GetVotes());
                            break;

                        case "vl":
                        case "getvotelog":
                            System.Console.WriteLine(proxy.GetVoteLog());
                            break;

                        case "sl":
                        case "setlicense":
                            try
                            {
                                // A missing key makes tokenizer[1] throw IndexOutOfRangeException,
                                // which is caught below. The key must be a single token, and the
                                // returned boolean prints as True or False.
                                System.Console.WriteLine(proxy.SetLicense(tokenizer[1]));
                            }
                            catch (System.IndexOutOfRangeException)
                            {
                                System.Console.WriteLine("Missing command parameter");
                            }
                            break;

                        case "li":
                        case "getlicenseinfo":
                            System.Console.WriteLine(proxy.GetLicenseInfo());
                            break;

                        default:
                            System.Console.WriteLine("unknown command");
                            break;
                    }
                }
                catch (System.Exception ex)
                {
                    // Covers server faults, transport failures and anything the inner handlers do
                    // not catch. Printing the message and continuing keeps the session open.
                    System.Console.WriteLine(ex.Message);
                }
            }
        }
    }
}
