/*
 * Runs a WebSocket command server on the loopback interface for the owning WindowsService3. A
 * listener thread polls for connections and starts one handleClinet per client on its own thread.
 * That thread completes the WebSocket upgrade and registers the connection with the shared Gateway
 * as a user. It then alternates between writing that user's queued outgoing text and reading
 * incoming frames. Each incoming text is a '}'-separated command that InterpretarMensaje passes to
 * the Gateway or the service, with replies queued back through Gateway.NewMsg. Setting Stop ends
 * the listener, which then raises a static flag that ends every client loop.
 */
using System.Net;
using System.Text;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System;
using System.Linq;
using System.Diagnostics;
using System.Text.RegularExpressions;
using WebSockets.Common;
using System.Security.Cryptography;
using System.Globalization;


namespace WindowsService3
{
    /// <summary>
    /// Owns the accept loop. Construction starts it at once on a background thread, so creating an
    /// instance is enough to begin serving.
    /// </summary>
    class SocketServer
    {
        /// <summary>
        /// Thread running Listen; it is started in the constructor and never joined here.
        /// </summary>
        Thread SckListenThread;
        /// <summary>
        /// Polled by Listen between accepts; setting it true lets the loop finish within about one
        /// 200 ms sleep.
        /// </summary>
        bool stop;

        public bool Stop
        {
            get { return stop; }
            set { stop = value; }
        }

        /// <summary>
        /// One Gateway shared by every connection this server accepts, so all clients register in,
        /// and exchange messages through, the same instance.
        /// </summary>
        public Gateway gateway;
        /// <summary>
        /// Static, so all SocketServer instances share one parent; it is handed by ref to every
        /// client handler.
        /// </summary>
        public static WindowsService3 parent;

        /// <summary>
        /// Stop is cleared and the gateway created before the thread starts, because Listen reads
        /// both as soon as it runs.
        /// </summary>
        public SocketServer(WindowsService3 P)
        {
            Stop = false;
            gateway = new Gateway();
            parent = P;
            SckListenThread = new Thread(Listen);
            SckListenThread.Start();
        }



        /// <summary>
        /// Accepts connections until Stop is set, then shuts the listener and signals all client
        /// handlers to end.
        /// </summary>
        public void Listen()
        {
            // Bound to IPAddress.Loopback, so only processes on the same machine can connect.
            TcpListener serverSocket = new TcpListener(IPAddress.Loopback, 1980);
            
            TcpClient clientSocket = null;
            int counter = 0;

            serverSocket.Start();

            counter = 0;
            // Pending is checked before accepting because AcceptTcpClient blocks, which would keep
            // the loop from noticing Stop.
            while (!Stop)
            {

                if (serverSocket.Pending())
                {

                    // Numbers connections 1, 2, 3, … in accept order; the number becomes the
                    // client id passed to Gateway.AddUser.
                    counter += 1;
                    clientSocket = serverSocket.AcceptTcpClient();
                    // Each connection gets its own handler object, so its partial-receive state is
                    // not shared with other clients.
                    handleClinet client = new handleClinet();
                    client.startClient(clientSocket, Convert.ToString(counter), ref this.gateway,ref parent);
                    // Called after each accepted client has had its thread started.
                    parent.Inicializar();
                }
                else
                {

                    // Nothing waiting, so the loop idles for 200 ms before checking Stop and
                    // Pending again.
                    Thread.Sleep(200);
                }

            }
            // Stopping the listener comes first so no new clients arrive while the existing ones
            // are told to stop.
            serverSocket.Stop();
            handleClinet.StopConnections();
            return;

             

        }
    }



    /// <summary>
    /// Serves one WebSocket connection: startClient launches doChat on a new thread, and doChat
    /// calls InterpretarMensaje for each received text frame.
    /// </summary>
    public class handleClinet
    {
        TcpClient clientSocket;
        string clNo;
        /// <summary>
        /// Static and so common to every handler: StopConnections sets it for all connections at
        /// once, and each startClient clears it again.
        /// </summary>
        static bool stopper;
        Gateway gateway;


