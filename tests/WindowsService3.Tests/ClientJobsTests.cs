/*
 * Drives the running service through Client connections and checks the replies to commands that
 * need no machine: the greeting, echo and errors, reception flags, linking outlines and editing
 * links, time cost, configuration kept across restarts, and the encrypted saved layout. Commands
 * are text with fields split by }, and long ones carry a length field so their text can arrive
 * over several frames. The tests share the Service collection, so xUnit runs them one at a time
 * against the one service, and the configuration test puts the original settings back.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace WindowsService3.Tests
{
    /// <summary>
    /// The web-client commands that drive no machine, over a real WebSocket to the running service.
    /// </summary>
    [Collection("Service")]
    public class ClientJobsTests
    {
        // An outline holding two inner outlines, and one more outline; the first two numbers are the origin.
        public const string Example = "5,5,(0,0,100,0,100,100,0,100,[(10,10,20,10,20,20,10,20,[])(30,30,40,30,40,40,30,40,[])])(200,0,300,0,300,100,200,100,[])";
        /// <summary>
        /// Each entry is an outline id, then a link's start and end: the outline -1:0 is reached
        /// from the origin 5,5 at its vertex 0,0, and -1:1 from 100,0 at 200,0. The inner outlines
        /// -1:0:0 and -1:0:1 are reached from 0,0 and 20,20.
        /// </summary>
        public const string ExampleLinks = "Response}GetLinkerResults}-1:0:5,5,0,0;-1:1:100,0,200,0;-1:0:0:0,0,10,10;-1:0:1:20,20,30,30;";

        readonly ServiceFixture service;

        public ClientJobsTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// Opens a client with Example linked and its links checked; the caller disposes it.
        /// </summary>
        public static Client Linked()
        {
            Client client = new Client();
            Assert.Equal(ExampleLinks, Link(client, Example));
            return client;
        }

        static string Link(Client client, string input)
        {
            client.Ask("SetLinkerInput}" + input.Length + "}" + input, "Response}SetLinkerInput}Ok");
            // Polls progress at most 50 times with no pause, each poll being a round trip; the
            // results are asked for even if 100 was never seen.
            for (int i = 0; i < 50 && client.Ask("GetLinkerProgress}", "Response}GetLinkerProgress}") != "Response}GetLinkerProgress}100"; i++)
            {
            }
            return client.Ask("GetLinkerResults}", "Response}GetLinkerResults}");
        }

        [Fact]
        public void ConnectingGivesTheIdAndTheConfiguration()
        {
            using (Client client = new Client())
            {
                Assert.Contains(client.Seen, m => m.StartsWith("Usuario Conectado: "));
                Assert.Contains(client.Seen, m => m.StartsWith("Id} "));
                // The port listens on this machine's loopback address alone.
                Assert.Equal(new[] { "0100007F:07BC" }, File.ReadAllLines("/proc/net/tcp").Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    .Where(f => f[1].EndsWith(":07BC") && f[3] == "0A").Select(f => f[1]));
                // The 26 characters cut from the reply are Response}GetDefaultConfig}, so the
                // greeting must carry the same fields that GetDefaultConfig returns.
                Assert.Equal("Configuracion" + client.Ask("GetDefaultConfig}", "Response}GetDefaultConfig}").Substring(26), client.Seen.First(m => m.StartsWith("Configuracion")));
            }
        }

        [Fact]
        public void EchoAndBadLinesAreAnsweredOnlyToTheirClient()
        {
            using (Client client = new Client())
            using (Client other = new Client())
            {
                Assert.Equal("Response}ECHO}a}b", client.Ask("ECHO}a}b", "Response}"));
                Assert.Equal("Error}Error: Unknown command", client.Ask("Nothing}1", "Error}"));
                Assert.Equal("Error}Error: Wrong syntax", client.Ask("Nothing", "Error}"));
                Assert.Equal("Error}Error: Wrong syntax", client.Ask("}1", "Error}"));
                // Only the sender gets its answers: the other client sees no echo within a second.
                Assert.Null(other.Next("Response}ECHO", 1000));
            }
        }

        [Fact]
        public void ReceptionFlagsAreSetQueriedAndChecked()
        {
            using (Client client = new Client())
            {
                foreach (string kind in new[] { "Debug", "Broadcast", "Response" })
                {
                    string command = "Receive" + kind + "}";
                    // An empty value queries the flag, which reads True for each kind on
                    // connecting; any value other than true or false is refused.
                    Assert.Equal("Response}" + command + "True", client.Ask(command, "Response}" + command));
                    Assert.StartsWith("Error}" + command + "Error: Possible Values", client.Ask(command + "yes", "Error}"));
                    Assert.EndsWith(" Enabled", client.Ask(command + "true", "Response}" + command));
                }
                Assert.Equal("Response}ReceiveDebug}Debug Console Disabled", client.Ask("ReceiveDebug}false", "Response}"));
                Assert.Equal("Response}ReceiveDebug}False", client.Ask("ReceiveDebug}", "Response}"));
                Assert.Equal("Response}ReceiveBroadcast}Broadcast Disabled", client.Ask("ReceiveBroadcast}false", "Response}"));
                client.Send("ReceiveResponse}false");
                client.Send("ECHO}x");
                // With responses off, the echo must not come back within 1.5 s.
                Assert.Null(client.Next("Response}", 1500));
            }
        }

        [Fact]
        public void LinkerInputInOneFrameIsLinkedInBackground()
        {
            using (Client client = Linked())
            {
                Assert.Equal("Response}CheckUnionConsistancy}True", client.Ask("CheckUnionConsistancy}", "Response}CheckUnionConsistancy}"));
                // Time falls as speed rises: 196 s at 350 and 391 s at 175.5, close to 196 × 350 /
                // 175.5.
                Assert.Equal("Response}GetTimeCostFromPath}00:03:16s", client.Ask("GetTimeCostFromPath}350", "Response}GetTimeCostFromPath}"));
                Assert.Equal("Response}GetTimeCostFromPath}00:06:31s", client.Ask("GetTimeCostFromPath}175.5", "Response}GetTimeCostFromPath}"));
                // The nearest vertex lies behind an edge of its own outline: the link goes to the nearest one it reaches.
                Assert.Equal("Response}GetLinkerResults}-1:0:50,-1,100,0;", Link(client, "50,-1,(50,10,100,10,100,0,0,0,0,10,[])"));
            }
        }

        [Fact]
        public void LinkerInputSplitOverFramesIsJoinedByItsLength()
        {
            using (Client client = new Client())
            {
                // The declared 120 is Example's length; the three frames carry 50, 40 and 30
                // characters, and Ok comes only after the last one.
                client.Send("SetLinkerInput}120}" + Example.Substring(0, 50));
                client.Send(Example.Substring(50, 40));
                client.Send(Example.Substring(90));
                client.Expect("Response}SetLinkerInput}Ok");
                client.Ask("GetLinkerProgress}", "Response}GetLinkerProgress}");
                Assert.Equal(ExampleLinks, client.Ask("GetLinkerResults}", "Response}GetLinkerResults}"));

                // Text longer than its declared length within one frame is refused, with the
                // declared 5 and the actual 7 in the reply.
                Assert.Equal("Response}SetLinkerInput}No: 5 7 1,1,(0)", client.Ask("SetLinkerInput}5}1,1,(0)", "Response}"));
                client.Send("SetLinkerInput}130}" + Example);
                // With 130 declared and 120 sent, 10 characters are still due; the next frame
                // holds 15, so 5 are reported left over, and plain commands work again after that.
                Assert.Equal("Response}Sobra!5", client.Ask("123456789012345", "Response}"));
                Assert.Equal("Response}ECHO}x", client.Ask("ECHO}x", "Response}"));
            }
        }

        [Fact]
        public void OriginScaleAndOriginPointChangeTheRoute()
        {
            using (Client client = Linked())
            {
                Assert.Equal("Response}SetLinkerOrigin}Ok", client.Ask("SetLinkerOrigin}1.5;2", "Response}"));
                Assert.Equal("Response}SetLinkerScale}Ok}2}2", client.Ask("SetLinkerScale}2", "Response}"));
                // With origin 1.5;2 and scale 2 the same route takes 392 s at 350, against 196 s
                // before.
                Assert.Equal("Response}GetTimeCostFromPath}00:06:32s", client.Ask("GetTimeCostFromPath}350", "Response}"));
                client.Ask("SetLinkerOriginPoint}7;8", "Response}SetLinkerOriginPoint}Ok");
                // The origin point becomes the start of the first link.
                Assert.StartsWith("Response}GetLinkerResults}-1:0:7,8,0,0;", client.Ask("GetLinkerResults}", "Response}"));
            }
        }

        [Fact]
        public void AddPointInsertsTheProjectionAndKeepsTheLinksOnTheirVertices()
        {
            using (Client client = Linked())
            {
                // 190,50 comes back as 200;50 on the edge x = 200 of outline -1:1, and 35,29 comes
                // back as 35;30 on the edge y = 30 of -1:0:1; the links stay on their vertices.
                Assert.Equal("Response}AddPoint}-1:1}0}200;50", client.Ask("AddPoint}-1:1}190}50", "Response}AddPoint}"));
                Assert.Equal("Response}AddPoint}-1:0:1}1}35;30", client.Ask("AddPoint}-1:0:1}35}29", "Response}AddPoint}"));
                Assert.Equal(ExampleLinks, client.Ask("GetLinkerResults}", "Response}"));
            }
        }

        [Fact]
        public void LinksAreRemovedAndAddedBetweenNestedOutlines()
        {
            using (Client client = Linked())
            {
                // After the first inner link is removed, the other inner outline stays linked from
                // 20,20 to 30,30; a link then added between the two inner outlines fails the union
                // check.
                Assert.Equal("Response}GetLinkerResults}-1:0:5,5,0,0;-1:1:100,0,200,0;-1:0:0:20,20,30,30;", client.Ask("RemoveLink}-1:0:0}0}0", "Response}"));
                Assert.Equal("Response}GetLinkerResults}-1:0:5,5,0,0;-1:1:100,0,200,0;-1:0:0:30,30,20,20;-1:0:1:20,10,40,40;", client.Ask("AddLinkerUnion}-1:0:1:2}-1:0:0:1", "Response}"));
                Assert.Equal("Response}CheckUnionConsistancy}False", client.Ask("CheckUnionConsistancy}", "Response}"));
            }
        }

        [Fact]
        public void ConfigurationIsKeptAcrossARestart()
        {
            string original;
            using (Client client = new Client())
            {
                original = client.Ask("GetDefaultConfig}", "Response}").Substring(26);
                // Thirteen fields separated by ;, the ninth being a language name, are accepted
                // and read back.
                Assert.Equal("Response}SetDefaultConfig}Ok", client.Ask("SetDefaultConfig}1;2;3;4;5;6;7;8;English;9;10;11;12", "Response}"));
                Assert.Equal("Response}GetDefaultConfig}1;2;3;4;5;6;7;8;English;9;10;11;12", client.Ask("GetDefaultConfig}", "Response}"));
                // Saves a configuration of only two fields, which the next start replaces.
                client.Ask("SetDefaultConfig}1;2", "Response}");
            }
            service.Stop();
            service.Start();
            using (Client client = new Client())
            {
                // A saved configuration without its 13 fields is replaced by the default at start.
                Assert.Equal("Configuracion-5;0;6;350;0;200;1000;200;Espanol;1;0;1200;750", client.Seen.Last());
                client.Ask("SetDefaultConfig}1;2;3;4;5;6;7;8;English;9;10;11;12", "Response}");
            }
            service.Stop();
            service.Start();
            using (Client client = new Client())
            {
                Assert.Equal("Configuracion1;2;3;4;5;6;7;8;English;9;10;11;12", client.Seen.Last());
                client.Ask("SetDefaultConfig}" + original, "Response}");
            }
        }

        [Fact]
        public void SavedLayoutIsEncryptedAndOpensAgain()
        {
            string file = System.IO.Path.GetTempFileName();
            // 70011 characters, more than the 65535 that a 16-bit WebSocket length holds, so the
            // frame needs the 64-bit length.
            string svg = "<svg>" + new string('x', 70000) + "</svg>";
            string content;
            using (Client client = Linked())
            {
                client.Ask("AddPoint}-1:1}190}50", "Response}AddPoint}");
                Assert.Equal("Response}SetSaveSVGString}Ok", client.Ask("SetSaveSVGString}" + svg.Length + "}" + svg, "Response}"));
                // The 12 counts characters: <svg>ñ is 6 and </svg> brings the other 6, though ñ
                // takes two bytes in UTF-8. This string replaces the long one.
                client.Send("SetSaveSVGString}12}<svg>ñ");
                Assert.Equal("Response}SetSaveSVGString}Ok", client.Ask("</svg>", "Response}"));
                // The field after the path ends up at the end of the file, after ||.
                Assert.Equal("Response}SaveFile}Ok", client.Ask("SaveFile}" + file + "}extra", "Response}"));
                content = Decrypt(File.ReadAllText(file));
            }
            Assert.Equal("<svg>ñ</svg>", content.Substring(0, content.IndexOf('\n')));
            Assert.EndsWith("||\nextra", content);
            using (Client client = new Client())
            {
                client.Ask("SetLinkerInputPaths}120}" + ClientJobsTests.Example, "Response}SetLinkerInputPaths}Ok");
                // A new client loads the same outlines, and the saved content then replays the
                // added point and the links.
                client.Send("InitSavedFile}" + content);
                Assert.Equal("Response}AddPoint}-1:1}0}200;50", client.Expect("Response}AddPoint}"));
                Assert.Equal(ExampleLinks, client.Expect("Response}GetLinkerResults}"));
            }
            File.Delete(file);
        }

        static string Decrypt(string saved)
        {
            // The salt is in the first 16 bytes, the IV in the next 16 and the cipher text after
            // them, as EncDec.Encrypt writes it, with a 32-byte PBKDF2 key from 10000 iterations.
            byte[] data = Convert.FromBase64String(saved);
            using (Rfc2898DeriveBytes key = new Rfc2898DeriveBytes("ENCRYPTION_PASSWORD_PLACEHOLDER", data.Take(16).ToArray(), 10000))
            using (Aes aes = Aes.Create())
            {
                aes.Key = key.GetBytes(32);
                aes.IV = data.Skip(16).Take(16).ToArray();
                byte[] clear = aes.CreateDecryptor().TransformFinalBlock(data, 32, data.Length - 32);
                return Encoding.UTF8.GetString(clear);
            }
        }
    }
}
