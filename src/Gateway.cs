/*
 * Central hub shared by web clients and machine connections. It keeps an append-only list of typed
 * outgoing messages, a list of clients whose index is their id, ten machine slot flags, and a GUI
 * configuration string stored in the executable's appSettings. Clients poll getMsg, which walks
 * the log from each client's cursor and applies its type filters. Most other methods look up the
 * client by id and forward to its Linker or contour. Ids stay stable because clients are only
 * marked offline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;
using System.Globalization;

namespace WindowsService3
{
    public class Gateway
    {
        private Dictionary<string, string> NombresGuardadosDeMaquinas;
        private string DefaultConfig;
        private List<ClienteWeb> Users = new List<ClienteWeb>();
        /// <summary>
        /// Message log: entries are only appended, and each client's LastMessageId indexes into it,
        /// so removing entries would shift every cursor.
        /// </summary>
        private List<OutgoingMsg> Mensajes = new List<OutgoingMsg>();
        /// <summary>
        /// One flag per machine connection; true means the slot is taken.
        /// </summary>
        public bool[] SlotsMaquinas = new bool[10];

        public Gateway()
        {


            Mensajes.Add(new OutgoingMsg(0, "Gateway Iniciado" + DateTime.Now.ToShortTimeString()));
            Mensajes.Add(new OutgoingMsg(1, "Debug Iniciado" + DateTime.Now.ToShortTimeString()));


            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            DefaultConfig = "-5;0;6;350;0;200;1000;200;Espanol;1;0;1200;750";
            try
            {
                // A missing key makes the indexer return null, so .Value throws and the catch adds
                // the default. A stored value without exactly 13 ';' fields is replaced by the
                // default and saved.
                DefaultConfig = config.AppSettings.Settings["ConfGUI"].Value;
                if (DefaultConfig.Split(';').Length != 13)
                {
                    DefaultConfig = "-5;0;6;350;0;200;1000;200;Espanol;1;0;1200;750";
                    config.AppSettings.Settings["ConfGUI"].Value = DefaultConfig;
                    config.Save(ConfigurationSaveMode.Modified);
                }
            }
            catch
            {
                config.AppSettings.Settings.Add("ConfGUI", DefaultConfig);
                config.Save(ConfigurationSaveMode.Modified);
            }
            NombresGuardadosDeMaquinas = new Dictionary<string, string>();
            int cant = 0;
            try
            {
                cant = Convert.ToInt32(config.AppSettings.Settings["CantidadDeNombresDeMaquinasGuardadas"].Value);
            }
            catch
            {
                config.AppSettings.Settings.Add("CantidadDeNombresDeMaquinasGuardadas", "0");
                config.Save(ConfigurationSaveMode.Modified);
            }
            for (int i = 0; i < cant; i++)
            {
                // Each "MaquinaConocida{i}" entry is read as serial:name. Only the first two ':'
                // parts are used, and a repeated serial makes Dictionary.Add throw.
                string[] machine = config.AppSettings.Settings["MaquinaConocida" + i.ToString()].Value.Split(':');
                NombresGuardadosDeMaquinas.Add(machine[0], machine[1]);
            }
        }
        public string GetMachineName(string Serial)
        {
            string Name = "";
            if (NombresGuardadosDeMaquinas.TryGetValue(Serial, out Name))
            {
                return Name;
            }
            // An unknown serial is announced as a type 3 message and returned itself as the
            // display name.
            NewMsg(3, "MachineNot}UnknownMachineConnected}" + Serial);
            return Serial;
        }
        public int AddUser(string ClientNr)
        {
            lock (Mensajes)//los clientes y las máquinas escriben desde sus propios hilos
            {
                // The cursor is the log length before the three messages below. The new client
                // therefore receives its own connection notice, its id as a type 2 response
                // addressed to it, and the current configuration.
                Users.Add(new ClienteWeb(ClientNr, true, Mensajes.Count, this));
                Mensajes.Add(new OutgoingMsg(0, "Usuario Conectado: " + ClientNr + " " + DateTime.Now.ToShortTimeString()));
                Mensajes.Add(new OutgoingMsg(2, "Id} " + (Users.Count - 1), Users.Count - 1));
                Mensajes.Add(new OutgoingMsg(0, "Configuracion" + DefaultConfig));
                return Users.Count - 1;
            }
        }
        public string GetConfigString()
        {
            return DefaultConfig;
        }
        public void SetConfigString(string NewConfig)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings["ConfGUI"].Value = NewConfig;
            config.Save(ConfigurationSaveMode.Modified);
            // The value is re-read after saving and refreshing, so DefaultConfig holds what was
            // actually stored.
            ConfigurationManager.RefreshSection("appSettings");
            DefaultConfig = config.AppSettings.Settings["ConfGUI"].Value;
        }
        public int AddMachine()
        {
            int slot = 0;
            for (; slot < SlotsMaquinas.Length; slot++)
            {
                if (!SlotsMaquinas[slot])
                {
                    SlotsMaquinas[slot] = true;
                    break;
                }
            }

            // When all ten slots are taken, the loop ends with slot equal to SlotsMaquinas.Length,
            // 10, and nothing is marked.
            return slot;
        }
        public void FreeMachine(int slot)
        {
            SlotsMaquinas[slot] = false;
        }
        public void FreeUser(int UsrId)
        {
            Users[UsrId].Online = false;
        }
        public string getMsg(int UsrId)
        {
            try
            {
                // Returns one message per call: the first one from the cursor that is either not a
                // response or a response for this client, and whose type the client wants. The
                // cursor moves just past the returned message. When nothing qualifies it stays
                // put, so skipped entries are scanned again on the next call. Any exception, such
                // as an unknown id, yields null.
                for (int i = Users[UsrId].LastMessageId; i < Mensajes.Count(); i++)
                {
                    if (Mensajes[i].MsgType != 2 || (Mensajes[i].clientId == UsrId))
                    {
                        if (Users[UsrId].WantMessage(Mensajes[i].MsgType))
                        {
                            string retorno = Mensajes[i].GetMsg();
                            Users[UsrId].LastMessageId = (i + 1);
                            return retorno;
                        }
                    }
                }
            }
            catch
            {

            }
            return null;
        }
        public int TimeCostFromPath(int UsrId, string Speed)
        {
            // Speed is parsed with the invariant culture, so "1.5" means one and a half. G-code is
            // regenerated before the time cost is computed at the contour's scale.
            Users[UsrId].linker.ContornoInicial.GenerarCodigoG(Convert.ToDouble(Speed, CultureInfo.InvariantCulture));
            return Users[UsrId].linker.ContornoInicial.GetTimeCostFromPath(Convert.ToDouble(Speed, CultureInfo.InvariantCulture), Users[UsrId].linker.ContornoInicial.Scale);
        }
        public bool GetUnionConsistancy(int UsrId)
        {
            return Users[UsrId].linker.ContornoInicial.VerificarConsistenciaDeUniones();
        }
        public void NewMsg(int TypeOfMessage, string Contents)
        {
            lock (Mensajes)
            {
                // Type 2 messages are responses tied to one client and are dropped here; they go
                // through the overload that takes a user.
                if(TypeOfMessage!=2)
                    Mensajes.Add(new OutgoingMsg(TypeOfMessage, Contents));
            }
        }
        public void NewMsg(int TypeOfMessage, string Contents, int User)
        {
            lock (Mensajes)
            {
                Mensajes.Add(new OutgoingMsg(TypeOfMessage, Contents, User));
            }
        }
        public void SetMsgReception(int UsrId, int TypeOfMessage, bool Opt)
        {
            Users[UsrId].MensajesARecibir[TypeOfMessage] = Opt;
        }
        public bool GetMsgReception(int UsrId, int TypeOfMessage)
        {
            return Users[UsrId].MensajesARecibir[TypeOfMessage];
        }
        public void SetLinkerScale(int UsrId, double Scale)
        {
            Users[UsrId].linker.SetScale(Scale);
        }
        public void SetLinkerOrigin(int UsrId, string Origin)
        {
            Users[UsrId].linker.SetOrigin(Origin);
        }
        public void SetLinkerInput(int UsrId, string LinkerInput)
        {
            Users[UsrId].SetLinkerInput(LinkerInput);
        }
        public void SetLinkerInputPaths(int UsrId, string LinkerInput)
        {
            Users[UsrId].SetLinkerInputPaths(LinkerInput);
        }
        public int GetLinkerProgress(int UsrId)
        {
            return Users[UsrId].getLinkerProgress();
        }
        public string GetLinkerResults(int UsrId)
        {
            return Users[UsrId].getLinkerResults();
        }
        public void RemoveLink(int UsrId, string[] Data)
        {
            Users[UsrId].linker.RemoveLink(Data);
        }
        public bool AddLink(int UsrId, string[] Data)
        {
            return Users[UsrId].linker.AddLink(Data);
        }
        public string GetGCodeString(int UsrId, double StartSpeed)
        {
            Users[UsrId].linker.ContornoInicial.GenerarCodigoG(StartSpeed);
            return Users[UsrId].linker.ContornoInicial.CodigoGGenerado;
        }
        public void SetLinkerNewOriginPoint(int UsrId, string NewOriginPoint)
        {
            //:275.601281147511; 935.886196977086
            try
            {
                double X = Double.Parse(NewOriginPoint.Split(';')[0], CultureInfo.InvariantCulture);
                double Y = Double.Parse(NewOriginPoint.Split(';')[1], CultureInfo.InvariantCulture);
                // Input is "X;Y" with '.' decimals. Vertex 0 is the origin that Linker.SetInput
                // put on the contour, so only that point moves, and parse errors or an empty
                // contour leave it unchanged.
                if (Users[UsrId].linker.ContornoInicial.Vertices.Count != 0)
                {
                    Users[UsrId].linker.ContornoInicial.Vertices[0] = new PuntoXY(X, Y);
                }
            }
            catch
            {

            }
        }
        public void SendETA(int MachineSlot, int Step, double Speed)
        {
            // The ETA goes to the first online client whose flag 10 + MachineSlot is set; if none
            // is subscribed, no message is sent.
            int UserId = Users.FindIndex(x => x.Online && (x.MensajesARecibir[10 + MachineSlot]) == true);
            if (UserId == -1)
            {
                return;
            }
            TimeSpan t = TimeSpan.FromSeconds(Users[UserId].linker.ContornoInicial.GetETAFromPath(Step, Speed, Users[UserId].linker.ContornoInicial.Scale));
            // For example, 3725 seconds gives "01:02:05s". The hh format shows only the hours
            // part, so whole days are not printed.
            string answer = t.ToString(@"hh\:mm\:ss")+"s";
            NewMsg(2, "Response}ETA}"+ answer, UserId);

        }
        public void AddPoint(int Usr, string Camino, double X, double Y)
        {
            Users[Usr].linker.AddPoint(Usr,Camino, X, Y);
        }
        public void SetSaveSVGString(int Usr, string SVG)
        {
            Users[Usr].SaveSVGString = SVG;
        }
        public void SaveFile(int Usr, string filename)
        {
            Users[Usr].SaveFile(filename);
        }
        public void InitSavedFile(int Usr, string fileCont)
        {
            Users[Usr].OpenSavedFile(Usr, fileCont);
        }
    }
}