        /// <summary>
        /// Text of a multi-frame payload collected so far; it is only meaningful while
        /// MsgReceivingLeft is non-zero.
        /// </summary>
        string MsgReceiving = "";
        /// <summary>
        /// Characters still expected for the pending payload; zero means the next frame is parsed
        /// as a new command.
        /// </summary>
        int MsgReceivingLeft = 0;
        /// <summary>
        /// Machine slot the pending G-code payload is for; it is read only when
        /// MsgPartialReceivingType is "GCode".
        /// </summary>
        int SlotMaquinaReceiving = 0;
        /// <summary>
        /// Chooses which Gateway or service call receives the payload once MsgReceivingLeft reaches
        /// zero.
        /// </summary>
        string MsgPartialReceivingType = "";

        WindowsService3 parent;
        /// <summary>
        /// Only sets the flag; each doChat loop sees it on its next pass and closes its own socket.
        /// </summary>
        public static void StopConnections()
        {
            stopper = true;
        }

        /// <summary>
        /// Fields are assigned before the thread starts so doChat finds gateway, clNo and parent
        /// already set.
        /// </summary>
        public void startClient(TcpClient inClientSocket, string clineNo,ref Gateway gatewayCl,ref WindowsService3 p)
        {
            this.gateway = gatewayCl;
            stopper = false;
            this.clientSocket = inClientSocket;
            this.clNo = clineNo;

            parent = p;
            Thread ctThread = new Thread(() => doChat(clientSocket));
            ctThread.Start();
        }

        /// <summary>
        /// Runs for the life of one connection: the HTTP upgrade handshake first, then a loop that
        /// alternates queued outgoing messages with incoming frames, and finally releases the
        /// Gateway user and closes the socket.
        /// </summary>
        private void doChat(TcpClient clientSocket)
        {
            Byte[] bytesFrom = new Byte[10000000];

            

            String dataFromClient = null;

            var stream = clientSocket.GetStream();

            // Counts idle polls, not milliseconds: each empty poll sleeps 200 ms and decrements,
            // so 1000 polls give the client about 200 seconds to send its upgrade request.
            int WSHandShakeTimeOut = 1000;
            string msg;
            while (WSHandShakeTimeOut != 0 && stopper == false)
            {
                try
                {
                    if (stream.DataAvailable)
                    {

                        // One Read takes whatever request bytes have arrived, and the whole buffer
                        // is then decoded as ASCII for the regex checks below.
                        stream.Read(bytesFrom, 0, bytesFrom.Length);
                        dataFromClient = System.Text.Encoding.ASCII.GetString(bytesFrom);

                        // Only a request beginning with GET is treated as an upgrade; any other
                        // first data closes the connection.
                        if (new Regex("^GET").IsMatch(dataFromClient))
                        {

                            // Builds the 101 upgrade reply. The Sec-WebSocket-Key value is
                            // captured to the end of its line, trimmed of the trailing carriage
                            // return, joined with the fixed WebSocket GUID, SHA-1 hashed and
                            // Base64 encoded, as the WebSocket opening handshake requires.
                            Byte[] response = Encoding.UTF8.GetBytes("HTTP/1.1 101 Switching Protocols" + "\r\n"
                                + "Connection: Upgrade" + "\r\n"
                                + "Upgrade: websocket" + "\r\n"
                                + "Sec-WebSocket-Accept: " + Convert.ToBase64String(
                                    System.Security.Cryptography.SHA1.Create().ComputeHash(
                                        Encoding.UTF8.GetBytes(
                                            new Regex("Sec-WebSocket-Key: (.*)").Match(dataFromClient).Groups[1].Value.Trim() + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"
                                            )
                                        )
                                    ) + "\r\n"
                                + "\r\n");

                            stream.Write(response, 0, response.Length);
                            // Handshake sent; leaving the loop with WSHandShakeTimeOut still above
                            // zero is what lets the check below pass.
                            break;
                        }
                        else
                        {
                            clientSocket.Close();
                            return;
                        }
                    }
                    else
                    {
                        Thread.Sleep(200);
                        WSHandShakeTimeOut--;
                    }
                }
                catch (Exception)
                {
                    // Any failure during the handshake closes the socket before a Gateway user
                    // exists, so nothing needs freeing.
                    clientSocket.Close();
                    return;
                }
            }


            // Reached with a zero count when no request arrived in time, or when StopConnections
            // was called while waiting.
            if (WSHandShakeTimeOut == 0 || stopper)//se acabó el tiempo, osea no se pudo concretar el handshake....
            {
                clientSocket.Close();
                return;
            }




            // Writer and reader share the handshake stream; from here on all traffic is WebSocket
            // frames.
            WebSocketFrameWriter writer = new WebSocketFrameWriter(stream, false); //isClient = false
            WebSocketFrameReader reader = new WebSocketFrameReader();

            // The id returned here keys every Gateway call for this connection, and each exit path
            // below frees it.
            int UsrId = gateway.AddUser(clNo);

            try
            {
                while (!stopper)
                {
                    try
                    {

                        // Outgoing messages come first: input is read only on a pass where getMsg
                        // returns null, so a queue of replies is written out before the next frame
                        // is read.
                        string outgoing = gateway.getMsg(UsrId);
                        if (outgoing != null)
                        {
                            writer.WriteText(outgoing);

                        }
                        else
                        {

                            if (stream.DataAvailable)
                            {
                                // Reads one whole frame and decodes its payload as UTF-8; the
                                // resulting text is one command or one piece of a pending payload.
                                msg = System.Text.Encoding.UTF8.GetString(reader.Read(stream).DecodedPayload);
                            
                                InterpretarMensaje(UsrId, msg);
                            }
                            else if (clientSocket.Client.Poll(0, SelectMode.SelectRead) && clientSocket.Client.Available == 0)//el cliente cerró la conexión
                            {
                                // A readable socket with no bytes available means the peer closed
                                // the connection, so the loop ends normally.
                                break;
                            }
                            else
                            {
                                // No output and no input, so wait 200 ms before polling again.
                                Thread.Sleep(200);
                            }
                        }

                        // A short pause after every pass, including passes that wrote or read, so
                        // a busy connection still yields the CPU.
                        Thread.Sleep(5);
                    }
                    catch (Exception)
                    {
                        // Any exception in one pass, including one thrown by InterpretarMensaje,
                        // frees the user and closes the socket, so a single malformed command ends
                        // the whole connection.
                        gateway.FreeUser(UsrId);
                        clientSocket.Close();
                        return;
                    }

                }
            }
            catch { }
            // Normal exit, from a stop request or a closed peer: the Gateway user is released
            // before the socket is closed.
            gateway.FreeUser(UsrId);


            // Close is wrapped because the socket may already be closed or broken at this point.
            try
            {
                clientSocket.Close();
            }
            catch (Exception)
            {

            }







        }
        /// <summary>
        /// Handles one received text. It either appends it to a pending multi-frame payload or
        /// splits it on '}' into a command name and arguments, acts on the Gateway or parent, and
        /// queues replies to this user with NewMsg type 2.
        /// </summary>
        public void InterpretarMensaje(int UsrId, string Mensaje)
        {

            string Argumento =  "";

            /* Cosas para espera secuencial de más de un paquete enviado */
            if (MsgReceivingLeft != 0)
            {
                // While a payload is pending, the whole frame is payload text, even if it looks
                // like a command.
                MsgReceiving += Mensaje;
                if (Mensaje.Length < MsgReceivingLeft)//todavia queda más
                {
                    // Example: LoadGRBLBuffer announced 10 characters and its first frame carried
                    // 3, leaving 7; a next frame of 4 leaves 3 still expected.
                    MsgReceivingLeft = MsgReceivingLeft - Mensaje.Length;
                }
                else if (Mensaje.Length == MsgReceivingLeft)//completó
                {
                    // Exact completion: the collected text goes to the handler that
                    // MsgPartialReceivingType names.
                    MsgReceivingLeft = 0;
                    switch (MsgPartialReceivingType)
                    {
                        case "GCode":
                            if (parent.LoadGcodeBuffer(SlotMaquinaReceiving, MsgReceiving))
                            {
                                gateway.NewMsg(2, "Response}LoadGRBLBuffer}Ok", UsrId);
                            }
                            break;
                        case "LinkerInput":
                            gateway.SetLinkerInput(UsrId, MsgReceiving);
                            gateway.NewMsg(2, "Response}SetLinkerInput}Ok", UsrId);
                            break;
                        case "LinkerInputPaths":
                            gateway.SetLinkerInputPaths(UsrId, MsgReceiving);
                            gateway.NewMsg(2, "Response}SetLinkerInputPaths}Ok", UsrId);
                            break;


                        case "SetSaveSVGString":
                            gateway.SetSaveSVGString(UsrId, MsgReceiving);
                            gateway.NewMsg(2, "Response}SetSaveSVGString}Ok", UsrId);
                            break;

                    }
                }
                else
                {
                    
                    // The frame held more than was expected: with 7 left and a 9-character frame
                    // the reply is "Response}Sobra!2", and the pending payload is dropped without
                    // being delivered.
                    gateway.NewMsg(2, "Response}Sobra!"+(Mensaje.Length-MsgReceivingLeft).ToString() , UsrId);
                    MsgReceivingLeft = 0;
                }
                // Payload frames are never parsed as commands, so nothing below runs for them.
                return;
            }

            if (Mensaje.Split('}').Length > 1)
            {
                // Argumento is the second field, or "" when the text has no '}'; the ReceiveX
                // commands use "" to mean a query.
                Argumento = Mensaje.Split('}')[1];
            }
            // The command name is the text before the first '}'; an empty text, or one starting
            // with '}', gives "" and falls into the syntax-error case.
            switch (Mensaje.Split('}')[0])
            {

                case "":
                    
                    gateway.NewMsg(2, "Error}Error: Wrong syntax", UsrId);
                    break;
                case "ECHO":
                    // Echoes everything after the first '}', separators included: "ECHO}a}b"
                    // returns "Response}ECHO}a}b".
                    gateway.NewMsg(2, "Response}ECHO}" + Mensaje.Substring(Mensaje.IndexOf('}') + 1), UsrId);
                    break;
                case "ReceiveDebug":
                    // The ReceiveDebug, ReceiveBroadcast and ReceiveResponse cases share one
                    // pattern on reception flags 0, 1 and 2: "true" or "false" sets the flag, an
                    // empty argument reports its current value, and anything else gets an error.
                    if (Argumento == "true")
                    {
                        gateway.SetMsgReception(UsrId, 0, true);
                        gateway.NewMsg(2, "Response}ReceiveDebug}Debug Console Enabled", UsrId);
                    }
                    else if (Argumento == "false")
                    {
                        gateway.SetMsgReception(UsrId, 0, false);
                        gateway.NewMsg(2, "Response}ReceiveDebug}Debug Console Disabled", UsrId);
                    }
                    else if (Argumento == "")
                    {
                        gateway.NewMsg(2, "Response}ReceiveDebug}" + gateway.GetMsgReception(UsrId, 0).ToString(), UsrId);
                    }
                    else
                    {
                        gateway.NewMsg(2, "Error}ReceiveDebug}Error: Possible Values are: \"true\" or \"false\"", UsrId);
                    }
                    break;
                case "ReceiveBroadcast":
                    if (Argumento == "true")
                    {
                        gateway.SetMsgReception(UsrId, 1, true);
                        gateway.NewMsg(2, "Response}ReceiveBroadcast}Broadcast Enabled", UsrId);
                    }
                    else if (Argumento == "false")
                    {
                        gateway.SetMsgReception(UsrId, 1, false);
                        gateway.NewMsg(2, "Response}ReceiveBroadcast}Broadcast Disabled", UsrId);
                    }
                    else if (Argumento == "")
                    {
                        gateway.NewMsg(2, "Response}ReceiveBroadcast}" + gateway.GetMsgReception(UsrId, 1).ToString(), UsrId);
                    }
                    else
                    {
                        gateway.NewMsg(2, "Error}ReceiveBroadcast}Error: Possible Values are: \"true\" or \"false\"", UsrId);
                    }
                    break;
                case "ReceiveResponse":
                    if (Argumento == "true")
                    {
                        gateway.SetMsgReception(UsrId, 2, true);
                        gateway.NewMsg(2, "Response}ReceiveResponse}Response Enabled", UsrId);
                    }
                    else if (Argumento == "false")
                    {
                        gateway.SetMsgReception(UsrId, 2, false);
                        gateway.NewMsg(2, "Response}ReceiveResponse}Response Disabled", UsrId);
                    }
                    else if (Argumento == "")
                    {
                        gateway.NewMsg(2, "Response}ReceiveResponse}" + gateway.GetMsgReception(UsrId, 2).ToString(), UsrId);
                    }
                    else
                    {
                        gateway.NewMsg(2, "Error}ReceiveResponse}Error: Possible Values are: \"true\" or \"false\"", UsrId);
                    }
                    break;
         
                case "ReceiveMachineStatus":
                    bool ReceiveMachineStatus = false;
                    // The third field must be exactly "true" to enable; any other value disables,
                    // and a missing third field throws, which ends the connection.
                    if (Mensaje.Split('}')[2] == "true")
                    {
                        ReceiveMachineStatus = true;
                    }
                    int MachineNum = Convert.ToInt32(Argumento);//slot n°
                    // Machine status flags start at 10: "ReceiveMachineStatus}3}true" sets flag 13
                    // and replies "Response}ReceiveResponse}13}True}Ok".
                    gateway.SetMsgReception(UsrId, 10 + MachineNum, ReceiveMachineStatus);
                    gateway.NewMsg(2, "Response}ReceiveResponse}" + (10 + MachineNum) + "}"+ReceiveMachineStatus.ToString()+"}Ok", UsrId);
                    break;
                case "LoadGRBLBuffer":
                    string MachStr;
                    int MsgLength;
                    int Machine;

                    // Format is LoadGRBLBuffer}machine}length}text. The length is parsed outside
                    // the try below, so a non-numeric length throws.
                    MachStr = Mensaje.Split('}')[1];
                    MsgLength = Convert.ToInt32(Mensaje.Split('}')[2]);



                    try
                    {
                        Machine = Convert.ToInt32(MachStr);
                    }
                    catch
                    {
                        gateway.NewMsg(2, "Response}LoadGRBLBuffer}Error: Maquina no válida.");
                        break;
                    }

                    // Only a slot number below the Gateway's slot count whose machine answers "Ok"
                    // to the readiness check goes on to load G-code.
                    if (Machine < gateway.SlotsMaquinas.Length)
                    {
                        if (parent.IsMachineReadyToReceive(Machine) == "Ok")
                        {
                            // Splitting into at most four parts keeps any '}' inside the G-code
                            // text as part of the fourth field.
                            string MsgSplitted = Mensaje.Split(new char[] { '}' }, 4)[3];

                            // Example: "LoadGRBLBuffer}1}10}abc" gives length 10 and text "abc",
                            // so 7 more characters are awaited in later frames before loading slot
                            // 1.
                            if (MsgLength > MsgSplitted.Length)//Se espera más de un paquete, cargar en buffer y esperar el resto del mensaje...
                            {
                                MsgReceiving = MsgSplitted;
                                MsgReceivingLeft = MsgLength - MsgSplitted.Length;
                                MsgPartialReceivingType = "GCode";
                                SlotMaquinaReceiving = Machine;
                            }
                            else if (MsgLength == MsgSplitted.Length) //ok se completó en un solo envío...
                            {
                                if(parent.LoadGcodeBuffer(Machine, MsgSplitted))
                                {
                                    gateway.NewMsg(2, "Response}LoadGRBLBuffer}Ok", UsrId);
                                }
                            }
                            else
                            {
                                // The announced length is shorter than the text received, so "No:"
                                // is sent with both lengths and the text, and nothing is loaded.
                                gateway.NewMsg(2, "Response}LoadGRBLBuffer}No: " + MsgLength.ToString() + " " + MsgSplitted.Length.ToString() + " " + MsgSplitted, UsrId);
                            }
                        }
                        
                    }
                    break;
                case "StartWork":
                    // Starts the machine without checking readiness and sends no reply.
                    Machine = Convert.ToInt32(Mensaje.Split('}')[1]);
                    parent.MachCmd(Machine, "Start");
                    break;

                case "GetMachineList":

                    string str = parent.GetMachineList();
                    gateway.NewMsg(2, "Response}GetMachineList}" + str, UsrId);
                    // The list goes out twice: as a type-2 response to this user, and under type 3
                    // through the NewMsg overload that takes no user id.
                    gateway.NewMsg(3, "MachineNot}MachineList}" + str);
                    break;

                case "SetLinkerOrigin":

                    gateway.SetLinkerOrigin(UsrId, Mensaje.Split('}')[1]);
                    gateway.NewMsg(2, "Response}SetLinkerOrigin}Ok", UsrId);

                    break;
                case "SetLinkerInput":
                    // Same length-prefixed scheme as LoadGRBLBuffer, without a machine field:
                    // SetLinkerInput}length}text, split into three parts so the text may contain
                    // '}'.
                    int InputMsgLength = Convert.ToInt32(Mensaje.Split('}')[1]);
                    string SetLinkerInputStr = Mensaje.Split(new char[] { '}' }, 3)[2];

                    if (InputMsgLength > SetLinkerInputStr.Length)//Se espera más de un paquete, cargar en buffer y esperar el resto del mensaje...
                    {
                        MsgReceiving = SetLinkerInputStr;
                        MsgReceivingLeft = InputMsgLength - SetLinkerInputStr.Length;
                        MsgPartialReceivingType = "LinkerInput";
                    }
                    else if (InputMsgLength == SetLinkerInputStr.Length) //ok se completó en un solo envío...
                    {
                        gateway.SetLinkerInput(UsrId, SetLinkerInputStr);
                        gateway.NewMsg(2, "Response}SetLinkerInput}Ok", UsrId);
                    }
                    else
                    {
                        gateway.NewMsg(2, "Response}SetLinkerInput}No: " + InputMsgLength.ToString() + " " + SetLinkerInputStr.Length.ToString() + " " + SetLinkerInputStr, UsrId);
                    }
                    break;

                case "SetLinkerInputPaths":
                    // Same length-prefixed, multi-frame scheme as SetLinkerInput, with the
                    // completed text going to SetLinkerInputPaths.
                    int SetLinkerInputPathsMsgLength = Convert.ToInt32(Mensaje.Split('}')[1]);
                    string SetLinkerInputPathsStr = Mensaje.Split(new char[] { '}' }, 3)[2];

                    if (SetLinkerInputPathsMsgLength > SetLinkerInputPathsStr.Length)//Se espera más de un paquete, cargar en buffer y esperar el resto del mensaje...
                    {
                        MsgReceiving = SetLinkerInputPathsStr;
                        MsgReceivingLeft = SetLinkerInputPathsMsgLength - SetLinkerInputPathsStr.Length;
                        MsgPartialReceivingType = "LinkerInputPaths";
                    }
                    else if (SetLinkerInputPathsMsgLength == SetLinkerInputPathsStr.Length) //ok se completó en un solo envío...
                    {
                        gateway.SetLinkerInputPaths(UsrId, SetLinkerInputPathsStr);
                        gateway.NewMsg(2, "Response}SetLinkerInputPaths}Ok", UsrId);
                    }
                    else
                    {
                        gateway.NewMsg(2, "Response}SetLinkerInputPaths}No: " + SetLinkerInputPathsMsgLength.ToString() + " " + SetLinkerInputPathsStr.Length.ToString() + " " + SetLinkerInputPathsStr, UsrId);
                    }
                    break;

                case "GetLinkerProgress":
                    gateway.NewMsg(2, "Response}GetLinkerProgress}" + gateway.GetLinkerProgress(UsrId).ToString(), UsrId);
                    break;

                case "GetLinkerResults":
                    gateway.NewMsg(2, "Response}GetLinkerResults}" + gateway.GetLinkerResults(UsrId) ,UsrId);
                    break;

                case "CheckUnionConsistancy":
                    gateway.NewMsg(2, "Response}CheckUnionConsistancy}" + gateway.GetUnionConsistancy(UsrId).ToString(), UsrId);
                    break;

                case "GetTimeCostFromPath":
                    string Speed = Mensaje.Split('}')[1];
                    // The Gateway returns seconds, shown as hours, minutes and seconds: 3725
                    // seconds becomes "01:02:05s".
                    TimeSpan TimeCost = TimeSpan.FromSeconds(gateway.TimeCostFromPath(UsrId, Speed));
                    string ResultString = TimeCost.ToString(@"hh\:mm\:ss")+"s";

                    gateway.NewMsg(2, "Response}GetTimeCostFromPath}" + ResultString, UsrId);

                    break;
                case "StartFromPath":
                    string StartFromPath_MachNum = Mensaje.Split('}')[1];
                    string StartSpeed = Mensaje.Split('}')[2];
                    // The G-code is generated at the requested speed, parsed with the invariant
                    // culture so '.' is the decimal separator, before the machine number is
                    // checked.
                    string gcodestring = gateway.GetGCodeString(UsrId, Convert.ToDouble(StartSpeed, CultureInfo.InvariantCulture));

                    try
                    {
                        Machine = Convert.ToInt32(StartFromPath_MachNum);
                    }
                    catch
                    {
                        gateway.NewMsg(2, "Response}LoadGRBLBuffer}Error: Maquina no válida.");
                        break;
                    }

                    // Loading, setting the start speed and starting happen in that order, and only
                    // for a valid slot whose machine answers "Ok"; the speed is passed on as the
                    // original text.
                    if (Machine < gateway.SlotsMaquinas.Length)
                    {
                        if (parent.IsMachineReadyToReceive(Machine) == "Ok")
                        {
                            if (parent.LoadGcodeBuffer(Machine, gcodestring))
                            {
                                parent.SetMachineStartSpeed(Machine, StartSpeed);
                                parent.MachCmd(Machine, "Start");
                                gateway.NewMsg(2, "Response}StartFromPath}" + "Ok", UsrId);

                            }

                        }
                        else
                        {
                            // The readiness check is repeated here so its own text becomes the
                            // error detail.
                            gateway.NewMsg(2, "Error}StartFromPath}" + parent.IsMachineReadyToReceive(Machine), UsrId);
                        }
                    }
                    else
                    {
                        gateway.NewMsg(2, "Error}StartFromPath", UsrId);
                    }
                    break;
                case "PauseWork":
                    Machine = Convert.ToInt32(Mensaje.Split('}')[1]);
                    parent.MachCmd(Machine, "Pause");
                    gateway.NewMsg(2, "Response}PauseWork}" + "Ok", UsrId);
                    break;
                case "StopWork":
                    // Stays false when the machine number fails to parse or MachCmd throws, so
                    // those cases reply "Error}StopWork" instead of ending the connection.
                    bool Detenida = false;
                    try
                    {
                        Machine = Convert.ToInt32(Mensaje.Split('}')[1]);
                        Detenida = parent.MachCmd(Machine, "Stop");
                    }
                    catch
                    {
                    }
                    gateway.NewMsg(2, Detenida ? "Response}StopWork}" + "Ok" : "Error}StopWork", UsrId);
                    break;
                case "ChangeSpeed":
                    Machine = Convert.ToInt32(Mensaje.Split('}')[1]);
                    // Speeds are parsed with the invariant culture, so "1.5" works whatever the
                    // host locale, while "1,5" does not.
                    double TargetSpeed = Convert.ToDouble(Mensaje.Split('}')[2], CultureInfo.InvariantCulture);
                    parent.ChangeSpeed(Machine, TargetSpeed);
                    break;
                case "JogX":
                    Machine = Convert.ToInt32(Mensaje.Split('}')[1]);
                    double x = Convert.ToDouble(Mensaje.Split('}')[2], CultureInfo.InvariantCulture);
                    // Jog takes separate X and Y offsets; JogX passes 0 for Y and JogY passes 0
                    // for X. A false result is reported as Busy.
                    if(parent.Jog(Machine, x, 0))
                    {
                        gateway.NewMsg(2, "Response}JogX}" + "Ok", UsrId);
                    }
                    else
                    {
                        gateway.NewMsg(2, "Response}JogX}"+ "Busy", UsrId);
                    }
                    break;
                case "JogY":
                    Machine = Convert.ToInt32(Mensaje.Split('}')[1]);
                    double y = Convert.ToDouble(Mensaje.Split('}')[2], CultureInfo.InvariantCulture);
                    if (parent.Jog(Machine, 0, y))
                    {
                        gateway.NewMsg(2, "Response}JogY}" + "Ok", UsrId);
                    }
                    else
                    {
                        gateway.NewMsg(2, "Response}JogY}" + "Busy", UsrId);
                    }
                    break;

                case "SetLinkerOriginPoint":
                    string OriginPoint = Mensaje.Split('}')[1];
                    gateway.SetLinkerNewOriginPoint(UsrId,OriginPoint);
                    gateway.NewMsg(2, "Response}SetLinkerOriginPoint}" +"Ok", UsrId);
                    break;
              

                case "SetLinkerScale":

                    try
                    {
                        string scaleX = Mensaje.Split('}')[1];

                        // A value that fails to parse is caught, so the reply is
                        // "Error}SetLinkerScale" and the connection stays open.
                        double EscalaX = Double.Parse(scaleX, System.Globalization.CultureInfo.InvariantCulture);
                        
                        gateway.SetLinkerScale(UsrId, EscalaX);

                        gateway.NewMsg(2, "Response}SetLinkerScale}" + "Ok}"+ scaleX+"}"+EscalaX, UsrId);
                    }
                    catch
                    {
                        gateway.NewMsg(2, "Error}SetLinkerScale", UsrId);
                    }
                    break;
                case "GetDefaultConfig":
                    gateway.NewMsg(2, "Response}GetDefaultConfig}" + gateway.GetConfigString(), UsrId);
                    break;
                case "SetDefaultConfig":
                    // Only the second field is stored, so a configuration string containing '}' is
                    // cut at its first '}'.
                    gateway.SetConfigString(Mensaje.Split('}')[1]);
                    gateway.NewMsg(2, "Response}SetDefaultConfig}Ok", UsrId);
                    break;

         

                case "RemoveLink": 
                    // The full split array, command name included, is passed on, so the Gateway
                    // reads the link fields from index 1.
                    string[] StringsUnion = Mensaje.Split('}');
                    gateway.RemoveLink(UsrId, StringsUnion);

                    gateway.NewMsg(2, "Response}GetLinkerResults}" + gateway.GetLinkerResults(UsrId), UsrId);
                    break;

                case "AddLinkerUnion":
                    string[] StringsAddLinkerUnion = Mensaje.Split('}');
                    if (gateway.AddLink(UsrId, StringsAddLinkerUnion))
                    {
                        gateway.NewMsg(2, "Response}GetLinkerResults}" + gateway.GetLinkerResults(UsrId), UsrId);
                    }
                    break;
                case "AddPoint":
                    string[] StringsAddPoint = Mensaje.Split('}');
                    // AddPoint}name}x}y adds a named point with invariant-culture coordinates and
                    // sends no reply.
                    gateway.AddPoint(UsrId, StringsAddPoint[1], double.Parse(StringsAddPoint[2], System.Globalization.CultureInfo.InvariantCulture), double.Parse(StringsAddPoint[3], System.Globalization.CultureInfo.InvariantCulture));
                    break;
                case "SetSaveSVGString":
                    // Length-prefixed like SetLinkerInput; an announced length shorter than the
                    // text sends no reply.
                    int SetSaveSVGString_MsgLength = Convert.ToInt32(Mensaje.Split('}')[1]);
                    string SetSaveSVGString = Mensaje.Split(new char[] { '}' }, 3)[2];

                    if (SetSaveSVGString_MsgLength > SetSaveSVGString.Length)//Se espera más de un paquete, cargar en buffer y esperar el resto del mensaje...
                    {
                        MsgReceiving = SetSaveSVGString;
                        MsgReceivingLeft = SetSaveSVGString_MsgLength - SetSaveSVGString.Length;
                        MsgPartialReceivingType = "SetSaveSVGString";
                    }
                    else if (SetSaveSVGString_MsgLength == SetSaveSVGString.Length) //ok se completó en un solo envío...
                    {
                        gateway.SetSaveSVGString(UsrId, SetSaveSVGString);
                        gateway.NewMsg(2, "Response}SetSaveSVGString}Ok", UsrId);
                    }
                    break;


                
                case "SaveFile":

                    // Everything after the first '}' is passed on, so the file content may itself
                    // contain '}'.
                    gateway.SaveFile(UsrId, Mensaje.Substring(Mensaje.IndexOf('}') + 1));
                    gateway.NewMsg(2, "Response}SaveFile}Ok", UsrId);
                    break;

                case "InitSavedFile":

                    gateway.InitSavedFile(UsrId, Mensaje.Substring(Mensaje.IndexOf('}') + 1));
                    break;


                default:
                    // Text with a '}' is a well-formed but unknown command; text without one gets
                    // the syntax error.
                    if (Mensaje.Split('}').Length > 1)
                        gateway.NewMsg(2, "Error}Error: Unknown command", UsrId);
                    else
                        gateway.NewMsg(2, "Error}Error: Wrong syntax", UsrId);
                    break;


            }

        }
    }
}
